using System.ComponentModel;
using System.Diagnostics;

namespace IxveLix.Licensing;

/// <summary>Downloads and runs the installer of a newer build.</summary>
static class Updater
{
    static readonly HttpClient http = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// From the folder the program runs in: the user's Programs folder is a per-user install,
    /// Program Files one for all users, and anywhere else a portable copy.
    /// </summary>
    public static InstallKind Installed()
    {
        var dir = AppContext.BaseDirectory;
        return Under(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs")) ? InstallKind.CurrentUser
            : Under(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles))
              || Under(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)) ? InstallKind.AllUsers
            : InstallKind.None;

        bool Under(string folder) => folder.Length > 0
            && dir.StartsWith(Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Downloads the installer to the temporary folder: only from the vendor's host, and only whole.</summary>
    public static async Task<string> DownloadAsync(UpdateInfo update, IProgress<double> progress)
    {
        if (!Uri.TryCreate(update.Url, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps || url.Host != License.Host)
            throw new UserException(L.F("ที่อยู่ดาวน์โหลดไม่ใช่ของ garnotra.example: {0}", update.Url));
        var file = Path.Combine(Path.GetTempPath(), Path.GetFileName(url.LocalPath));
        using (var reply = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
        {
            reply.EnsureSuccessStatusCode();
            await using var from = await reply.Content.ReadAsStreamAsync();
            await using var to = File.Create(file);
            var buffer = new byte[81920];
            long done = 0;
            // A download that runs past the announced size stops there; the size check below refuses it.
            for (int n; done <= update.Size && (n = await from.ReadAsync(buffer)) > 0;)
            {
                await to.WriteAsync(buffer.AsMemory(0, n));
                done += n;
                progress.Report(Math.Min(1, (double)done / update.Size));
            }
        }
        if (new FileInfo(file).Length != update.Size)
        {
            File.Delete(file);
            throw new UserException(L.T("ดาวน์โหลดตัวติดตั้งไม่ครบ — ลองใหม่อีกครั้ง"));
        }
        return file;
    }

    /// <summary>Starts the installer, elevated for an all-users install; false when the user declines the elevation.</summary>
    public static async Task<bool> RunInstallerAsync(string file, InstallKind kind)
    {
        try
        {
            // The elevation prompt holds the starting thread until it is answered, so the start runs off the UI thread.
            await Task.Run(() => Process.Start(new ProcessStartInfo(file)
            {
                UseShellExecute = true,
                Verb = kind == InstallKind.AllUsers ? "runas" : "",
            })?.Dispose());
            return true;
        }
        // ERROR_CANCELLED: the user said no to the elevation prompt.
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) { return false; }
    }
}
