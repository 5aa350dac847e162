// Stand-in for Windows.Storage.Pickers.FileSavePicker (the WinRT "Save as" dialog, Windows only).
// There is no dialog here: the picker answers at once with the suggested name, given the first
// extension of the first file type, in the folder named by the setting JALRAFEN_SAVE_DIR, or else
// in the suggested start location (the user's Documents folder).
namespace Windows.Storage.Pickers;

/// <summary>Where a picker starts.</summary>
public enum PickerLocationId
{
    DocumentsLibrary = 0,
}

/// <summary>Lets the person choose where to save a file.</summary>
public sealed class FileSavePicker
{
    /// <summary>The setting that names the folder saved files go to.</summary>
    public const string SaveDirectorySetting = "JALRAFEN_SAVE_DIR";

    /// <summary>The folder shown first.</summary>
    public PickerLocationId SuggestedStartLocation { get; set; }

    /// <summary>The file name offered, without extension.</summary>
    public string SuggestedFileName { get; set; } = "";

    /// <summary>The file types offered: a label and its extensions.</summary>
    public IDictionary<string, IList<string>> FileTypeChoices { get; } = new Dictionary<string, IList<string>>();

    /// <summary>The owner window's handle, set by WinRT.Interop.InitializeWithWindow.</summary>
    internal nint OwnerWindow { get; set; }

    /// <summary>The chosen file (not created yet).</summary>
    public Task<StorageFile?> PickSaveFileAsync()
    {
        // As in WinUI 3, a picker without an owner window cannot be shown.
        if (OwnerWindow == 0)
            throw new InvalidOperationException("The picker has no owner window (InitializeWithWindow.Initialize).");
        var folder = Environment.GetEnvironmentVariable(SaveDirectorySetting) is { Length: > 0 } set
            ? set
            : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify);
        Directory.CreateDirectory(folder);
        var extension = FileTypeChoices.Values.FirstOrDefault()?.FirstOrDefault() ?? "";
        var name = SuggestedFileName.EndsWith(extension, StringComparison.OrdinalIgnoreCase)
            ? SuggestedFileName
            : SuggestedFileName + extension;
        return Task.FromResult<StorageFile?>(new StorageFile(Path.Combine(folder, name)));
    }
}
