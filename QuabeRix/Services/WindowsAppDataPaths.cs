namespace QuabeRix.Services;

/// <summary>
/// Folders under the user's local app data, created on first use, and writes that replace a file
/// only once the new content is complete.
/// </summary>
public static class WindowsAppDataPaths
{
    public static string LocalDataDirectory => Created(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuabeRix"));

    /// <summary>Staged results of processing runs; exports copy from here.</summary>
    public static string ProcessingResultsDirectory => Created(Path.Combine(LocalDataDirectory, "Cache", "Results"));

    /// <summary>Images pasted from the clipboard.</summary>
    public static string ClipboardDirectory => Created(Path.Combine(LocalDataDirectory, "Cache", "Clipboard"));

    /// <summary>A new, unique file name in <paramref name="directory"/>; the file is not created.</summary>
    public static string CreateCacheFilePath(string directory, string prefix, string extension) =>
        Path.Combine(directory, $"{prefix}-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}{extension}");

    public static void WriteAllTextAtomically(string path, string contents)
    {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, contents);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public static async Task WriteAllBytesAtomicallyAsync(string path, byte[] contents, CancellationToken cancellationToken = default)
    {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, contents, cancellationToken);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static string Created(string directory)
    {
        Directory.CreateDirectory(directory);
        return directory;
    }
}
