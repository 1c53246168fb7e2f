using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace IxveLix.Views;

/// <summary>Version plus the bundled third-party notices.</summary>
static class AboutDialog
{
    public static void Show()
    {
        var w = Ui.Dialog(L.T("เกี่ยวกับ"), out var body, out var buttons, 560);
        body.Children.Add(new TextBlock
        {
            Text = "GarnoTra Meeting Assistant", FontSize = 18, FontWeight = System.Windows.FontWeights.SemiBold
        });
        body.Children.Add(new TextBlock
        {
            Text = L.F("เวอร์ชัน {0}", App.Version), Foreground = Ui.Res("MutedBrush"),
            Margin = new Thickness(0, 2, 0, 10)
        });
        body.Children.Add(new TextBlock
        {
            Text = L.T("อัดและถอดเสียงประชุมภาษาไทยและอังกฤษในเครื่อง สรุปรายงานการประชุม งานที่ต้องทำ และ requirement สำหรับงาน implement Odoo แล้วส่งเข้า Odoo ได้ในคลิกเดียว"),
            TextWrapping = TextWrapping.Wrap
        });
        body.Children.Add(new TextBlock
        {
            Text = "© 2026 Contoso Group  •  https://contoso.example",
            Foreground = Ui.Res("MutedBrush"), Margin = new Thickness(0, 10, 0, 8)
        });
        // GetManifestResourceStream returns null when no resource has this name, so the notices
        // box is left out rather than failing.
        var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("IxveLix.THIRD-PARTY-NOTICES.txt");
        try
        {
            if (stream is not null)
                body.Children.Add(new TextBox
                {
                    Text = new StreamReader(stream).ReadToEnd(), IsReadOnly = true, Height = 240,
                    FontFamily = Ui.Mono, FontSize = 11, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                    TextWrapping = TextWrapping.Wrap
                });
            // The handler closes w, the window from Ui.Dialog, which lets ShowDialog return.
            buttons.Children.Add(Ui.DialogButton(L.T("ปิด"), true, (_, _) => w.Close()));
            w.ShowDialog();
        }
        finally
        {
            // Runs even if reading or showing throws. The text was already read in full, so
            // disposing after display is harmless.
            stream?.Dispose();
        }
    }
}
