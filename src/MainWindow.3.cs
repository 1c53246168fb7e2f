/*
 * Backs the main window's meeting actions: gathering a meeting's earlier requirements, reviewing
 * AI transcript corrections, exporting to Word, Excel, text or the clipboard, sending minutes to
 * Odoo, and picking a set of meetings by project or customer. Long AI and Odoo steps run through
 * RunAsync, and each action stops quietly when that returns false. Edits are applied to the
 * Meeting object, then written with Library.Save and redrawn with ShowMeeting. The Odoo send path
 * logs in first, then searches projects live while its dialog is open, then upserts, and disposes
 * the client on every path after a successful login.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using Microsoft.Win32;
using IxveLix.Ai;
using IxveLix.Export;
using IxveLix.Integrations;
using IxveLix.Meetings;
using IxveLix.Views;

namespace IxveLix;

public partial class MainWindow
{
    // ---- ความต้องการที่มีอยู่แล้ว ---------------------------------

    /// <summary>รวม requirement ที่มีอยู่แล้วจากโปรเจกต์เดียวกัน</summary>
    async Task<List<Requirement>> KnownRequirementsAsync(Meeting m, CancellationToken ct)
    {
        // A meeting with no project has no siblings to draw from, so the result is empty and
        // neither Odoo nor the library is read.
        if (m.Project.Length == 0) return [];
        var s = Settings.Current;

        // ใน Odoo เก็บไว้ที่เดียวอยู่แล้ว
        if (s.OdooUrl.Length > 0 && m.Odoo?.ProjectId > 0)
        {
            // Odoo is tried only when the opened key is non-empty; otherwise the lookup falls
            // through to earlier meetings in the library.
            var key = Secret.Open(s.OdooKey);
            if (key is { Length: > 0 })
                try
                {
                    // The client is disposed when the try block ends, whether it returns
                    // requirements or not.
                    using var client = new OdooClient(s.OdooUrl, s.OdooDb, s.OdooUser, key);
                    await client.LoginAsync(ct);
                    // When the module is missing, or any step throws (the error is logged), the
                    // method falls back to the library lookup below.
                    if (await client.HasModuleAsync(ct))
                        return await client.RequirementsAsync(m.Odoo.ProjectId, ct);
                }
                catch (Exception ex) { Log.Error("known requirements", ex); }
        }

        // ไม่ได้ใช้ Odoo: ดูจากการประชุมก่อนหน้าในโปรเจกต์เดียวกัน
        var earlier = Library.All.Where(e => e.Id != m.Id && e.HasMinutes
                && string.Equals(e.Project, m.Project, StringComparison.CurrentCultureIgnoreCase)
                && e.Started <= m.Started)         // นับเฉพาะการประชุมก่อนหน้า
            .Select(e => Library.Load(e.Id))
            .ToList()
            .SelectMany(x => x.Minutes!.Requirements.Select(r => (x, r)))
            .ToList();
        // The earlier pairs come from other meetings with minutes in the same project, compared
        // ignoring case, that started no later than this one. They pass through
        // WordExport.Register, and only the requirement half of each returned pair is kept.
        return WordExport.Register(earlier)
            .Select(x => x.Item2)
            .ToList();
    }

    // ---- แก้คำที่ถอดผิดด้วย AI ---------------------------------------

    async void CorrectMeeting(Meeting m) => await CorrectAsync(m);

    async Task CorrectAsync(Meeting m)
    {
        // An empty transcript or an Allowed() result of false ends the command before any AI call.
        if (m.Transcript.Count == 0 || Allowed() is false) return;
        var key = AiKey();
        if (key == null) return;

        // Each fix is a transcript index plus its replacement text, as returned by
        // Writer.CorrectAsync.
        var fixes = new List<(int at, string text)>();
        // If the run reports false, the method returns without touching the transcript.
        if (await RunAsync(L.T("AI กำลังตรวจคำที่ถอดผิด…"), async (ct, _) =>
            fixes = await new Writer(key, Settings.Current.AiModel)
                .CorrectAsync(m, Settings.Current.Glossary, ct)) is false) return;

        if (fixes.Count == 0)
        {
            Ui.Info(L.T("AI ไม่พบคำที่ต้องแก้"), this);
            return;
        }

        // ให้เลือกตรวจทานก่อนใช้ — อย่าแก้เอง
        var w = Ui.Dialog(L.F("AI เสนอแก้ {0} บรรทัด", fixes.Count), out var stack, out var actions, 760);
        // Each checkbox is kept with its index and replacement text so the apply handler can write
        // back only the ticked ones.
        var checks = new List<(System.Windows.Controls.CheckBox box, int at, string text)>();
        foreach (var (at, text) in fixes)
        {
            var box = new System.Windows.Controls.CheckBox { IsChecked = true, Margin = new Thickness(0, 6, 0, 0) };
            var line = new TextBlock { TextWrapping = TextWrapping.Wrap };
            // Each fix's index is used directly on Transcript, so it must name an existing
            // segment. The row shows the segment's start time, the old text struck through, and
            // the new text on a second line.
            line.Inlines.Add(new Run("[" + Meeting.Clock(m.Transcript[at].Start) + "] ")
            { Foreground = Ui.Res("MutedBrush") });
            line.Inlines.Add(new Run(m.Transcript[at].Text)
            {
                TextDecorations = TextDecorations.Strikethrough,
                Foreground = Ui.Res("MutedBrush"),
            });
            line.Inlines.Add(new LineBreak());
            line.Inlines.Add(new Run(text) { Foreground = Ui.Res("OkBrush") });
            box.Content = line;
            stack.Children.Add(box);
            checks.Add((box, at, text));
        }
        // The height is capped at 700 or the work area minus 80, whichever is smaller: a
        // 1040-pixel work area gives 700, and a 720-pixel one gives 640.
        w.SizeToContent = SizeToContent.Manual;
        w.Height = Math.Min(700, SystemParameters.WorkArea.Height - 80);
        actions.Children.Add(Ui.DialogButton(L.T("ใช้ที่เลือก"), true, (_, _) =>
        {
            // Unticked fixes leave their segments unchanged. Applied ones are flagged Edited.
            foreach (var c in checks.Where(c => c.box.IsChecked == true))
            {
                m.Transcript[c.at].Text = c.text;
                m.Transcript[c.at].Edited = true;
            }
            w.DialogResult = true;
        }));
        actions.Children.Add(Ui.DialogButton(L.T("ยกเลิก"), false, (_, _) => w.Close()));
        // Cancelling returns before saving, so the transcript stays as it was.
        if (w.ShowDialog() is not true) return;

        Library.Save(m);
        ShowMeeting(m);
    }

    // ---- ส่งออก ------------------------------------------------------


    string? SaveAs(string name, string filter, string ext)
    {
        // The suggested name is cleaned of invalid characters and given the extension. Null means
        // the user cancelled.
        var dialog = new SaveFileDialog { FileName = Safe(name) + ext, Filter = filter, DefaultExt = ext };
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Each invalid file-name character becomes '_' and the ends are trimmed, so "A/B: C " becomes
    /// "A_B_ C".
    /// </summary>
    static string Safe(string name) => new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();

    /// <summary>The export menu, dropped under the button that opens it.</summary>
    void Export(Meeting m, FrameworkElement target) => Ui.DropDown(target,
        Ui.Item(L.T("รายงานการประชุม (Word)…"), () => ExportWord(m, false)),
        Ui.Item(L.T("รายงาน + ข้อความถอดเสียง (Word)…"), () => ExportWord(m, true)),
        Ui.Item(L.T("Fit-Gap และงานที่ต้องทำ (Excel)…"), () => ExportExcel([m])),
        Ui.Item(L.T("ข้อความถอดเสียง (.txt)…"), () => ExportTranscript(m)),
        new Separator(),
        Ui.Item(L.T("คัดลอกสรุปเป็นข้อความ (LINE, อีเมล)"), () => CopyText(m)));

    void ExportWord(Meeting m, bool transcript)
    {
        // A Word report needs minutes, so a meeting without them only gets a hint.
        if (m.Minutes == null)
        {
            Ui.Info(L.T("ยังไม่มีสรุปการประชุม — กด \"สรุปด้วย AI\" ก่อน"), this);
            return;
        }
        SaveMeeting();
        var path = SaveAs(L.F("รายงานการประชุม {0}", m.Title), "Word|*.docx", ".docx");
        if (path == null) return;
        // The transcript flag decides whether the transcript goes into the report.
        Run(() => WordExport.Minutes(m, path, transcript), path);
    }

    void ExportExcel(IReadOnlyList<Meeting> meetings)
    {
        SaveMeeting();
        // One meeting names the file after its title, several after the first meeting's project.
        // The list must hold at least one meeting.
        var path = SaveAs(meetings.Count == 1 ? L.F("Fit-Gap {0}", meetings[0].Title) : L.F("Fit-Gap {0}", meetings[0].Project), "Excel|*.xlsx", ".xlsx");
        if (path == null) return;
        Run(() => ExcelExport.Minutes(meetings, path), path);
    }

    void ExportTranscript(Meeting m)
    {
        var path = SaveAs(m.Title, L.T("ข้อความ") + "|*.txt", ".txt");
        if (path == null) return;
        Run(() => File.WriteAllText(path, m.TranscriptText(), new System.Text.UTF8Encoding(true)), path);   // UTF-8 + BOM
    }

    void CopyText(Meeting m)
    {
        System.Windows.Clipboard.SetText(Html.Text(m));
        status.Text = L.T("คัดลอกสรุปแล้ว — วางใน LINE หรืออีเมลได้เลย");
    }

    /// <summary>
    /// Writes the file, reports it on the status bar, and opens it in the shell's default program.
    /// An exception from writing or opening becomes a warning; if the write fails, neither the
    /// status nor the open happens.
    /// </summary>
    void Run(Action write, string path)
    {
        try
        {
            write();
            status.Text = L.F("บันทึก {0} แล้ว", Path.GetFileName(path));
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) { Ui.Warn(ex, this); }
    }

    // ---- ส่งเข้า Odoo -----------------------------------------------

    async void SendMeeting(Meeting m) => await SendToOdooAsync(m);

    async Task SendToOdooAsync(Meeting m)
    {
        if (m.Minutes == null) return;
        var odoo = Settings.Current;
        // With no URL or no usable key, the user is offered the settings dialog, and the send ends
        // either way.
        if (odoo.OdooUrl.Length == 0 || Secret.Open(odoo.OdooKey) is not { Length: > 0 } key)
        {
            if (Ui.Confirm(L.T("ตั้งค่าการเชื่อมต่อ Odoo ก่อน (ที่อยู่ ฐานข้อมูล ผู้ใช้ API key)\n\nเปิดหน้าตั้งค่า?"), this, MessageBoxImage.Question))
                SettingsDialog.Show(this, null);
            return;
        }
        SaveMeeting();
        OdooClient? client = null;
        // If the login run fails or yields no client, any client that was created is disposed
        // before returning.
        if (await RunAsync(L.T("กำลังเชื่อมต่อ Odoo…"), async (ct, _) =>
        {
            client = new OdooClient(odoo.OdooUrl, odoo.OdooDb, odoo.OdooUser, key);
            await client.LoginAsync(ct);
        }) is false || client == null) { client?.Dispose(); return; }
        var c = client!;

        // From here on, the finally block disposes the client on cancel, failure and success
        // alike.
        try
        {
            // ---- เลือกโปรเจกต์ใน Odoo ----------------------------
            var w = Ui.Dialog(L.T("ส่งรายงานเข้า Odoo"), out var stack, out var actions, 560);
            stack.Children.Add(Ui.Label(L.T("โปรเจกต์ใน Odoo")));
            // The search starts from the project this meeting was last sent to, or else its local
            // project name.
            var find = new TextBox { Style = Ui.Style("Field"), Text = m.Odoo?.ProjectName ?? m.Project };
            var found = new ListBox { Height = 150, Margin = new Thickness(0, 6, 0, 0) };
            AutomationProperties.SetAutomationId(find, "OdooFind");
            AutomationProperties.SetAutomationId(found, "OdooProjects");
            stack.Children.Add(find);
            stack.Children.Add(found);
            // Typing restarts a 400 ms timer, so a search runs once after a pause. Tick stops the
            // timer so it does not repeat.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            timer.Tick += (_, _) => { timer.Stop(); _ = Find(c, find, found); };
            find.TextChanged += (_, _) => { timer.Stop(); timer.Start(); };
            // A search still waiting when the dialog closes is dropped, since the client goes on to
            // send or is disposed.
            w.Closed += (_, _) => timer.Stop();
            var tasks = new System.Windows.Controls.CheckBox
            {
                Content = L.F("สร้างงาน (task) ในโปรเจกต์จากงานที่ต้องทำ {0} รายการ", m.Minutes.Actions.Count),
                IsChecked = true,
                Margin = new Thickness(0, 10, 0, 0),
            };
            stack.Children.Add(tasks);
            stack.Children.Add(new TextBlock
            {
                Text = L.T("ส่งซ้ำได้ — การประชุมเดิมจะอัปเดตรายการเดิมใน Odoo และงานที่สร้างแล้วไม่ถูกสร้างซ้ำ"),
                Foreground = Ui.Res("MutedBrush"), FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
            });

            OdooRecord? project = null;
            actions.Children.Add(Ui.DialogButton(L.T("ส่ง"), true, (_, _) =>
            {
                // With no project selected, the user must confirm sending unlinked. Declining
                // leaves the dialog open.
                project = found.SelectedItem as OdooRecord;
                if (project == null && !Ui.Confirm(L.T("ไม่ได้เลือกโปรเจกต์ — ส่งโดยไม่ผูกกับโปรเจกต์ (ไม่สร้างงาน)?"), w)) return;
                w.DialogResult = true;
            }, "OdooSend"));
            actions.Children.Add(Ui.DialogButton(L.T("ยกเลิก"), false, (_, _) => w.Close()));

            // The first search runs when the dialog loads, using the prefilled text.
            w.Loaded += (_, _) => _ = Find(c, find, found);
            if (w.ShowDialog() is not true) return;

            // ---- ส่ง -----------------------------------------------
            OdooResult? result = null;
            // Tasks are created only when the box is ticked and a project was chosen. A false run
            // or a null result ends the send.
            if (await RunAsync(L.T("กำลังส่งเข้า Odoo…"), async (ct, _) =>
                result = await c.UpsertAsync(m, project, tasks.IsChecked == true && project != null, ct)) is false || result == null)
                return;

            // The meeting is saved and the list and view redrawn only after a successful upsert.
            Library.Save(m);
            RefreshList();
            ShowMeeting(m);

            // ถ้า Odoo ไม่มีโมดูล รายงานถูกบันทึกเป็นโน้ตในโปรเจกต์แทน
            if (Ui.Confirm((result.Module
                    ? L.F("ส่งเข้า Odoo แล้ว: งาน {0} รายการ, requirement {1} รายการ\n\nเปิดใน Odoo แล้วกด \"Send for approval\" เพื่อให้ลูกค้ารับรองผ่าน portal",
                               result.Tasks, result.Requirements)
                    : L.F("บันทึกรายงานเป็นโน้ตในโปรเจกต์ และสร้างงาน {0} รายการแล้ว\n\nติดตั้งโมดูล garnotra_meeting เพื่อเก็บ requirement และให้ลูกค้ารับรองผ่าน portal",
                               result.Tasks))
                + "\n\n" + L.T("เปิดใน Odoo?"), this, MessageBoxImage.Question))
                Process.Start(new ProcessStartInfo(result.Url) { UseShellExecute = true });
        }
        finally { c.Dispose(); }
    }

    /// <summary>
    /// Lists the Odoo projects whose name matches the box, by name. A result that comes back after
    /// the text has changed is dropped: the newer search fills the list.
    /// </summary>
    async Task Find(OdooClient client, TextBox term, ListBox results)
    {
        var text = term.Text.Trim();
        try
        {
            // The request has no cancellation token, so a stale search still completes; only its
            // result is discarded.
            var found = await client.FindAsync("project.project", text);
            if (term.Text.Trim() != text) return;
            // Records are displayed by their Name property.
            results.DisplayMemberPath = nameof(OdooRecord.Name);
            results.ItemsSource = found;
        }
        catch (Exception ex) { Log.Error("find Odoo projects", ex); }
    }

    List<Meeting>? PickMeetings(string title, out string scope)
    {
        scope = "";
        // Only meetings that have a transcript are offered or counted.
        var entries = Library.All.Where(e => e.HasTranscript).ToList();
        if (entries.Count == 0) { Ui.Info(L.T("ยังไม่มีการประชุมที่ถอดเสียงแล้ว"), this); return null; }

        var w = Ui.Dialog(title, out var stack, out var actions, 480);
        stack.Children.Add(Ui.Label(L.T("การประชุมของ")));
        var combo = new System.Windows.Controls.ComboBox { Height = 30, VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
        // Projects are listed once each, ignoring case, in sorted order, with tag prefix "p:". The
        // current meeting's project is preselected when it matches exactly.
        foreach (var p in entries.Select(e => e.Project).Where(p => p.Length > 0).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(p => p))
            combo.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = L.F("โปรเจกต์ {0}", p), Tag = "p:" + p, IsSelected = p == meeting?.Project });
        foreach (var c in entries.Select(e => e.Customer).Where(c => c.Length > 0).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(c => c))
            combo.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = L.F("ลูกค้า {0}", c), Tag = "c:" + c });
        // The last item, tag "*", stands for every transcribed meeting and shows their count.
        combo.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = L.F("ทุกการประชุม ({0})", entries.Count), Tag = "*" });
        // With nothing preselected, the first item is chosen: the first project, else the first
        // customer, else "all".
        if (combo.SelectedIndex < 0) combo.SelectedIndex = 0;
        stack.Children.Add(combo);

        var tag = "*";
        // The chosen item's tag is read, with "*" as the fallback.
        actions.Children.Add(Ui.DialogButton(L.T("ตกลง"), true, (_, _) => { tag = Choices.Value(combo, "*"); w.DialogResult = true; }));
        actions.Children.Add(Ui.DialogButton(L.T("ยกเลิก"), false, (_, _) => w.Close()));
        if (w.ShowDialog() is not true) return null;

        // && binds tighter than ||, so each prefix is checked before its remainder is compared.
        // For example, "p:Alpha" keeps the meetings whose project equals "Alpha", ignoring case.
        // Results are sorted by start time.
        var picked = entries.Where(e => tag == "*" || tag.StartsWith("p:") && string.Equals(e.Project, tag[2..], StringComparison.CurrentCultureIgnoreCase)
                                        || tag.StartsWith("c:") && string.Equals(e.Customer, tag[2..], StringComparison.CurrentCultureIgnoreCase))
            .OrderBy(e => e.Started).ToList();
        // The scope label is the project or customer name without its prefix, or the "all
        // meetings" text.
        scope = tag == "*" ? L.T("ทุกการประชุม") : tag[2..];
        SaveMeeting();
        // Each picked entry is loaded in full from the library.
        return picked.Select(e => Library.Load(e.Id)).ToList();
    }
}
