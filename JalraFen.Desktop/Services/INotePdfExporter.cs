namespace JalraFen.Desktop.Services;

/// <summary>Saves the note being printed as a PDF file chosen by the user.</summary>
internal interface INotePdfExporter
{
    /// <summary>Exports the print view under a file name made from <paramref name="title"/>.</summary>
    /// <returns>True when the print view can be cleaned up.</returns>
    Task<bool> SaveAsync(string title);
}
