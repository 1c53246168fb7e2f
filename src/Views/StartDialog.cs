using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using IxveLix.Meetings;
using IxveLix.Recording;
using IxveLix.Speech;

namespace IxveLix.Views;

internal static class StartDialog
{
    /// <summary>Written in the user's language: it is read aloud.</summary>
    public static string DefaultConsent(int days) => L.English
        ? $"This meeting will be recorded to write the minutes. The recording is kept encrypted on the note taker's computer and deleted within {days} days. Please tell us now if you prefer not to be recorded."
        : $"แจ้งเพื่อทราบ: การประชุมนี้จะบันทึกเสียงเพื่อใช้จัดทำรายงานการประชุม ไฟล์เสียงเก็บแบบเข้ารหัสในเครื่องของผู้จดบันทึก และจะลบภายใน {days} วัน หากไม่สะดวกให้บันทึกเสียง แจ้งได้เลยครับ/ค่ะ";

    /// <summary>
    /// With import true, the device section is left out, the labels speak of a chosen file, and the
    /// device settings are not saved. It returns null on cancel or close, and a StartChoice only
    /// after the consent box is ticked and the start button is pressed.
    /// </summary>
    public static StartChoice? Show(bool import, Meeting? template = null)
    {
        var s = Settings.Current;
        var w = Ui.Dialog(import ? L.T("นำเข้าไฟล์เสียงการประชุม") : L.T("เริ่มอัดการประชุม"),
            out var body, out var actions, 560);
        // Pre-filled from a previous meeting when it's a series (same client, same
        // project): the note taker picks the client rather than retyping it.
        var title = new TextBox { Style = Ui.Style("Field"), Text = template?.Title ?? L.F("ประชุม {0:d MMM yyyy HH:mm}", System.DateTime.Now) };
        var customer = new TextBox { Style = Ui.Style("Field"), Text = template?.Customer ?? "" };
        var project = new TextBox { Style = Ui.Style("Field"), Text = template?.Project ?? "" };
        var location = new TextBox { Style = Ui.Style("Field"), Text = template?.Location ?? "" };
        // A new meeting starts with the Requirements kind and "auto" languages. When the choice is
        // read back, an unmatched selection falls back to General instead (see the Meeting built
        // on start).
        var kind = Choices.Kinds(template?.Kind ?? MeetingKind.Requirements);
        var languages = Choices.Languages(template?.Languages ?? "auto");
        // Automation ids ("MeetingTitle", "Consent", "Start") let UI automation find these
        // controls by name rather than by position.
        AutomationProperties.SetAutomationId(title, "MeetingTitle");
        body.Children.Add(Ui.Label(L.T("ชื่อการประชุม")));
        body.Children.Add(title);
        // Customer, project, kind, language and place, two to a row.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // Each logical row takes two grid rows: the label goes on row*2 and the field on row*2+1.
        // For example, Pair(2, 0, …) puts the label in grid row 4 and the field in row 5, and the
        // loop first adds auto-height rows until index 5 exists. Column 1 is the 12-wide gap, so
        // fields use columns 0 and 2 only.
        void Pair(int row, int col, string label, UIElement e)
        {
            while (grid.RowDefinitions.Count <= row * 2 + 1) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var l = Ui.Label(label);
            Grid.SetRow(l, row * 2); Grid.SetColumn(l, col);
            Grid.SetRow(e, row * 2 + 1); Grid.SetColumn(e, col);
            grid.Children.Add(l); grid.Children.Add(e);
        }
        Pair(0, 0, L.T("ลูกค้า"), customer);
        Pair(0, 2, L.T("โปรเจกต์"), project);
        Pair(1, 0, L.T("ประเภทการประชุม"), kind);
        Pair(1, 2, L.T("ภาษาที่พูด"), languages);
        Pair(2, 0, L.T("สถานที่ / ช่องทาง"), location);
        body.Children.Add(grid);
        // These stay null in import mode. The start handler tests mic for null to tell recording
        // from import.
        ComboBox? mic = null, speaker = null;
        CheckBox? system = null, live = null;
        if (!import)
        {
            body.Children.Add(new TextBlock
            { Text = L.T("อุปกรณ์"), Style = Ui.Style("Section"), Margin = new Thickness(0, 14, 0, 0) });
            mic = new ComboBox { Height = 30, VerticalContentAlignment = VerticalAlignment.Center };
            // The first entry has an empty Tag, which stands for the Windows default microphone.
            // It is selected when no device is saved, and choosing it stores null.
            mic.Items.Add(new ComboBoxItem { Content = L.T("ไมโครโฟนหลักของ Windows"), Tag = "", IsSelected = string.IsNullOrEmpty(s.MicDevice) });
            // If listing devices throws, the error is logged and the list keeps only the default
            // entry, so the dialog still opens.
            try
            {
                foreach (var d in Recorder.Microphones())
                    mic.Items.Add(new ComboBoxItem { Content = d.Name, Tag = d.Id, IsSelected = d.Id == s.MicDevice });
            }
            catch (System.Exception ex) { Log.Error("microphones", ex); }
            body.Children.Add(Ui.Label(L.T("ไมโครโฟน")));
            body.Children.Add(mic);
            system = new CheckBox
            {
                Content = L.T("อัดเสียงจากคอมพิวเตอร์ด้วย (ประชุมออนไลน์ Teams, Zoom, Meet, LINE) — แยกเป็นอีกแทร็ก"),
                IsChecked = s.RecordSystem,
                Margin = new Thickness(0, 8, 0, 0),
            };
            // Live captions are ticked and enabled only when Models.Ready; otherwise the box stays
            // off and cannot be turned on.
            live = new CheckBox
            {
                Content = L.T("แสดงคำบรรยายสดระหว่างประชุม (ใช้การ์ดจอ ถ้าเครื่องช้าจะข้ามบางช่วง)"),
                IsChecked = Models.Ready,
                IsEnabled = Models.Ready,
                Margin = new Thickness(0, 6, 0, 0),
            };
            body.Children.Add(system);
            body.Children.Add(live);
            body.Children.Add(new TextBlock
            {
                Text = L.T("ใช้หูฟังถ้าประชุมออนไลน์ — ถ้าเปิดลำโพง ไมค์จะได้ยินเสียงอีกฝั่งซ้ำ (โปรแกรมพยายามตัดส่วนที่ซ้ำให้)"),
                Foreground = Ui.Res("MutedBrush"), TextWrapping = TextWrapping.Wrap,
                FontSize = 12, Margin = new Thickness(0, 4, 0, 0),
            });
        }
        // The notice the note taker reads out (PDPA): shown to the attendees at
        // the meeting, editable, and kept with the recording as the proof that
        // it was given — when, by whom, and the words used.
        body.Children.Add(new TextBlock
        {
            Text = L.T("แจ้งผู้เข้าประชุม (PDPA)"),
            Style = Ui.Style("Section"), Margin = new Thickness(0, 14, 0, 0),
        });
        // Saved consent text wins when it is non-empty. Otherwise the default notice is used with
        // KeepAudioDays, or 90 when that setting is zero or negative.
        var notice = new TextBox
        {
            Text = s.ConsentText.Length > 0 ? s.ConsentText
                : DefaultConsent(s.KeepAudioDays > 0 ? s.KeepAudioDays : 90),
            Style = Ui.Style("Field"), TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true, Height = 76, Margin = new Thickness(0, 4, 0, 0),
        };
        body.Children.Add(new TextBlock
        {
            Text = import
                ? L.T("ยืนยันว่าผู้เข้าประชุมรับทราบการบันทึกเสียงนี้แล้ว:")
                : L.T("อ่านข้อความนี้ให้ผู้เข้าประชุมฟังก่อนเริ่ม (แก้ไขได้):"),
            TextWrapping = TextWrapping.Wrap,
        });
        body.Children.Add(notice);
        // This box is the gate: the start handler refuses to continue while it is unticked.
        var told = new CheckBox
        {
            Content = import ? L.T("ผู้เข้าประชุมรับทราบการบันทึกเสียงแล้ว") : L.T("แจ้งผู้เข้าประชุมแล้ว และไม่มีใครขัดข้อง"),
            Margin = new Thickness(0, 8, 0, 0),
            FontWeight = FontWeights.SemiBold,
        };
        AutomationProperties.SetAutomationId(told, "Consent");
        body.Children.Add(told);
        // The result is set only inside the start handler. Closing the window any other way leaves
        // it null, and ShowDialog must also return true.
        StartChoice? result = null;
        var ok = Ui.DialogButton(import ? L.T("เลือกไฟล์และถอดเสียง") : L.T("เริ่มอัด"), true, (_, _) =>
        {
            // IsChecked is a nullable bool, so null counts as unticked. After the message, the
            // dialog stays open for another try.
            if (told.IsChecked != true)
            {
                Ui.Info(L.T("ต้องแจ้งผู้เข้าประชุมเรื่องการบันทึกเสียงก่อน (PDPA)"), w);
                return;
            }
            // A title that is blank after trimming becomes a generic one. The consent record
            // stores the current time, the author from settings, and the notice as edited and
            // trimmed, so the words actually read are kept.
            var m = new Meeting
            {
                Id = Library.NewId(),
                Title = title.Text.Trim().Length > 0 ? title.Text.Trim() : L.T("การประชุม"),
                Started = System.DateTime.Now,
                Customer = customer.Text.Trim(),
                Project = project.Text.Trim(),
                Location = location.Text.Trim(),
                Kind = Choices.Value(kind, MeetingKind.General),
                Languages = Choices.Value(languages, "auto"),
                Consent = new Consent
                {
                    At = System.DateTime.Now, By = s.Author, Text = notice.Text.Trim(),
                },
            };
            // micId is empty both for import and for the default entry, and both become null in
            // the StartChoice.
            var micId = mic != null ? Choices.Value(mic, "") : "";
            // The device and system-sound choices are saved only when recording, so an import
            // never changes them.
            if (mic != null)  // remember the choices for next time (not for import)
            {
                s.MicDevice = micId.Length > 0 ? micId : null;
                s.RecordSystem = system?.IsChecked == true;
                Settings.Save();
            }
            result = new StartChoice(m, micId.Length > 0 ? micId : null,
                system?.IsChecked == true, live?.IsChecked == true);
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            w.DialogResult = true;
        }, id: "Start");
        actions.Children.Add(ok);
        actions.Children.Add(Ui.DialogButton(L.T("ยกเลิก"), false, (_, _) => w.Close()));
        return w.ShowDialog() == true ? result : null;
    }
}

