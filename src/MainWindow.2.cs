/*
 * Takes a meeting's audio from live capture, a crash leftover or imported media, saves it,
 * transcribes it and can then summarize it with AI. StartRecordingAsync builds the Recorder and
 * optional LiveCaptions and shows a bar whose timer polls the recorder. StopRecordingAsync tears
 * these down and passes the returned tracks to KeepRecordingAsync and then TranscribeAsync.
 * RecoverAsync and ImportAsync feed the same keep-then-transcribe path. The fields recorder,
 * recording and live are set together once a recording starts, and StopRecordingAsync clears all
 * three; AddMark and the timer read them in between. SummarizeAsync first gets a key through
 * AiKey, then stores the minutes and offers speaker-name guesses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using IxveLix.Ai;
using IxveLix.Export;
using IxveLix.Meetings;
using IxveLix.Recording;
using IxveLix.Speech;
using IxveLix.Views;

namespace IxveLix;

public partial class MainWindow : Window
{
    async Task StartRecordingAsync()
    {
        // SpeechReady returns true on every path, so a missing local model only prompts the user
        // and never blocks recording.
        if (Busy || !Allowed() || !SpeechReady()) return;
        var choice = StartDialog.Show(import: false, template: meeting);
        if (choice is null) return;
        SaveMeeting();
        var m = choice.Meeting;
        // The meeting is saved before the recorder exists, so a failed start must delete it again
        // by id.
        Library.Save(m);
        // The microphone is always track 0 and computer audio, when chosen, is track 1; caption
        // icons, KeepRecordingAsync and RecoverAsync labels all rely on this order.
        List<ISoundSource> sources = [WasapiSource.Microphone(choice.Mic)];
        if (choice.System) sources.Add(WasapiSource.Computer());
        // Live captions load their model off the UI thread, before the devices open, so the
        // recorder can feed them from its first chunk.
        var s = Settings.Current;
        // Captions are built only when the user asked for them and the models are ready; the
        // source count tells them how many tracks to expect.
        var captions = choice.Live && Models.Ready
            ? await Task.Run(() => new LiveCaptions(sources.Count, m.Languages, Glossary.Prompt(s.Glossary), s.UseGpu))
            : null;
        // With no captions, the recorder gets a null callback instead of Feed.
        try { recorder = new Recorder(m.Id, sources, captions == null ? null : captions.Feed); }
        catch (Exception ex)
        {
            // The recorder has closed its devices and removed its files; the captions and the
            // meeting, which has no audio, go too.
            Log.Error("start recording", ex);
            if (captions != null) await captions.DisposeAsync();
            Library.Delete(m.Id);
            var error = new UserException(L.T("เริ่มอัดเสียงไม่ได้ — ตรวจว่าเสียบไมโครโฟนและอนุญาตให้แอปใช้ไมโครโฟนใน Windows แล้ว"));
            status.Text = error.Message;
            Ui.Warn(error, this);
            return;
        }
        // These fields are set only after the recorder is built, so a failed start leaves them
        // untouched.
        recording = m;
        live = captions;
        ShowRecordBar(m);
        status.Text = L.T("กำลังอัด — Ctrl+M มาร์กจุดสำคัญ");
    }

    void ShowRecordBar(Meeting m)
    {
        // 56 fits the control row alone; 150 leaves room below it for the captions list.
        var dock = new DockPanel { Background = Ui.Res("DangerSoftBrush"), Height = live == null ? 56 : 150 };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Height = 56, Margin = new Thickness(14, 0, 14, 0) };
        var dot = new TextBlock { Text = "●", Foreground = Ui.Res("DangerBrush"), FontSize = 20, VerticalAlignment = VerticalAlignment.Center };
        var time = new TextBlock { Text = "00:00", FontSize = 20, FontFamily = Ui.Mono, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 16, 0) };
        AutomationProperties.SetAutomationId(time, "RecordTime");
        row.Children.Add(dot);
        row.Children.Add(time);
        row.Children.Add(new TextBlock { Text = m.Title, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0), MaxWidth = 320, TextTrimming = TextTrimming.CharacterEllipsis });
        var meters = new List<ProgressBar>();
        // Take trims the labels to the number of level readings, so one reading shows only the
        // microphone meter.
        foreach (var label in new[] { L.T("ไมค์"), L.T("คอมพิวเตอร์") }.Take(recorder!.Levels().Length))
        {
            row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Foreground = Ui.Res("MutedBrush"), Margin = new Thickness(0, 0, 4, 0) });
            var pb = new ProgressBar { Width = 90, Height = 8, Maximum = 1, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0), Foreground = Ui.Res("OkBrush") };
            meters.Add(pb);
            row.Children.Add(pb);
        }
        var pause = new Button { Style = Ui.Style("BaseButton"), Content = L.T("พัก"), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        // The label is read back from recorder.Paused after toggling, so it always matches the
        // recorder's actual state.
        pause.Click += (_, _) => { recorder!.Pause(!recorder.Paused); pause.Content = recorder.Paused ? L.T("อัดต่อ") : L.T("พัก"); };
        var mark = new Button { Style = Ui.Style("BaseButton"), Content = L.T("มาร์กจุดสำคัญ (Ctrl+M)"), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        mark.Click += (_, _) => AddMark();
        var stop = new Button { Style = Ui.Style("PrimaryButton"), Background = Ui.Res("DangerBrush"), BorderBrush = Ui.Res("DangerBrush"), Content = L.T("หยุดและถอดเสียง"), VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(stop, "StopRecording");
        stop.Click += async (_, _) => await StopRecordingAsync();
        row.Children.Add(pause);
        row.Children.Add(mark);
        row.Children.Add(stop);
        DockPanel.SetDock(row, Dock.Top);
        dock.Children.Add(row);
        if (live != null)
        {
            var captions = new ListBox
            {
                BorderThickness = new Thickness(0),
                Background = Brushes.White,
                Margin = new Thickness(14, 0, 14, 8),
                FontSize = 13
            };
            AutomationProperties.SetAutomationId(captions, "Captions");
            // InvokeAsync queues the update on this window's dispatcher, so the ListBox is only
            // touched on its own thread whatever thread raises Captioned.
            live.Captioned += c => Dispatcher.InvokeAsync(() =>
            {
                // Track 1 is computer audio and gets a speaker icon; microphone lines have none.
                captions.Items.Add(new TextBlock { Text = $"[{Meeting.Clock(c.At)}] {(c.Track == 1 ? "🔊 " : "")}{c.Text}", TextWrapping = TextWrapping.Wrap });
                while (captions.Items.Count > 200) captions.Items.RemoveAt(0);
                captions.ScrollIntoView(captions.Items[^1]);
            });
            dock.Children.Add(captions);
        }

        recordBar.Child = dock;
        recordBar.Visibility = Visibility.Visible;
        bool blink = false;
        // Every 250 ms the tick refreshes the clock and meters and flips the dot, so it blinks
        // between 1.0 and 0.5 once every 500 ms, or stays at 0.3 while paused.
        recordTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Normal, (_, _) =>
        {
            // The recorder is null after stopping, so a tick that is already queued does nothing.
            if (recorder == null) return;
            time.Text = Meeting.Clock(recorder.Elapsed.TotalSeconds);
            var lv = recorder.Levels();
            // Both counts bound the loop in case the number of level readings differs from the
            // number of meters.
            for (var i = 0; i < meters.Count && i < lv.Length; i++) meters[i].Value = lv[i];
            blink = !blink;
            dot.Opacity = recorder.Paused ? 0.3 : (blink ? 1.0 : 0.5);
        }, Dispatcher);
        recordTimer.Start();
    }

    void AddMark()
    {
        if (recorder is null || recording is null) return;
        // The time is taken before the note dialog, so the mark points to the click, not to when
        // the note was confirmed.
        var at = recorder.Elapsed.TotalSeconds;
        // Cancelling the dialog gives null, which becomes an empty note.
        var note = Ask.Text(L.T("มาร์กจุดสำคัญ"), L.F("ที่ {0} — หมายเหตุ (เว้นว่างได้)", Meeting.Clock(at)), "") ?? "";
        recording.Marks.Add(new Mark { At = at, Note = note.Trim() });
        // The meeting is saved on every mark, so marks are not held only in memory while recording
        // continues.
        Library.Save(recording);
        status.Text = L.F("มาร์กที่ {0} แล้ว", Meeting.Clock(at));
    }

    async Task StopRecordingAsync()
    {
        if (recorder is null || recording is null) return;
        var m = recording;
        // The timer stops and the bar hides first, so no tick runs against a recorder being
        // stopped.
        recordTimer?.Stop();
        recordBar.Visibility = Visibility.Collapsed;
        List<AudioTrack> tracks;
        // Stop runs on the thread pool; the finally block disposes and clears the fields even if
        // Stop throws, and the exception then propagates.
        try { tracks = await Task.Run(recorder.Stop); }
        finally
        {
            recorder.Dispose();
            recorder = null;
            recording = null;
            if (live != null) await live.DisposeAsync();
            live = null;
        }
        // If keeping the audio fails or is cancelled, the meeting is neither refreshed nor
        // transcribed.
        if (!await KeepRecordingAsync(m, tracks)) return;
        SaveMeeting();
        RefreshList();
        ShowMeeting(m);
        await TranscribeAsync(m, tracks);
    }

    private async Task<bool> KeepRecordingAsync(Meeting m, List<AudioTrack> tracks)
    {
        return await RunAsync(L.T("กำลังเก็บไฟล์เสียง…"), async (ct, p) =>
        {
            // Track 0 is always kept; any other track with RMS of 0.0005 or less counts as silent
            // and is dropped, such as computer audio with nothing playing.
            var keep = tracks.Where((t, b) => b == 0 || Audio.Rms(t.Samples) > 0.0005f).ToList();
            m.Tracks.Clear();
            // Audio files are numbered by position in keep, so a dropped track leaves no gap.
            for (var i = 0; i < keep.Count; i++)
            {
                var file = await Task.Run(() => Library.SaveAudio(m, i, keep[i].Samples), ct);
                // Samples are at 16 kHz, so 480000 samples give 30 seconds.
                m.Tracks.Add(new Track { Label = keep[i].Label, File = file, Seconds = keep[i].Samples.Length / 16000.0 });
            }

            // The meeting length is that of its longest kept track.
            m.Seconds = keep.Max(t => t.Samples.Length) / 16000.0;
            Library.Save(m);
            // The .rec files are deleted only after the audio and the meeting are saved, so an
            // earlier failure leaves them for RecoverAsync.
            Recorder.DeleteRec(m.Id);
            // The caller's list is rewritten in place so that it now holds only the kept tracks
            // for transcription.
            tracks.Clear();
            tracks.AddRange(keep);
        });
    }

    /// <summary>
    /// On exit the recorder is stopped synchronously and any error is logged, so closing continues;
    /// nothing is saved here.
    /// </summary>
    private void StopRecordingForExit()
    {
        if (recorder is null) return;
        try { recorder.Stop(); } catch (Exception e) { Log.Error("stop on exit", e); }
        recorder.Dispose();
        recorder = null;
    }

    async Task RecoverAsync()
    {
        foreach (var id in Recorder.Unfinished())
        {
            // Leftover recordings whose meeting no longer exists are skipped.
            if (!Library.Exists(id)) continue;
            var m = Library.Load(id);
            // The ordinal sort puts track 0 first, matching the microphone-first order used when
            // recording.
            var files = Directory.GetFiles(Library.RecordingFolder(id), "track*.rec").OrderBy(p => p, StringComparer.Ordinal).ToList();
            var tracks = files.Select((p, i) => new AudioTrack(i == 0 ? L.T("ไมโครโฟน") : L.T("เสียงจากคอมพิวเตอร์"), Recorder.ReadRec(p))).ToList();
            // The longest track's length, at 16000 samples per second, is shown in the prompt.
            var max = tracks.Max(t => t.Samples.Length) / 16000.0;
            if (Ui.Confirm(L.F("พบการอัดที่ไม่ได้หยุดตามปกติ: \"{0}\" ({1})\n\nเก็บไฟล์เสียงนี้และถอดเสียงตอนนี้?", m.Title, Meeting.Clock(max)), this, MessageBoxImage.Question))
            {
                // A failed or cancelled keep moves on to the next leftover recording.
                if (!await KeepRecordingAsync(m, tracks)) continue;
                RefreshList();
                ShowMeeting(m);
                await TranscribeAsync(m, tracks);
            }
        }
    }

    private async Task ImportAsync()
    {
        if (Busy || !Allowed()) return;
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = L.T("ไฟล์เสียงและวิดีโอ") + "|*.mp3;*.m4a;*.wav;*.wma;*.aac;*.mp4;*.m4v;*.mov;*.wmv;*.flac;*.ogg|" + L.T("ทุกไฟล์") + "|*.*",
            Multiselect = true
        };
        if (dlg.ShowDialog(this) != true) return;
        if (!SpeechReady()) return;
        // The title defaults to the first file's name; the dialog can change it and everything
        // else.
        var m = new Meeting { Title = Path.GetFileNameWithoutExtension(dlg.FileNames[0]), Languages = "auto", Kind = MeetingKind.Requirements };
        var past = StartDialog.Show(import: true, template: m);
        if (past is null) return;
        SaveMeeting();
        m = past.Meeting;
        // The first file's write time serves as the start time; if it can't be read, the default
        // stays.
        try { m.Started = File.GetLastWriteTime(dlg.FileNames[0]); } catch { /* file vanished */ }
        var tracks = new List<AudioTrack>();
        if (!await RunAsync(L.T("กำลังอ่านไฟล์เสียง…"), async (ct, p) =>
        {
            var all = new List<float>();
            // Several files are sorted by name, ignoring case, and joined into one track.
            foreach (var f in dlg.FileNames.OrderBy(k => k, StringComparer.CurrentCultureIgnoreCase))
            {
                ct.ThrowIfCancellationRequested();
                all.AddRange(await Task.Run(() => Audio.Load(f), ct));
            }

            // Fewer than 16000 samples means under one second of audio at 16 kHz, which is
            // rejected.
            if (all.Count < 16000) throw new UserException(L.T("ไฟล์นี้ไม่มีเสียง หรือ Windows เปิดไฟล์ชนิดนี้ไม่ได้"));
            tracks.Add(new AudioTrack(L.T("ไฟล์เสียง"), all.ToArray()));
        }))
            return;
        // The meeting is saved only after the audio has been read successfully.
        Library.Save(m);
        if (!await KeepRecordingAsync(m, tracks)) return;
        RefreshList();
        ShowMeeting(m);
        await TranscribeAsync(m, tracks);
    }

    bool SpeechReady()
    {
        // Cloud engines need no local model.
        if (Settings.Current.Engine != SpeechEngine.Local || Models.Ready) return true;
        if (Ui.Confirm(L.F("ยังไม่มีโมเดลถอดเสียงในเครื่อง ({0:0.0} GB) — เปิดหน้าตั้งค่าเพื่อดาวน์โหลด?\n\nอัดเสียงไว้ก่อนได้ แล้วถอดเสียงทีหลัง", Models.Missing / 1e9), this, MessageBoxImage.Question))
            SettingsDialog.Show(this);
        return true;  // record anyway; transcribe later
    }

    /// <summary>
    /// async void lets event-style callers start transcription without awaiting it.
    /// </summary>
    async void TranscribeMeeting(Meeting m) => await TranscribeAsync(m);

    private async Task TranscribeAsync(Meeting m, List<AudioTrack>? tracks = null)
    {
        if (!Allowed()) return;
        var s = Settings.Current;
        if (s.Engine == SpeechEngine.Local && !Models.Ready)
        {
            // The audio is already saved, so the user only has to fetch the model and transcribe
            // again.
            status.Text = L.T("เก็บไฟล์เสียงแล้ว — ดาวน์โหลดโมเดลในหน้าตั้งค่า แล้วกด \"ถอดเสียง\"");
            return;
        }

        // Cloud transcription asks for attendee consent on every run; nothing is stored.
        if (s.Engine != SpeechEngine.Local
            && !Ui.Confirm(L.F("ไฟล์เสียงของการประชุมนี้จะถูกส่งไปถอดที่ {0} (ใช้ API key ของคุณ)\n\nผู้เข้าประชุมรับทราบแล้วว่าเสียงจะถูกส่งไปประมวลผลภายนอก?", Cloud.Name(s.Engine)), this, MessageBoxImage.Question))
            return;
        // Re-transcribing replaces the whole transcript, including lines the user edited.
        if (m.Transcript.Any(u => u.Edited) && !Ui.Confirm(L.T("มีข้อความที่แก้เองอยู่ — ถอดเสียงใหม่จะแทนที่ทั้งหมด ทำต่อ?"), this, MessageBoxImage.Question))
            return;
        var sw = Stopwatch.StartNew();
        if (!await RunAsync(L.T("กำลังเตรียมถอดเสียง…"), async (ct, p) =>
            {
                // Tracks handed over from recording or import are used directly; otherwise they
                // are loaded from the meeting's saved files.
                if (tracks is null || tracks.Count == 0)
                {
                    p.Report((L.T("กำลังอ่านไฟล์เสียง…"), 0));
                    tracks = await Task.Run(() => m.Tracks.Select(t => new AudioTrack(t.Label, Library.LoadAudio(m, t.File))).ToList(), ct);
                }

                var options = new TranscribeOptions(m.Languages, m.Attendees.Count, Glossary.Prompt(s.Glossary), s.UseGpu, s.Engine);
                (m.Transcript, m.Speakers) = await Transcriber.RunAsync(tracks, options, new Progress<Stage>(x => p.Report((x.Name, x.Done))), ct);
                // The engine name is recorded so the meeting shows which engine produced its
                // transcript.
                m.Engine = Cloud.Name(s.Engine);
                Library.Save(m);
            }))
            return;
        status.Text = L.F("ถอดเสียงเสร็จ: {0} บรรทัด, {1} ผู้พูด, ใช้เวลา {2}", m.Transcript.Count, m.Speakers.Count, Meeting.Clock(sw.Elapsed.TotalSeconds));
        RefreshList();
        ShowMeeting(m);
        // If every speaker is still unnamed, the naming dialog opens straight away.
        if (m.Speakers.Count > 0 && m.Speakers.All(x => x.Name.Length == 0)) People(m);
    }

    private string? AiKey()
    {
        var s = Settings.Current;
        var key = Secret.Open(s.AiKey);  // เปิดไม่ได้ = คีย์เสียหาย → ถาม API key ใหม่ (ไม่ส่งคำสั่งด้วย API key ว่าง)
        // A null or empty key counts as missing.
        if (key is not { Length: > 0 })
        {
            if (Ui.Confirm(L.T("ใส่ Anthropic API key ของคุณในหน้าตั้งค่าก่อน (สมัครที่ console.anthropic.com)\n\nเปิดหน้าตั้งค่า?"), this, MessageBoxImage.Question))
                SettingsDialog.Show(this);
            return null;
        }

        // Consent is asked once and saved in settings; later calls skip the prompt.
        if (!s.AiConsent)
        {
            if (!Ui.Confirm(L.T("AI จะได้รับข้อความถอดเสียงของการประชุม (ไม่ส่งไฟล์เสียง) ผ่าน API key ของคุณที่ Anthropic\n\nตกลงให้ส่งข้อความการประชุมเมื่อกดใช้ AI?"), this, MessageBoxImage.Question))
                return null;
            s.AiConsent = true;
            Settings.Save();
        }
        return key;
    }

    async void SummarizeMeeting(Meeting m) => await SummarizeAsync(m);

    private async Task SummarizeAsync(Meeting m)
    {
        // With no transcript there is nothing to summarize.
        if (m.Transcript.Count == 0 || !Allowed()) return;
        var key = AiKey();
        if (key == null) return;
        if (m.Minutes != null && !Ui.Confirm(L.T("สรุปใหม่จะแทนที่สรุป งาน และ requirement ที่แก้ไว้ ทำต่อ?"), this, MessageBoxImage.Question))
            return;
        SaveMeeting();
        var s = Settings.Current;
        var guesses = new List<SpeakerGuess>();
        if (!await RunAsync(L.T("AI กำลังสรุปการประชุม…"), async (ct, p) =>
        {
            var known = await KnownRequirementsAsync(m, ct);
            var writer = new Writer(key, s.AiModel);
            var prog = new Progress<int>(n => p.Report((L.F("AI กำลังเขียนสรุป… {0:N0} ตัวอักษร", n), 0)));
            var (minutes, names) = await writer.MinutesAsync(m, known, L.English ? "en" : "th", prog, ct);
            minutes.Model = s.AiModel;
            m.Minutes = minutes;
            guesses = names;
            Library.Save(m);
        })) return;
        // Guesses are offered only for speakers whose name is empty; a guess naming an unknown
        // speaker gives null there and is dropped.
        var toConfirm = guesses.Where(g => m.Speakers.FirstOrDefault(x => x.Id == g.Speaker)?.Name?.Length == 0).ToList();
        if (toConfirm.Count > 0 && Ui.Confirm(L.T("AI เดาชื่อผู้พูดจากบทสนทนา:") + "\n\n" + string.Join("\n", toConfirm.Select(g => $"{L.F("ผู้พูด {0}", g.Speaker + 1)} → {g.Name} ({Words.Of(g.Side)})")) + "\n\n" + L.T("ใช้ชื่อเหล่านี้?"), this, MessageBoxImage.Question))
        {
            foreach (var g in toConfirm)
            {
                // First cannot fail here because the filter above already found this speaker.
                var sp = m.Speakers.First(x => x.Id == g.Speaker);
                sp.Name = g.Name;
                // An Unknown side from the AI keeps the speaker's current side.
                if (g.Side != Side.Unknown) sp.Side = g.Side;
            }

            Library.Save(m);
        }

        status.Text = L.F("สรุปเสร็จ: มติ {0}, งาน {1}, requirement {2} — ตรวจทานก่อนส่งลูกค้า", m.Minutes!.Decisions.Count, m.Minutes.Actions.Count, m.Minutes.Requirements.Count);
        RefreshList();
        ShowMeeting(m);
        // The second tab is selected so the new minutes are shown.
        if (tabs != null) tabs.SelectedIndex = 1;
    }
}
