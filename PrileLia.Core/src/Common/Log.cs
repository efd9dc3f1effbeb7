namespace PrileLia.Core;

/// <summary>Appends timestamped lines to prilelia.log in <see cref="AppInfo.DataDir"/>.</summary>
public static class Log
{
    private static readonly object Gate = new();
    private static readonly string FilePath = Path.Combine(AppInfo.DataDir, "prilelia.log");

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message, Exception ex) => Write("ERROR", message + Environment.NewLine + ex);

    private static void Write(string level, string message)
    {
        // Callers log from error paths and worker threads: the lock keeps lines whole, and a log
        // that cannot be written must not raise a second failure.
        lock (Gate)
        {
            try { File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}{Environment.NewLine}"); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
