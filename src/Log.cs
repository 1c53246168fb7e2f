namespace IxveLix;

/// <summary>Failures worth keeping for support, appended to log.txt in the data folder.</summary>
static class Log
{
    private static readonly object gate = new();

    public static void Error(string what, Exception ex)
    {
        // Logging never fails the caller: a log that cannot be written is skipped.
        try
        {
            lock (gate)
                File.AppendAllText(Path.Combine(Paths.Local, "log.txt"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {what}: {ex}{Environment.NewLine}");
        }
        catch { }
    }
}
