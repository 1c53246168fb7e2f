namespace IxveLix.Licensing;

/// <summary>The trial, the activated licence and the update check.</summary>
public static class License
{
    /// <summary>Raised when the status or <see cref="Newer"/> changes; may be raised off the UI thread.</summary>
    public static event Action? Changed;

    public static LicenseStatus Status => throw new NotImplementedException();
    public static int TrialDaysLeft => throw new NotImplementedException();
    public static string Summary => throw new NotImplementedException();
    public static UpdateInfo? Newer => throw new NotImplementedException();
    public static Task CheckForUpdateAsync() => throw new NotImplementedException();
    public static void OpenUrl(string url) => throw new NotImplementedException();
    public static string? Blocked() => throw new NotImplementedException();
    public static Task BackgroundAsync(Action<string, string?, Action?> report, Action openActivation) => throw new NotImplementedException();
}