/// <summary>Names the speakers — the transcript starts as "ผู้พูด 1, 2, …"
/// and reads properly once the note taker names them.</summary>
internal static class PeopleDialog
{
    /// <summary>
    /// Speaker names and sides and the attendee list of m are changed only when Save is pressed. It
    /// returns true only in that case; cancel or close leaves m untouched.
    /// </summary>
    public static bool Show(Meetings.Meeting m)
    {
        var w = Ui.Dialog(L.T("ผู้เข้าประชุมและผู้พูด"), out var body, out var actions, 640);
        body.Children.Add(new TextBlock
        {
            Text = L.T("ผู้พูดที่โปรแกรมแยกได้ — ใส่ชื่อเพื่อให้ข้อความถอดเสียงและรายงานใช้ชื่อจริง"),
            Style = Ui.Style("Section"),
        });
        // Each speaker is kept together with its name box and side box so the save handler can
        // write them back.
        var rows = new System.Collections.Generic.List<(Meetings.Speaker sp, TextBox name, ComboBox side)>();
        foreach (var sp in m.Speakers)
        {
            var g = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            var who = new TextBlock
            {
                Text = L.F("ผู้พูด {0}", sp.Id + 1) + (m.Tracks.Count > 1 ? (sp.Track == 0 ? " 🎙" : " 🔊") : ""),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = L.F("พูด {0} ครั้ง", m.Transcript.Count(u => u.Speaker == sp.Id)),
            };
            var name = new TextBox { Text = sp.Name, Style = Ui.Style("Field"), Margin = new Thickness(0, 0, 8, 0) };
            var side = Sides(sp.Side);
            Grid.SetColumn(name, 1); Grid.SetColumn(side, 2);
            g.Children.Add(who); g.Children.Add(name); g.Children.Add(side);
            body.Children.Add(g);
            rows.Add((sp, name, side));
        }
        if (m.Speakers.Count == 0)
            body.Children.Add(new TextBlock { Text = L.T("ยังไม่ได้ถอดเสียง"), Foreground = Ui.Res("MutedBrush") });
        // The attendees the minutes are written for, kept with the meeting.
        body.Children.Add(new TextBlock
        {
            Text = L.T("รายชื่อผู้เข้าประชุม (สำหรับรายงาน) — บรรทัดละคน: ชื่อ, ตำแหน่ง, ฝ่าย (ลูกค้า/GarnoTra), อีเมล"),
            Style = Ui.Style("Section"), Margin = new Thickness(0, 16, 0, 4), TextWrapping = TextWrapping.Wrap,
        });
        // Each attendee becomes one comma-separated line. TrimEnd drops empty trailing fields:
        // "Ann", "PM", side word, "" gives "Ann, PM, word". Empty middle fields stay, as in "Ann,
        // , word".
        var people = new TextBox
        {
            Style = Ui.Style("Field"), AcceptsReturn = true, Height = 130,
            TextWrapping = TextWrapping.NoWrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Text = string.Join("\n", m.Attendees.Select(a =>
                string.Join(", ", a.Name, a.Role, IxveLix.Export.Words.Of(a.Side), a.Email).TrimEnd(',', ' '))),
        };
        body.Children.Add(people);
        var fill = new Button
        {
            Content = L.T("เติมจากชื่อผู้พูด"), Style = Ui.Style("BaseButton"),
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0),
        };
        // Non-blank lines are kept, and each named speaker not already in the text is added with
        // an empty role and the side box's shown text, which ParseSide reads back on save. The
        // check is a substring test, so "Ann" is skipped when "Anna" is listed.
        fill.Click += (_, _) =>
        {
            var have = people.Text.Split('\n').Where(l => l.Trim().Length > 0);
            var add = rows.Where(r => r.name.Text.Trim().Length > 0 && !people.Text.Contains(r.name.Text.Trim()))
                .Select(r => $"{r.name.Text.Trim()}, , {((ComboBoxItem)r.side.SelectedItem).Content}");
            people.Text = string.Join("\n", have.Concat(add));
        };
        body.Children.Add(fill);
        var ok = false;
        actions.Children.Add(Ui.DialogButton(L.T("บันทึก"), true, (_, _) =>
        {
            // Speaker objects are changed in place, so the meeting sees new names as soon as Save
            // is pressed.
            foreach (var (sp, name, side) in rows)
            {
                sp.Name = name.Text.Trim();
                sp.Side = Choices.Value(side, Side.Unknown);
            }
            // Lines are split on commas and trimmed, and lines with a blank first field are
            // dropped. Missing fields default to empty or Unknown, and a comma inside a name
            // shifts the later fields. Trimming also removes any carriage return left by the
            // newline split.
            m.Attendees = people.Text.Split('\n')
                .Select(l => l.Split(',').Select(x => x.Trim()).ToArray())
                .Where(p => p[0].Length > 0)
                .Select(p => new Attendee
                {
                    Name = p[0], Role = p.Length > 1 ? p[1] : "",
                    Side = p.Length > 2 ? ParseSide(p[2]) : Side.Unknown,
                    Email = p.Length > 3 ? p[3] : "",
                }).ToList();
            // The ok flag, not ShowDialog's result, is what the caller gets back.
            ok = true;
            w.DialogResult = true;
        }, id: "PeopleSave"));
        actions.Children.Add(Ui.DialogButton(L.T("ยกเลิก"), false, (_, _) => w.Close()));
        w.ShowDialog();
        return ok;
    }

    /// <summary>ตัวเลือกฝ่ายของผู้พูด; ไม่ระบุ = ยังไม่รู้</summary>
    public static ComboBox Sides(Side selected)
    {
        // There is one item per enum value in declaration order, with the value in Tag so
        // Choices.Value can return it. Unknown gets its own label.
        var c = new ComboBox { Height = 30, VerticalContentAlignment = VerticalAlignment.Center };
        foreach (Side s in Enum.GetValues<Side>())
            c.Items.Add(new ComboBoxItem
                { Content = s == Side.Unknown ? L.T("ไม่ระบุฝ่าย") : IxveLix.Export.Words.Of(s), Tag = s, IsSelected = s == selected });
        return c;
    }

    /// <summary>รองรับทั้งชื่อฝ่ายและคำไทย/อังกฤษที่คนใส่เอง</summary>
    private static Side ParseSide(string s)
    {
        // Matching ignores case. An exact match on the displayed word or the enum name comes
        // first, then keyword fallbacks. For example, "Customer side" misses the exact test but
        // contains "customer", giving Customer, and "us" must match whole. Anything else is
        // Unknown.
        var t = s.Trim().ToLowerInvariant();
        if (t.Length == 0) return Side.Unknown;
        foreach (Side x in Enum.GetValues<Side>())
            if (t == IxveLix.Export.Words.Of(x).ToLowerInvariant() || t == x.ToString().ToLowerInvariant())
                return x;
        if (t.Contains("ลูกค้า") || t.Contains("customer")) return Side.Customer;
        if (t.Contains("garnotra") || t.Contains("เรา") || t == "us") return Side.Us;
        return Side.Unknown;
    }
}
