/*
 * Writes timestamped lines to one log file per day and can echo them to the console. Failures in
 * writing and in clean-up are caught and ignored.
 */
namespace AutoDeployKit.ServiceHost;

/// <summary>Small rolling text log for service start-up and failures.</summary>
public static class ServiceLog
{
    private static readonly object Gate = new();
    private static string? _folder;

    public static bool EchoToConsole { get; set; }

    public static void Init(string folder)
    {
        _folder = folder;
        try
        {
            Directory.CreateDirectory(folder);
            // Each time Init runs, it deletes log files last written more than 30 days ago.
            foreach (var f in Directory.GetFiles(folder, "service-*.log"))
                if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-30)) File.Delete(f);
        }
        catch { }
    }

    public static void Info(string message) => Write("INFO ", message);

    public static void Warn(string message) => Write("WARN ", message);

    public static void Error(string message, Exception? ex = null)
        => Write("ERROR", ex is null ? message : $"{message}: {ex.GetType().Name}: {ex.Message}");

    private static void Write(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}";
        // The console echo happens before the folder check, so it works even before Init; without
        // a folder, only the file write is skipped. The lock keeps lines from concurrent callers
        // from interleaving in the file.
        if (EchoToConsole) System.Console.WriteLine(line);
        if (_folder is null) return;
        lock (Gate)
        {
            try { File.AppendAllText(Path.Combine(_folder, $"service-{DateTime.Now:yyyyMMdd}.log"), line + Environment.NewLine); }
            catch { }
        }
    }
}
