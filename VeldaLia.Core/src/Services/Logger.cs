using System.Text.RegularExpressions;

namespace VeldaLia.Services;

/// <summary>
/// One file logger for both processes: the service writes under ProgramData, the desktop client
/// under the user's local application data. Lines are appended with a UTC time stamp and level.
/// </summary>
public static class Logger
{
    private static readonly object Sync = new();
    private static readonly bool IsService =
        string.Equals(System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name, "VeldaLia.Service", StringComparison.OrdinalIgnoreCase);

    /// <summary>The service's logs (C:\ProgramData\VeldaLia\logs on Windows).</summary>
    public static string ServiceLogDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VeldaLia", "logs");

    /// <summary>The client's logs, per user (%LOCALAPPDATA%\VeldaLia\logs on Windows).</summary>
    public static string LogDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VeldaLia", "logs");

    public static string LogFilePath => IsService
        ? Path.Combine(ServiceLogDirectory, "service.log")
        : Path.Combine(LogDirectory, "client.log");

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message, Exception? ex = null) =>
        Write("ERROR", ex is null ? message : $"{message}: {ex.GetType().Name}: {ex.Message}");

    private static readonly Regex Mac = new(@"\b(?:[0-9A-Fa-f]{2}[:-]){5}[0-9A-Fa-f]{2}\b", RegexOptions.Compiled);
    private static readonly Regex Email = new(@"\b[\w.+-]+@[\w-]+(?:\.[\w-]+)+\b", RegexOptions.Compiled);

    /// <summary>
    /// Redacts what identifies this machine or its user before text leaves it: the machine and
    /// user names, hardware (MAC) addresses and e-mail addresses.
    /// </summary>
    public static string Scrub(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        text = Mac.Replace(text, "<mac>");
        text = Email.Replace(text, "<email>");
        text = ReplaceName(text, Environment.MachineName, "<machine>");
        return ReplaceName(text, Environment.UserName, "<user>");
    }

    private static string ReplaceName(string text, string name, string mask) =>
        name.Length < 3 ? text : Regex.Replace(text, @"\b" + Regex.Escape(name) + @"\b", mask, RegexOptions.IgnoreCase);

    private static void Write(string level, string message)
    {
        var line = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff}Z {level} {message}{Environment.NewLine}";
        lock (Sync)
        {
            try
            {
                var path = LogFilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, line);
            }
            catch (Exception)
            {
                // A log that cannot be written must never take the caller down.
            }
        }
    }
}
