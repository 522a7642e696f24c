namespace TelvaRia.Desktop.Services;

// Resolves where terminal data files live. Program Files is read-only for standard
// users, so files that must be writable at runtime (SQLite DB, caches) go to
// C:\ProgramData\TelvaRia - user-writable, shared across Windows users.
// Falls back to the per-user LocalAppData folder when ProgramData can't be
// written, so the app never fails to start.
public static class AppDataPaths
{
    private const string FolderName = "TelvaRia";

    /// <summary>
    /// Resolved once, on first use of the class. Every later call sees the same folder for the rest
    /// of the process.
    /// </summary>
    public static string BaseDirectory { get; } = Resolve();

    public static string Combine(string fileName) => Path.Combine(BaseDirectory, fileName);

    private static string Resolve()
    {
        var shared = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), FolderName);

        if (TryEnsureWritable(shared))
        {
            return shared;
        }

        var local = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), FolderName);
        Directory.CreateDirectory(local);
        return local;
    }

    private static bool TryEnsureWritable(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            // Writing a real file is the test, because CreateDirectory succeeds on a folder that
            // already exists without proving write access.
            var probe = Path.Combine(path, ".write-check");
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
            return true;
        }
        catch
        {
            // Any failure to create, write or delete counts as not writable and sends the caller
            // to the per-user fallback.
            return false;
        }
    }
}
