/*
 * Builds and drives the right-hand pane of the main window for one open meeting, plus the
 * window-wide keys, closing, licence and update buttons. ShowMeeting stops playback, then
 * assembles a header of editable facts and tool buttons, a player bar and four tabs built from the
 * meeting's transcript and minutes. The text and choice editors write straight into the Meeting
 * through a setter delegate and call Changed. Playback is built lazily by EnsurePlayer on the
 * first play or seek, and a timer calls Tick to move the clock, the slider and the highlighted
 * transcript line. RunAsync lets only one long job run at a time through the shared `work` token
 * source, and closing, restart and update all save the meeting before leaving.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Threading;
using DocumentFormat.OpenXml.Packaging;
using IxveLix.Export;
using IxveLix.Licensing;
using IxveLix.Meetings;
using IxveLix.Recording;
using IxveLix.Speech;
using IxveLix.Views;
using License = IxveLix.Licensing.License;

namespace IxveLix;

/// <summary>The main window: meeting library on the left, the open meeting on the right.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Runs one long job at a time. It returns false at once while another job holds `work`;
    /// otherwise it shows the progress bar and cancel button and hands the job the token and a
    /// progress sink. It returns true only when the job completes without throwing. Cancellation
    /// leaves a status line; any other exception is logged, described in the status line and warned
    /// about. The finally block always disposes the token source, nulls it and hides the progress
    /// UI, so the next call can start.
    /// </summary>
    async Task<bool> RunAsync(string what, Func<CancellationToken, IProgress<(string What, double Fraction)>, Task> job)
    {
        // The null check is the only guard: a second job started while one runs is refused and not
        // queued, so callers must act on the false result.
        if (work != null) return false;
        work = new();
        progress.Visibility = Visibility.Visible; progress.IsIndeterminate = true;
        cancel.Visibility = Visibility.Visible;
        status.Text = what;
        // Progress<T> posts to the context it was created on, here the UI thread, so the lambda
        // may touch controls. A fraction of 0 or less switches the bar to indeterminate; a
        // positive one sets its value.
        var p = new Progress<(string, double)>(x => { status.Text = x.Item1; progress.IsIndeterminate = x.Item2 <= 0; progress.Value = x.Item2; });
        // `return true` follows the await, so a job that throws or is cancelled never reports
        // success.
        try { await job(work.Token, p); return true; }
        catch (OperationCanceledException) { status.Text = L.T("ยกเลิกแล้ว"); return false; }
        catch (Exception ex) { Log.Error(what, ex); status.Text = Errors.Describe(ex); Ui.Warn(ex, this); return false; }
        finally { work.Dispose(); work = null; progress.Visibility = Visibility.Collapsed; cancel.Visibility = Visibility.Collapsed; }
    }

    /// <summary>
    /// Ctrl+M adds a mark only while a recorder exists, and Ctrl+F jumps to the search box with its
    /// text selected. Space toggles playback only when focus is outside a TextBox, so spaces typed
    /// in an editor are not taken. It also needs a player to exist, so it does nothing before the
    /// first play or seek has built one.
    /// </summary>
    void OnKeys(object sender, KeyEventArgs e)
    {
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        if (recorder != null && ctrl && e.Key == Key.M) { AddMark(); e.Handled = true; return; }
        if (ctrl && e.Key == Key.F) { search.Focus(); search.SelectAll(); e.Handled = true; return; }
        if (e.Key == Key.Space && Keyboard.FocusedElement is not TextBox && player != null)
        { TogglePlay(); e.Handled = true; }
    }

    /// <summary>
    /// The confirmation comes first, so declining cancels the close before anything is torn down.
    /// </summary>
    void OnClosing(object? sender, CancelEventArgs e)
    {
        // Recording in progress is the one thing not to lose.
        if (recorder != null && !Ui.Confirm(L.T("กำลังอัดการประชุมอยู่ — หยุดอัดและปิดโปรแกรม?\n\n" +
                "เสียงที่อัดแล้วถูกเก็บไว้ ถอดเสียงได้เมื่อเปิดโปรแกรมครั้งหน้า"), this))
        { e.Cancel = true; return; }
        // Cancels the token of a running job, if any; RunAsync's finally then releases it.
        work?.Cancel();
        // Recording stops before the meeting is saved, then the player and the settings are
        // released and saved last.
        StopRecordingForExit();
        SaveMeeting();
        player?.Dispose();
        Settings.Save();
    }

    // The installer needs the running exe; the new build starts itself once we're out.
    public bool CloseForRestart()
    {
        // Refuses while recording, so an update cannot close the window over a live recording.
        // Otherwise it saves the open meeting and tells the caller it may close; it does not close
        // the window itself.
        if (recorder != null) { Ui.Info(L.T("หยุดอัดการประชุมก่อน"), this); return false; }
        SaveMeeting();
        return true;
    }

    void ShowLicense()
    {
        // Only Licensed gets the OK brush; Trial shows the days left and any other status asks for
        // a serial number, both in the warning brush.
        licenseButton.Content = Ui.IconText("\uE8D7", License.Status switch
        {
            LicenseStatus.Licensed => L.T("เปิดใช้งานแล้ว"),
            LicenseStatus.Trial => L.F("ทดลองใช้ เหลือ {0} วัน", License.TrialDaysLeft),
            _ => L.T("ใส่ SN"),
        }, License.Status == LicenseStatus.Licensed ? Ui.Res("OkBrush") : Ui.Res("WarnBrush"));
        licenseButton.ToolTip = License.Summary;

        // A non-null License.Newer means a newer release is known; the update button then names
        // its version in the accent brush.
        bool fresh = License.Newer != null;
        updateButton.Content = Ui.IconText("\uE895",
            fresh ? L.F("อัปเดตเป็น {0}", License.Newer!.Version) : L.T("ตรวจหาอัปเดต"),
            fresh ? Ui.Res("AccentBrush") : null);
    }

    /// <summary>
    /// Works in two stages within one click. When no update is known it first checks and refreshes
    /// both buttons, and returns with a notice if there is still none. Once an update is known it
    /// asks, saves through CloseForRestart, downloads with progress in the status line, starts the
    /// installer and closes the window.
    /// </summary>
    async Task UpdateClickAsync()
    {
        if (License.Newer == null)
        {
            // The button stays disabled during the check so repeated clicks cannot overlap. The
            // finally re-enables it even if the check throws, but that exception still leaves this
            // method.
            updateButton.IsEnabled = false;
            try { await License.CheckForUpdateAsync(); }
            finally { updateButton.IsEnabled = true; }
            ShowLicense();
            if (License.Newer == null) { Ui.Info(L.F("ใช้เวอร์ชันล่าสุดอยู่แล้ว ({0}) — หรือติดต่อ garnotra.example ไม่ได้", App.Version), this); return; }
        }
        var update = License.Newer;
        // `updating` blocks a second click while a download or installer start is under way.
        if (update == null || updating) return;

        var kind = Updater.Installed();
        // With no installation detected, the click opens the purchase page and installs nothing.
        if (kind == InstallKind.None) { License.OpenUrl(License.BuyUrl); return; }       // portable copy

        if (!Ui.Confirm(L.F("อัปเดตเป็นเวอร์ชัน {0}?\n\nโปรแกรมจะปิดตัวเอง ติดตั้งเวอร์ชันใหม่ แล้วเปิดขึ้นมาใหม่",
                            update.Version) + (update.Notes.Length > 0 ? L.F("\n\nมีอะไรใหม่:\n{0}", update.Notes) : ""), this)) return;
        // Saving happens before the download; while a recording runs, this returns before anything
        // is fetched.
        if (!CloseForRestart()) return;

        updating = true;
        try
        {
            var progress = new Progress<double>(v => status.Text = L.F("กำลังดาวน์โหลดเวอร์ชัน {0}… {1:P0}", update.Version, v));
            var file = await Updater.DownloadAsync(update, progress);
            // A false result resets `updating`, so the user can try again.
            if (!await Updater.RunInstallerAsync(file, kind))
            { status.Text = L.T("ยกเลิกการอัปเดตแล้ว (ไม่ได้ให้สิทธิ์ผู้ดูแลระบบ)"); updating = false; return; }
            // Close runs OnClosing, which saves the meeting and settings a second time.
            Close();
        }
        catch (Exception ex)
        { updating = false; Ui.Warn(ex, this); }
    }

    /// <summary>Shows the activation window if recording must not start.</summary>
    bool Allowed()
    {
        // Blocked returns null when recording may start, otherwise the reason text. This method
        // returns false even after the activation window opens, so the caller must ask again.
        var why = License.Blocked();
        if (why == null) return true;
        if (Ui.Confirm(why + "\n\n" + L.T("เปิดหน้าต่างใส่ SN?"), this))
            LicenseWindow.Open(false);
        return false;
    }

    // ---- right side -------------------------------------------------------

    void ShowMeeting(Meeting? m)
    {
        // Called with null to show the start page. The previous meeting's player is disposed and
        // its timer stopped first, so its audio and ticks do not carry over to the new page.
        player?.Dispose(); player = null;
        playTimer?.Stop();
        meeting = m;
        // Cleared because the rebuilt page starts with no edits of its own.
        dirty = false;
        if (m == null) { center.Child = StartPage(); return; }

        var root = new DockPanel();
        root.Children.Add(Header(m));
        if (PlayerBar(m) is { } play) root.Children.Add(play);
        tabs = new TabControl { Margin = new(12, 4, 12, 8), BorderThickness = new(0, 1, 0, 0) };
        // Tab headers carry counts; with no minutes yet the actions and requirements counts show
        // 0.
        tabs.Items.Add(new TabItem { Header = L.F("ข้อความถอดเสียง ({0})", m.Transcript.Count), Content = TranscriptView(m) });
        tabs.Items.Add(new TabItem { Header = L.T("สรุปการประชุม"), Content = MinutesView(m) });
        tabs.Items.Add(new TabItem { Header = L.F("งานที่ต้องทำ ({0})", m.Minutes?.Actions.Count ?? 0), Content = ActionsView(m) });
        tabs.Items.Add(new TabItem { Header = L.F("Requirements ({0})", m.Minutes?.Requirements.Count ?? 0), Content = RequirementsView(m) });
        AutomationProperties.SetAutomationId(tabs, "Tabs");
        root.Children.Add(tabs);
        center.Child = root;

        // Keeps the library list in step with the open meeting: only the row whose MeetingEntry id
        // matches is selected, and rows with any other Tag are deselected.
        foreach (ListBoxItem row in list.Items)
            row.IsSelected = row.Tag is MeetingEntry e && e.Id == m.Id;
    }

    /// <summary>Shown when no meeting is open.</summary>
    UIElement StartPage()
    {
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 560 };
        panel.Children.Add(new TextBlock { Text = L.T("บันทึกการประชุมอัตโนมัติ"), FontSize = 24, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center });
        panel.Children.Add(new TextBlock { Text = L.T("อัดเสียงประชุม (ไมค์ + เสียงจาก Teams/Zoom/Meet) → ถอดเสียงไทยและอังกฤษในเครื่อง → AI สรุปรายงาน มติ งานที่ต้องทำ และ requirement → ส่งเข้า Odoo ให้ลูกค้ารับรอง"),
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Foreground = Ui.Res("MutedBrush"), Margin = new(0, 10, 0, 18) });
        // The download offer appears only when the local engine is chosen and its models are not
        // ready. Dividing by 1e9 gives the size shown, so a Missing of 1,540,000,000 shows 1.5.
        if (!Models.Ready && Settings.Current.Engine == SpeechEngine.Local)
        {
            var get = new Button { Style = Ui.Style("PrimaryButton"), Content = L.F("ดาวน์โหลดโมเดลถอดเสียง ({0:0.0} GB)", Models.Missing / 1e9), HorizontalAlignment = HorizontalAlignment.Center };
            // After the settings dialog closes, the pane is rebuilt for the same meeting, or the
            // start page again when it is null, so the offer disappears once the models are in
            // place.
            get.Click += (_, _) => { SettingsDialog.Show(this); ShowMeeting(meeting); };
            panel.Children.Add(get);
            panel.Children.Add(new TextBlock { Text = L.T("ดาวน์โหลดครั้งเดียว แล้วถอดเสียงในเครื่องได้โดยไม่ต้องต่ออินเทอร์เน็ต"),
                Foreground = Ui.Res("MutedBrush"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 6, 0, 0) });
        }
        return panel;
    }

    UIElement Header(Meeting m)
    {
        var root = new StackPanel { Margin = new(16, 12, 16, 4) };

        var title = new TextBox { Text = m.Title, FontSize = 20, FontWeight = FontWeights.SemiBold,
            BorderThickness = new(0), Background = Brushes.Transparent };
        AutomationProperties.SetAutomationId(title, "Title");
        // The title is trimmed and stored on every keystroke, not when the box loses focus.
        title.TextChanged += (_, _) => { if (meeting != null) { meeting.Title = title.Text.Trim(); Changed(); } };
        root.Children.Add(title);

        var facts = new WrapPanel { Margin = new(0, 4, 0, 0) };
        facts.Children.Add(new TextBlock { Text = $"{m.Started:d MMM yyyy HH:mm} • {Meeting.Clock(m.Seconds)}", VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 16, 4) });
        // Changing the customer also sets the linked ProjectId to 0; with no m.Odoo record the
        // assignment is skipped.
        Fact(L.T("ลูกค้า"), m.Customer, v => { m.Customer = v; m.Odoo?.ProjectId = 0; }, 170);
        Fact(L.T("โปรเจกต์"), m.Project, v => m.Project = v, 170);
        var kind = Choices.Kinds(m.Kind); kind.Width = 150; kind.Margin = new(0, 0, 14, 4);
        kind.SelectionChanged += (_, _) => { if (meeting != null) { meeting.Kind = Choices.Value(kind, meeting.Kind); Changed(); } };
        facts.Children.Add(kind);
        root.Children.Add(facts);

        var tools = new WrapPanel { Margin = new(0, 6, 0, 0) };

        tools.Children.Add(Ui.Tool("\uE716", L.T("ผู้พูด/ผู้เข้าประชุม"),
            L.T("ใส่ชื่อผู้พูดที่โปรแกรมแยกได้ และรายชื่อผู้เข้าประชุม"), (_, _) => People(m), "People"));
        var transcribe = Ui.Tool("\uE8C1", m.Transcript.Count == 0 ? L.T("ถอดเสียง") : L.T("ถอดเสียงใหม่"),
            L.T("ถอดเสียงจากไฟล์ที่อัดไว้ (ข้อความที่แก้เองจะถูกแทนที่)"), (_, _) => TranscribeMeeting(m), "Transcribe");
        // Transcription needs at least one track with a file name; tracks whose audio was removed
        // have an empty File.
        transcribe.IsEnabled = m.Tracks.Any(t => t.File.Length > 0);
        tools.Children.Add(transcribe);
        tools.Children.Add(Ui.Tool("\uE70F", L.T("แก้คำที่ถอดผิดด้วย AI"),
            L.T("ให้ AI แก้ชื่อและศัพท์ Odoo ที่ถอดผิด (แสดงให้ตรวจก่อนใช้)"), (_, _) => CorrectMeeting(m), "Correct"));

        var ai = new Button { Style = Ui.Style("PrimaryButton"), Content = Ui.IconText("\uE8BD", m.Minutes == null ? L.T("สรุปด้วย AI") : L.T("สรุปใหม่"), Brushes.White),
            Margin = new(4, 0, 4, 0), Height = 30 };
        AutomationProperties.SetAutomationId(ai, "Summarize");
        ai.Click += (_, _) => SummarizeMeeting(m);
        // Summarising needs a transcript and sending needs minutes. These states are set when the
        // header is built, so they change only when ShowMeeting rebuilds it.
        ai.IsEnabled = m.Transcript.Count > 0;
        tools.Children.Add(ai);

        tools.Children.Add(Ui.VLine());
        // The export handler needs the button itself, which exists only after Ui.Tool returns, so
        // the real handler is added on the next line.
        var export = Ui.Tool("\uEDE1", L.T("ส่งออก"), L.T("Word, Excel, ข้อความ"), (_, _) => { }, "Export");
        export.Click += (_, _) => Export(m, export);
        tools.Children.Add(export);

        var send = new Button { Style = Ui.Style("BaseButton"),
            Background = Ui.Res("OdooSoftBrush"), BorderBrush = Ui.Res("OdooBrush"),
            Content = Ui.IconText("\uE898", m.Odoo == null ? L.T("ส่งเข้า Odoo") : L.T("ส่งเข้า Odoo อีกครั้ง"), Ui.Res("OdooBrush")),
            Height = 30, Margin = new(4, 0, 4, 0) };
        AutomationProperties.SetAutomationId(send, "SendOdoo");
        send.Click += (_, _) => SendMeeting(m);
        send.IsEnabled = m.Minutes != null;
        tools.Children.Add(send);

        tools.Children.Add(Ui.Tool("\uE74D", "", L.T("ลบการประชุมนี้ (ไฟล์เสียง ข้อความ และรายงาน)"),
            (_, _) => DeleteMeeting(m), "Delete", Ui.Res("DangerBrush")));
        root.Children.Add(tools);

        if (m.Odoo != null)
            root.Children.Add(new TextBlock { Text = L.F("ส่งเข้า Odoo แล้ว {0:d MMM HH:mm} — {1}", m.Odoo.Sent, m.Odoo.ProjectName), Foreground = Ui.Res("OdooBrush"), FontSize = 12, Margin = new(2, 4, 0, 0) });
        if (m.AudioDeleted != null)
            root.Children.Add(new TextBlock { Text = L.F("ลบไฟล์เสียงแล้วเมื่อ {0:d MMM yyyy} (ครบระยะเก็บ)", m.AudioDeleted), Foreground = Ui.Res("MutedBrush"), FontSize = 12, Margin = new(2, 4, 0, 0) });

        DockPanel.SetDock(root, Dock.Top);
        return root;

        // Adds a label and a box to `facts`. The handler checks the window's `meeting` but writes
        // through a setter bound to `m`, so edits raised after the page was replaced by none are
        // dropped.
        void Fact(string label, string value, Action<string> set, double width)
        {
            facts.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 6, 4) });
            var box = new TextBox { Text = value, Width = width, Margin = new(0, 0, 14, 4) };
            box.TextChanged += (_, _) => { if (meeting != null) { set(box.Text.Trim()); Changed(); } };
            facts.Children.Add(box);
        }
    }

    // ---- actions ----------------------------------------------------------

    void People(Meeting m)
    {
        // When the dialog returns false, nothing is marked changed or saved.
        if (!PeopleDialog.Show(m)) return;
        Changed();
        SaveMeeting();
        // Lines are refreshed so new speaker names show on rows that already exist.
        foreach (var l in lines) l.Refresh();
    }

    void DeleteMeeting(Meeting m)
    {
        if (!Ui.Confirm(L.F("ลบ \"{0}\"?\n\nไฟล์เสียง ข้อความถอดเสียง และรายงานในเครื่องนี้จะหายไปถาวร " +
            "(ที่ส่งเข้า Odoo แล้วยังอยู่ใน Odoo)", m.Title), this, MessageBoxImage.Warning)) return;
        // Playback stops before the library entry is deleted.
        player?.Dispose(); player = null;
        Library.Delete(m.Id);
        // The open meeting is cleared before the list refreshes, so the deleted meeting is no
        // longer the current one.
        meeting = null; dirty = false;
        RefreshList();
        ShowMeeting(null);
    }

    // ---- playback: listen while reviewing the transcript -------------------

    /// <summary>Play buttons and the click-to-seek slider; a muted line when there is no audio.</summary>
    UIElement PlayerBar(Meeting m)
    {
        // With no audio on any track, the line tells a meeting that never had a recording from one
        // whose files the retention cleanup has removed.
        if (!m.Tracks.Any(t => t.File.Length > 0))
        {
            // No tracks at all gets one message, while tracks whose files are gone get the other.
            var none = new TextBlock { Text = m.Tracks.Count == 0 ? L.T("ไม่มีไฟล์เสียง") : L.T("ไม่มีไฟล์เสียงของการประชุมนี้แล้ว"),
                Foreground = Ui.Res("MutedBrush"), Margin = new(16, 6, 16, 0) };
            DockPanel.SetDock(none, Dock.Top);
            return none;
        }

        var bar = new DockPanel { Margin = new(16, 6, 16, 0), Height = 34 };
        playButton = new Button { Style = Ui.Style("ToolButton"), Content = Ui.Glyph("\uE768", 16), ToolTip = L.T("เล่น/หยุด (Space)") };
        AutomationProperties.SetAutomationId(playButton, "Play");
        playButton.Click += (_, _) => TogglePlay();
        bar.Children.Add(playButton);

        clock = new TextBlock { Text = "00:00 / " + Meeting.Clock(m.Seconds), VerticalAlignment = VerticalAlignment.Center,
            Margin = new(8, 0, 10, 0), FontFamily = Ui.Mono };
        bar.Children.Add(clock);

        // The slider counts seconds; the maximum is at least 1, so a zero-length meeting still has
        // a usable range.
        seek = new() { Maximum = Math.Max(1, m.Seconds), VerticalAlignment = VerticalAlignment.Center, IsMoveToPointEnabled = true };
        // Releasing the mouse builds the player if needed and moves it to the slider's value in
        // seconds; it does not start playback.
        seek.PreviewMouseUp += (_, _) => { if (EnsurePlayer()) player!.Position = seek.Value; };
        bar.Children.Add(seek);

        // Ticks every 250 ms at Background priority; each new player bar replaces the timer that
        // ShowMeeting stopped.
        playTimer = new(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background, (_, _) => Tick(), Dispatcher);

        DockPanel.SetDock(bar, Dock.Top);
        return bar;
    }

    /// <summary>
    /// Builds the player on first use from the audio of each track in order, skipping tracks whose
    /// AudioBytes returns null. It returns false when no track has audio or loading throws; the
    /// exception is shown, so callers only need to return.
    /// </summary>
    bool EnsurePlayer()
    {
        if (player != null) return true;
        if (meeting == null) return false;
        try
        {
            var audio = Enumerable.Range(0, meeting.Tracks.Count)
                .Select(i => Library.AudioBytes(meeting, i)).OfType<byte[]>().ToList();
            if (audio.Count == 0) return false;
            player = new Player(audio);
            return true;
        }
        catch (Exception ex) { Ui.Warn(ex, this); return false; }
    }

    void TogglePlay()
    {
        if (!EnsurePlayer()) return;
        // The timer is started after both play and pause so Tick redraws the button; Tick then
        // stops it when playback is paused.
        if (player!.Playing) player.Pause(); else player.Play();
        playTimer?.Start();
        Tick();
    }

    void PlayAt(double seconds)
    {
        if (!EnsurePlayer()) return;
        // Starts from the given second even while already playing.
        player!.PlayFrom(seconds);
        playTimer?.Start();
        Tick();
    }

    /// <summary>Clock follows playback; the utterance being spoken is highlighted and kept in view.</summary>
    void Tick()
    {
        // Does nothing until a player and a meeting both exist, which covers ticks that arrive
        // after the page changed.
        if (player == null || meeting == null) return;
        double at = player.Position;
        if (clock != null) clock.Text = Meeting.Clock(at) + " / " + Meeting.Clock(meeting.Seconds);
        // The slider is left alone while the user holds it, so a drag is not overwritten by the
        // playing position.
        if (seek != null && !seek.IsMouseCaptureWithin) seek.Value = at;
        if (playButton != null) playButton.Content = Ui.Glyph(player.Playing ? "\uE769" : "\uE768", 16);

        // Stopping on pause leaves the current highlight where it is.
        if (!player.Playing) { playTimer?.Stop(); return; }

        // last utterance that started at or before the clock
        var current = lines.LastOrDefault(l => l.Utterance.Start <= at);
        if (!ReferenceEquals(current, highlighted))
        {
            highlighted?.SetPlaying(false);
            current?.SetPlaying(true);
            highlighted = current;
            // Scrolls only while the transcript tab is showing, so another tab's view is not
            // disturbed.
            if (current != null && transcriptList != null
                && tabs?.SelectedIndex == 0) transcriptList.ScrollIntoView(current);
        }
    }

    // ---- the tabs: transcript, minutes, actions, requirements ----------------

    /// <summary>
    /// One row per utterance. The time plays from that line, the speaker renames that voice
    /// everywhere, and an edited text is kept as edited.
    /// </summary>
    UIElement TranscriptView(Meeting m)
    {
        // The row list, highlight and list reference are reset because the view is rebuilt for
        // each meeting.
        lines.Clear();
        highlighted = null;
        transcriptList = null;
        if (m.Transcript.Count == 0) return Empty(L.T("ยังไม่ได้ถอดเสียง — กด \"ถอดเสียง\""));

        // One Line per utterance, in transcript order, which Tick's search relies on; the row
        // template is parsed from LineTemplate on every build.
        foreach (var u in m.Transcript) lines.Add(new Line(this, m, u));
        transcriptList = new ListBox
        {
            ItemsSource = lines, ItemTemplate = (DataTemplate)XamlReader.Parse(LineTemplate),
            BorderThickness = new(0), HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(transcriptList, ScrollBarVisibility.Disabled);
        AutomationProperties.SetAutomationId(transcriptList, "Transcript");
        // One handler serves the buttons of every row; the template tells them apart by Tag.
        transcriptList.AddHandler(Button.ClickEvent, new RoutedEventHandler((_, e) =>
        {
            // Clicks from anything other than a button bound to a Line are ignored; the Tag "play"
            // seeks and plays, and "who" renames.
            if (e.OriginalSource is not Button { DataContext: Line line } b) return;
            if ("play".Equals(b.Tag)) PlayAt(line.Utterance.Start);
            else if ("who".Equals(b.Tag)) Rename(m, line);
        }));
        return transcriptList;
    }

    /// <summary>The name is the speaker's, so it shows on every line that voice said.</summary>
    void Rename(Meeting m, Line line)
    {
        // Returns when no speaker has the line's speaker id; the name belongs to that speaker, so
        // all of its lines change.
        if (m.Speakers.FirstOrDefault(s => s.Id == line.Utterance.Speaker) is not { } speaker) return;
        var name = Ask.Text(L.T("ชื่อผู้พูด"), L.F("ชื่อของ \"{0}\" (ใช้กับทุกบรรทัดที่คนนี้พูด)", line.Who), speaker.Name);
        // A null answer means the prompt was cancelled; an empty string is still stored.
        if (name == null) return;
        speaker.Name = name.Trim();
        Changed();
        foreach (var l in lines) l.Refresh();
    }

    /// <summary>The minutes as plain boxes: lists one item per line, topics as "# topic" then "- point".</summary>
    UIElement MinutesView(Meeting m)
    {
        // Without minutes the tab shows a hint instead of editors.
        if (m.Minutes is not { } mn) return Empty(L.T("ยังไม่มีสรุป — กด \"สรุปด้วย AI\" (ใช้ Claude กับ API key ของคุณ)"));

        var panel = new StackPanel { Margin = new(4, 8, 12, 12) };
        panel.Children.Add(new TextBlock { Text = L.F("สรุปโดย {0} เมื่อ {1:d MMM yyyy HH:mm} — ตรวจทานก่อนส่งลูกค้าทุกครั้ง", mn.Model, mn.Written),
            Foreground = Ui.Res("MutedBrush"), FontSize = 12, TextWrapping = TextWrapping.Wrap });
        Box(L.T("สรุป"), mn.Summary, 120, v => mn.Summary = v.Trim());
        Box(L.T("วาระการประชุม (บรรทัดละข้อ)"), string.Join("\n", mn.Agenda), 90, v => mn.Agenda = ToLines(v));
        // Flattens topics back into editable text: a topic titled Scope with points a and b
        // becomes "# Scope", "- a" and "- b" on three lines.
        Box(L.T("เรื่องที่หารือ (# หัวข้อ แล้ว - ประเด็น)"),
            string.Join("\n", mn.Topics.SelectMany(t => t.Points.Select(p => "- " + p).Prepend("# " + t.Title))), 200,
            v => mn.Topics = Topics(v, mn.Topics));
        // A decision keeps the times of the decision that stood on its line before the edit.
        Box(L.T("มติที่ประชุม"), string.Join("\n", mn.Decisions.Select(d => d.Text)), 110,
            v => mn.Decisions = [.. ToLines(v).Select((t, i) => new Decision { Text = t, Refs = i < mn.Decisions.Count ? mn.Decisions[i].Refs : [] })]);
        Box(L.T("ความเสี่ยงและข้อควรระวัง (บรรทัดละข้อ)"), string.Join("\n", mn.Risks), 80, v => mn.Risks = ToLines(v));
        // A height of 0 gives a single-line box.
        Box(L.T("การประชุมครั้งต่อไป"), mn.NextMeeting, 0, v => mn.NextMeeting = v.Trim());
        return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        void Box(string label, string text, double height, Action<string> set)
        {
            panel.Children.Add(Ui.Label(label));
            panel.Children.Add(Edit(text, set, height));
        }
    }

    /// <summary>
    /// "# " lines start a topic and the lines under them are its points. A topic keeps the times
    /// of the topic that stood in its place before the edit.
    /// </summary>
    static List<Topic> Topics(string text, List<Topic> old)
    {
        // Blank lines are dropped and the rest trimmed. A line starting with '#', or the first
        // line when no topic exists yet, starts a topic; the others become points of the last
        // topic, with leading bullets, dashes and spaces removed. For "intro", "# Scope", "- a",
        // "", "- b" the result is topic "intro" with no points and topic "Scope" with points a and
        // b. Refs again go by position in the old list.
        var topics = new List<Topic>();
        foreach (var line in text.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0))
            if (line.StartsWith('#') || topics.Count == 0)
                topics.Add(new Topic { Title = line.TrimStart('#', ' '), Refs = topics.Count < old.Count ? old[topics.Count].Refs : [] });
            else
                topics[^1].Points.Add(line.TrimStart('•', '-', ' '));
        return topics;
    }

    UIElement ActionsView(Meeting m)
    {
        if (m.Minutes is not { } mn) return Empty(L.T("ยังไม่มีสรุป — กด \"สรุปด้วย AI\" (ใช้ Claude กับ API key ของคุณ)"));

        // A width of 0 is a star column, so the task column takes the space the fixed columns
        // leave.
        double[] widths = [0, 160, 130, 150, 100];
        var panel = new StackPanel { Margin = new(4, 8, 12, 12) };
        panel.Children.Add(Row(widths, Ui.Label(L.T("งาน")), Ui.Label(L.T("ผู้รับผิดชอบ")), Ui.Label(L.T("ฝ่าย")),
            Ui.Label(L.T("กำหนดเสร็จ (ปี-เดือน-วัน)")), Ui.Label(L.T("ความสำคัญ"))));
        foreach (var a in mn.Actions)
        {
            var due = new TextBox { Style = Ui.Style("Field"), Text = a.Due };
            // Only a year-month-day date or nothing is kept, since Odoo takes the due date as it
            // is; anything else goes back to the last date kept.
            due.LostFocus += (_, _) =>
            {
                // An unchanged or invalid entry is not stored, and the box is reset to the stored
                // value in every case. A date without leading zeros fails the exact pattern and
                // reverts.
                var v = due.Text.Trim();
                if (v != a.Due && (v.Length == 0 || DateOnly.TryParseExact(v, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out _)))
                { a.Due = v; Changed(); }
                due.Text = a.Due;
            };
            // Side.Unknown gets its own wording; every other side and priority is worded by
            // Words.Of.
            panel.Children.Add(Row(widths, Edit(a.Task, v => a.Task = v.Trim(), 0, true), Edit(a.Owner, v => a.Owner = v.Trim()),
                Choose(a.Side, s => s == Side.Unknown ? L.T("ไม่ระบุฝ่าย") : Words.Of(s), v => a.Side = v), due, Choose(a.Priority, Words.Of, v => a.Priority = v)));
        }
        return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    UIElement RequirementsView(Meeting m)
    {
        if (m.Minutes is not { } mn) return Empty(L.T("ยังไม่มีสรุป — กด \"สรุปด้วย AI\" (ใช้ Claude กับ API key ของคุณ)"));

        // The two zero widths make the need and to-be columns split the leftover space evenly.
        double[] widths = [80, 100, 150, 0, 0, 130, 90, 70];
        var panel = new StackPanel { Margin = new(4, 8, 12, 12) };
        panel.Children.Add(Row(widths, Ui.Label(L.T("รหัส")), Ui.Label(L.T("สถานะ")), Ui.Label(L.T("ด้าน / แอป Odoo")),
            Ui.Label(L.T("ความต้องการ")), Ui.Label(L.T("ที่ต้องการ (To-Be)")), Ui.Label(L.T("ประเภท")), Ui.Label(L.T("ความสำคัญ")),
            Ui.Label(L.T("ฟอร์ม/รายงาน"))));
        foreach (var r in mn.Requirements)
        {
            // Area and app share one cell, stacked, so the row keeps eight columns.
            var where = new StackPanel();
            where.Children.Add(Edit(r.Area, v => r.Area = v.Trim()));
            where.Children.Add(Edit(r.OdooApp, v => r.OdooApp = v.Trim()));
            var report = new CheckBox { IsChecked = r.IsReport, Margin = new(0, 8, 0, 0) };
            // Click fires only on user toggles, so building the row never writes back. This
            // handler has no meeting check.
            report.Click += (_, _) => { r.IsReport = report.IsChecked == true; Changed(); };
            panel.Children.Add(Row(widths, Edit(r.Code, v => r.Code = v.Trim()), Choose(r.Status, Words.Of, v => r.Status = v), where,
                Edit(r.Title, v => r.Title = v.Trim(), 0, true), Edit(r.ToBe, v => r.ToBe = v.Trim(), 60),
                Choose(r.Fit, Words.Of, v => r.Fit = v), Choose(r.Priority, Words.Of, v => r.Priority = v), report));
        }
        return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>The muted line a tab shows while it has nothing yet.</summary>
    UIElement Empty(string text) =>
        new TextBlock { Text = text, Foreground = Ui.Res("MutedBrush"), TextWrapping = TextWrapping.Wrap, Margin = new(8, 16, 8, 0) };

    /// <summary>
    /// A box whose every edit is written through <paramref name="set"/> and saved. A height above
    /// 0 takes several lines; wrap alone wraps one long line.
    /// </summary>
    TextBox Edit(string text, Action<string> set, double height = 0, bool wrap = false)
    {
        // The setter receives the untrimmed text; the callers trim it themselves.
        var box = new TextBox { Style = Ui.Style("Field"), Text = text, Margin = new(0, 0, 0, 4) };
        // A positive height makes a multi-line box that accepts Return and scrolls inside itself.
        if (height > 0)
        {
            box.AcceptsReturn = true; box.Height = height;
            box.VerticalContentAlignment = VerticalAlignment.Top; box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        if (height > 0 || wrap) box.TextWrapping = TextWrapping.Wrap;
        // As in the header, the null check skips the TextChanged raised while the page is torn down.
        box.TextChanged += (_, _) => { if (meeting != null) { set(box.Text); Changed(); } };
        return box;
    }

    /// <summary>Every value of an enum, in words; the choice is written through <paramref name="set"/> and saved.</summary>
    ComboBox Choose<T>(T selected, Func<T, string> words, Action<T> set) where T : struct, Enum
    {
        var combo = new ComboBox { Height = 30, VerticalContentAlignment = VerticalAlignment.Center };
        // Items follow Enum.GetValues order, each tagged with its value. `selected` stays the
        // value passed in, not the latest choice.
        foreach (var v in Enum.GetValues<T>())
            combo.Items.Add(new ComboBoxItem { Content = words(v), Tag = v, IsSelected = v.Equals(selected) });
        combo.SelectionChanged += (_, _) => { if (meeting != null) { set(Choices.Value(combo, selected)); Changed(); } };
        return combo;
    }

    /// <summary>One row of an edit table; a width of 0 shares what is left of the line.</summary>
    static Grid Row(double[] widths, params FrameworkElement[] cells)
    {
        // The widths array sets the column count, and cell i goes to column i. WPF places an index
        // past the last column in the last column.
        var row = new Grid { Margin = new(0, 0, 0, 6) };
        foreach (var w in widths)
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = w > 0 ? new GridLength(w) : new GridLength(1, GridUnitType.Star) });
        for (var i = 0; i < cells.Length; i++)
        {
            // Keeps each cell's top and bottom margins but sets left to 0 and right to 6, which
            // spaces the columns.
            cells[i].Margin = new(0, cells[i].Margin.Top, 6, cells[i].Margin.Bottom);
            cells[i].VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(cells[i], i);
            row.Children.Add(cells[i]);
        }
        return row;
    }
}
