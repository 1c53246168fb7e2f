/*
 * Builds the modal licence window in code. It shows a status header and a note, and, until the
 * computer is licensed, SN entry and offline activation by licence file. A stored licence adds a
 * deactivation button. Open keeps the window, its body panel and the required flag in local
 * functions, so every handler rebuilds the body through Fill from License's current state. Both
 * activation paths end in Activated, which reports the outcome and closes a required window on
 * success.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace IxveLix.Licensing;

/// <summary>The activation and licence window.</summary>
static class LicenseWindow
{
    /// <summary>
    /// Shows the status, activation by SN or by licence file, the licensee and deactivation.
    /// required: the window was opened because the program cannot go on without an activation, so
    /// it closes itself once the activation succeeds.
    /// </summary>
    public static void Open(bool required)
    {
        // The program's name, as its main window shows it.
        var product = Application.Current.MainWindow?.Title ?? "";
        var w = Ui.Dialog(L.F("เปิดใช้งาน {0}", product), out var body, out var buttons, 520);
        buttons.Children.Add(Ui.DialogButton(L.T("ปิด"), false, (_, _) => w.Close()));
        // Fill runs once before ShowDialog so the window opens with content, and ShowDialog blocks
        // until the window is closed.
        Fill();
        w.ShowDialog();

        // The body is built anew after every activation or deactivation, from the status then.
        void Fill()
        {
            body.Children.Clear();
            // Info and Status are read afresh on each fill. An expired licence has a non-null info
            // and a non-Licensed status, so it gets both the SN section and the deactivation
            // button.
            var info = License.Info;
            var status = License.Status;
            body.Children.Add(new TextBlock
            {
                Text = status switch
                {
                    LicenseStatus.Licensed => L.T("✓ เปิดใช้งานแล้ว"),
                    LicenseStatus.Trial => L.F("ทดลองใช้ — เหลือ {0} วัน", License.TrialDaysLeft),
                    LicenseStatus.Expired => L.T("ไลเซนส์หมดอายุ"),
                    _ => L.T("หมดช่วงทดลองใช้แล้ว"),
                },
                FontSize = 16, FontWeight = FontWeights.SemiBold,
                Foreground = status == LicenseStatus.Licensed ? Ui.Res("OkBrush") : status == LicenseStatus.Trial ? Ui.Res("TextBrush") : Ui.Res("DangerBrush"),
            });
            // info! holds for Licensed and Expired because Status returns those two only when Info
            // is non-null.
            Note(status switch
            {
                LicenseStatus.Licensed => L.F("ผู้ใช้สิทธิ์: {0}\nSN: {1}   •   ใช้ได้ {2} เครื่อง\n{3}", info!.Licensee, info.Sn, info.Seats,
                    info.Expires is { } until ? L.F("ใช้ได้ถึง {0}", until) : L.T("ไม่มีวันหมดอายุ")),
                LicenseStatus.Trial => L.F("ใช้ได้ครบทุกฟีเจอร์ {0} วัน หลังจากนั้นต้องใส่ SN จึงจะอัดและถอดเสียงการประชุมใหม่ได้ (เปิดดูและส่งออกการประชุมเดิมได้เสมอ)", License.TrialDays),
                LicenseStatus.Expired => L.F("SN {0} ใช้ได้ถึง {1} — ต่ออายุแล้วกด \"เปิดใช้งาน\" อีกครั้ง หรือใส่ SN ใหม่", info!.Sn, info.Expires),
                _ => L.T("ใส่ SN เพื่ออัดและถอดเสียงการประชุมใหม่ต่อ — เปิดดูและส่งออกการประชุมเดิมได้ตามปกติ"),
            });

            if (status != LicenseStatus.Licensed)
            {
                body.Children.Add(new TextBlock { Text = L.T("ใส่ SN / ซื้อไลเซนส์"), Style = Ui.Style("Section"), Margin = new Thickness(0, 18, 0, 2) });
                body.Children.Add(Ui.Label(L.T("ใส่ SN (Serial Number) ที่ได้รับ")));
                // Prefilled with an expired licence's SN so renewal needs only a click. Upper
                // casing matches the SN format, which ActivateAsync also enforces.
                var sn = new TextBox { Style = Ui.Style("Field"), FontFamily = Ui.Mono, CharacterCasing = CharacterCasing.Upper, Text = info?.Sn ?? "" };
                body.Children.Add(sn);
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
                // IsDefault lets Enter in the SN box press this button.
                var activate = new Button { Content = L.T("เปิดใช้งาน"), Style = Ui.Style("PrimaryButton"), MinWidth = 90, IsDefault = true };
                activate.Click += async (_, _) =>
                {
                    // The button stays disabled during the request so a second click cannot send a
                    // second activation. Its label is restored before the outcome is shown.
                    activate.IsEnabled = false;
                    activate.Content = L.T("กำลังเปิดใช้งาน…");
                    var outcome = await License.ActivateAsync(sn.Text);
                    activate.IsEnabled = true;
                    activate.Content = L.T("เปิดใช้งาน");
                    Activated(outcome);
                };
                row.Children.Add(activate);
                row.Children.Add(new TextBlock(Link(L.T("ซื้อ SN / ขอใบเสนอราคา"), License.BuyUrl)) { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) });
                body.Children.Add(row);

                // Offline: another computer makes the licence file for this machine id.
                var offline = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
                var idRow = new StackPanel { Orientation = Orientation.Horizontal };
                idRow.Children.Add(new TextBlock
                {
                    Text = L.F("รหัสเครื่อง: {0}   •   เวอร์ชัน {1}", License.MachineId, App.Version),
                    FontFamily = Ui.Mono, VerticalAlignment = VerticalAlignment.Center,
                });
                var copy = new Button { Content = L.T("คัดลอก"), Style = Ui.Style("BaseButton"), Margin = new Thickness(10, 0, 0, 0) };
                // Only the machine id is copied, since that is what the offline page asks for. The
                // new label confirms the copy.
                copy.Click += (_, _) => { Clipboard.SetText(License.MachineId); copy.Content = L.T("คัดลอกแล้ว"); };
                idRow.Children.Add(copy);
                offline.Children.Add(idRow);
                var steps = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
                steps.Inlines.Add(L.T("1. ใช้เครื่องอื่นที่มีอินเทอร์เน็ต เปิด "));
                steps.Inlines.Add(Link(License.OfflineUrl, License.OfflineUrl));
                steps.Inlines.Add(L.T("\n2. ใส่ SN และรหัสเครื่องนี้ แล้วดาวน์โหลดไฟล์ไลเซนส์ (.lic)\n3. นำไฟล์มาที่เครื่องนี้ แล้วกด \"เลือกไฟล์ไลเซนส์\""));
                offline.Children.Add(steps);
                var choose = new Button { Content = L.T("เลือกไฟล์ไลเซนส์ (.lic)…"), Style = Ui.Style("BaseButton"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
                choose.Click += (_, _) =>
                {
                    var dlg = new Microsoft.Win32.OpenFileDialog { Filter = L.T("ไฟล์ไลเซนส์ (*.lic)|*.lic|ทุกไฟล์ (*.*)|*.*") };
                    // ShowDialog returns true only when a file was picked, so cancelling changes
                    // nothing.
                    if (dlg.ShowDialog(w) == true) Activated(License.ActivateFile(dlg.FileName));
                };
                offline.Children.Add(choose);
                // The offline steps sit in an Expander that starts collapsed, keeping the online
                // path in front.
                body.Children.Add(new Expander { Header = L.T("เครื่องนี้ไม่มีอินเทอร์เน็ต? เปิดใช้งานแบบออฟไลน์"), Content = offline, Margin = new Thickness(0, 14, 0, 0) });
            }

            // Shown for an expired licence too, since DeactivateAsync works from any stored
            // licence that verifies for this machine.
            if (info != null)
            {
                var move = new Button { Content = L.T("ย้ายไปเครื่องอื่น (ยกเลิกการใช้งานบนเครื่องนี้)…"), Style = Ui.Style("BaseButton"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 14, 0, 0) };
                move.Click += async (_, _) =>
                {
                    if (!Ui.Confirm(L.T("ยกเลิกการใช้งาน SN บนเครื่องนี้?\n\nเครื่องนี้จะอัดและถอดเสียงการประชุมใหม่ไม่ได้ (ถ้าหมดช่วงทดลองแล้ว) และนำ SN ไปเปิดใช้งานบนเครื่องอื่นได้ทันที — ต้องต่ออินเทอร์เน็ต"), w, MessageBoxImage.Warning)) return;
                    move.IsEnabled = false;
                    var outcome = await License.DeactivateAsync();
                    move.IsEnabled = true;
                    // Only a successful deactivation rebuilds the body, and the message shows
                    // either way. After success Info is null, so this button disappears and the SN
                    // section returns.
                    if (outcome.Ok) Fill();
                    Ui.Info(outcome.Message, w);
                };
                body.Children.Add(move);
            }
        }

        void Activated(Outcome outcome)
        {
            // A failure leaves the window and the typed SN as they are, so the user can correct
            // the SN and try again.
            if (!outcome.Ok) { Ui.Info(outcome.Message, w); return; }
            Fill();
            Ui.Info(L.F("เปิดใช้งานแล้ว — ขอบคุณที่ใช้ {0}", product), w);
            // When the activation was not required, the window stays open showing the Licensed
            // body until the user closes it.
            if (required) w.Close();
        }

        void Note(string text) =>
            body.Children.Add(new TextBlock { Text = text, Foreground = Ui.Res("MutedBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
    }

    /// <summary>
    /// On a click the address goes to License.OpenUrl, which hands it to the shell's default
    /// handler.
    /// </summary>
    static Hyperlink Link(string text, string url)
    {
        var link = new Hyperlink(new Run(text));
        link.Click += (_, _) => License.OpenUrl(url);
        return link;
    }
}
