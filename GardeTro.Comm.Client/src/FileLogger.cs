/*
 * Writes plain-text logs for one run into the user's log directory: an application log for
 * messages and a separate exception log with types and stack traces. Initialize must run first.
 * Until it sets both paths, Log and LogException do nothing. One shared lock serialises every
 * append so lines from different threads do not interleave. Write failures are swallowed, so
 * logging never throws to the caller.
 */
namespace GardeTro.Comm.Client;

public static class FileLogger
{
    private static string _appLogPath;
    private static string _exceptionLogPath;

    public static void Initialize()
    {
        var logDir = LocalUserContext.Log;

        if (!Directory.Exists(logDir))
        {
            Directory.CreateDirectory(logDir);
        }
        else
        {
            // 清空上一轮日志，避免目录膨胀
            try
            {
                // The whole loop sits in one try, so the first file that cannot be deleted stops
                // the cleanup and the remaining files stay.
                foreach (var f in Directory.GetFiles(logDir))
                    File.Delete(f);
            }
            catch { }
        }

        // Both files share one second-resolution timestamp, so a run's pair can be matched by
        // name.
        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        _appLogPath = Path.Combine(logDir, $"app_{timestamp}.log");
        _exceptionLogPath = Path.Combine(logDir, $"exception_{timestamp}.log");

        Log("=== 日志系统初始化 ===");
        Log($"日志目录: {logDir}");
        Log($"应用日志: {Path.GetFileName(_appLogPath)}");
        Log($"异常日志: {Path.GetFileName(_exceptionLogPath)}");
    }

    public static void Log(string message)
    {
        if (string.IsNullOrEmpty(_appLogPath))
            return;

        lock (_lock)
        {
            try
            {
                var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";
                File.AppendAllText(_appLogPath, line + Environment.NewLine);
            }
            catch { }
        }
    }

    public static void Log(string tag, string message)
    {
        Log($"[{tag}] {message}");
    }

    public static void LogException(Exception ex, string context = "")
    {
        if (string.IsNullOrEmpty(_exceptionLogPath))
            return;

        lock (_lock)
        {
            try
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] 异常 {(string.IsNullOrEmpty(context) ? "" : $"[{context}]")}");
                sb.AppendLine($"类型: {ex.GetType().FullName}");
                sb.AppendLine($"消息: {ex.Message}");
                sb.AppendLine($"堆栈:");
                sb.AppendLine(ex.StackTrace);
                // Only the first inner exception's message and stack are recorded; deeper nesting
                // is not followed.
                if (ex.InnerException != null)
                {
                    sb.AppendLine();
                    sb.AppendLine($"内部异常: {ex.InnerException.Message}");
                    sb.AppendLine(ex.InnerException.StackTrace);
                }

                File.AppendAllText(_exceptionLogPath, sb.ToString() + Environment.NewLine);
            }
            catch { }
        }

        // Runs after the lock is released. Log then takes the lock itself to add a one-line
        // summary to the application log.
        Log("EXCEPTION", $"{context}: {ex.GetType().Name}: {ex.Message}");
    }

    public static string AppLogPath => _appLogPath;
    public static string ExceptionLogPath => _exceptionLogPath;

    private static readonly object _lock = new();
}
