namespace PacketHound.Core;

/// <summary>
/// PacketHound's record of what it did and what went wrong: one file under
/// ProgramData, beside its settings, so there is a single place to look.
/// </summary>
public static class Log
{
    /// <summary>
    /// Serialises writers within this process only.
    /// </summary>
    private static readonly object Gate = new();

    static string FilePath => Path.Combine(Settings.DataDirectory, "packethound.log");

    public static void Info(string message) => Write("INFO ", message);

    public static void Error(string message, Exception? ex = null)
        => Write("ERROR", ex == null ? message : $"{message}: {ex}");

    static void Write(string level, string message)
    {
        // Logging must never be the thing that breaks the program.
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Settings.DataDirectory);
                // Kept small, because it exists to be looked at rather than kept.
                var info = new FileInfo(FilePath);
                // Past 2,000,000 bytes the log moves to ".old", replacing any earlier one. At most
                // two files of about that size are ever kept.
                if (info.Exists && info.Length > 2_000_000) File.Move(FilePath, FilePath + ".old", overwrite: true);
                // Local time. "INFO " carries a trailing space so both levels are five characters
                // wide.
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
