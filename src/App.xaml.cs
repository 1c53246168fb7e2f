using System.Windows;

namespace IxveLix;

/// <summary>Start-up: one copy per Windows user, in the language the user chose.</summary>
public partial class App : Application
{
    public static string Version => typeof(App).Assembly.GetName().Version!.ToString(3);

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // A second start only brings the first copy's window forward.
        if (!SingleInstance.Claim())
        {
            Shutdown();
            return;
        }
        SingleInstance.Listen(() =>
        {
            if (MainWindow.WindowState == WindowState.Minimized) MainWindow.WindowState = WindowState.Normal;
            MainWindow.Activate();
        });
        L.English = Settings.Current.Language == "en";
        new IxveLix.MainWindow(e.Args).Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        SingleInstance.Release();
        base.OnExit(e);
    }

    /// <summary>"th" or "en": stores the choice and rebuilds the main window in that language.</summary>
    public static void SwitchLanguage(string language)
    {
        var settings = Settings.Current;
        if (settings.Language == language) return;
        var old = Current.MainWindow;
        settings.Language = language;
        L.English = language == "en";
        var next = new IxveLix.MainWindow([]);
        // Closing the old window saves its open meeting and the settings, the new language with them;
        // while it records, the user may keep it.
        old.Close();
        if (old.IsVisible)
        {
            settings.Language = language == "en" ? "th" : "en";
            L.English = !L.English;
            next.Close();
            return;
        }
        Current.MainWindow = next;
        next.Show();
    }
}
