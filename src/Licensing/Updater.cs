namespace IxveLix.Licensing;

/// <summary>Downloads and runs the installer of a newer build.</summary>
static class Updater
{
    public static InstallKind Installed() => throw new NotImplementedException();
    public static Task<string> DownloadAsync(UpdateInfo update, IProgress<double> progress) => throw new NotImplementedException();
    public static Task<bool> RunInstallerAsync(string file, InstallKind kind) => throw new NotImplementedException();
}
