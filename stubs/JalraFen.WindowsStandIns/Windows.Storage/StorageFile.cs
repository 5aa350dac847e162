// Stand-in for Windows.Storage.StorageFile (a WinRT file, Windows only): the file a picker
// answers with, by path and name.
namespace Windows.Storage;

/// <summary>A file chosen by the person.</summary>
public sealed class StorageFile
{
    internal StorageFile(string path) => Path = path;

    /// <summary>The full path.</summary>
    public string Path { get; }

    /// <summary>The file name with its extension.</summary>
    public string Name => System.IO.Path.GetFileName(Path);
}
