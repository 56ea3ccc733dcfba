using System.IO;

namespace ZalneRel.App.Services;

/// <summary>
/// The program's log: one file a day under %LocalAppData%\ZalneRel\Logs. Usable before the
/// service container exists, from any thread, and it never throws.
/// </summary>
public static class ClientLogService
{
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZalneRel", "Logs");
            Directory.CreateDirectory(folder);
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}";

            lock (Gate)
            {
                File.AppendAllText(Path.Combine(folder, $"client-{DateTime.Now:yyyyMMdd}.log"), line);
            }
        }
        catch
        {
            // Logging must never break the caller.
        }
    }
}
