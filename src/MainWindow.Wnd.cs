/*
 * Runs window start-up and holds small shared helpers. On load it shows the license status, the
 * list and an empty meeting view, then awaits recovery and expires old audio. Finally it starts
 * background license checks whose callback updates the UI through the Dispatcher.
 */
using System.Windows;
using IxveLix.Licensing;
using IxveLix.Meetings;

namespace IxveLix;

public partial class MainWindow
{
    /// <summary>
    /// Being static, this one dictionary is shared by every MainWindow instance.
    /// </summary>
    private static readonly Dictionary<string, string> searchText = new();

    /// <summary>แสดงสถานะใบอนุญาตหลังจากงานที่รออยู่ใน Dispatcher</summary>
    private void QueueShowLicense() => this.Dispatcher.InvokeAsync(() => this.ShowLicense());

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        this.ShowLicense();
        this.RefreshList();
        this.ShowMeeting(null);

        await this.RecoverAsync();

        // This returns the number of meetings whose audio was removed; zero leaves the status text
        // unchanged.
        var expired = Library.ExpireAudio(Settings.Current.KeepAudioDays);
        if (expired > 0)
        {
            this.status.Text = L.F("ลบไฟล์เสียงที่เก็บครบ {0} วันแล้ว {1} การประชุม (ข้อความและรายงานยังอยู่)",
                Settings.Current.KeepAudioDays, expired);
        }

        await License.BackgroundAsync(
            (text, button, action) =>
            {
                // Invoke runs the status update and popup on the UI thread, whichever thread makes
                // the callback.
                this.Dispatcher.Invoke(() =>
                {
                    this.status.Text = text;
                    if (action != null && button != null)
                    {
                        // A popup appears only when both the action and the button are present;
                        // otherwise the status line alone shows the text.
                        Ui.Info(text, this);
                    }

                    this.ShowLicense();
                });
            },
            () => LicenseWindow.Open(false));
    }

    /// <summary>แยกข้อความของ AI เป็นรายการ: ตัดหัวข้อย่อย ( • - ), ทิ้งบรรทัดว่าง</summary>
    internal static List<string> ToLines(string s)
        => [.. s.Split('\n').Select(x => x.Trim().TrimStart('•', '-', ' ')).Where(x => x.Length > 0)];
}
