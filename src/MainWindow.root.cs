/*
 * Builds the main meeting window entirely in code: a header with record, import, ask, project,
 * settings and "more" actions, a recording bar, a footer with status text, progress, cancel,
 * license and update buttons, and a body split between a searchable meeting list and a detail
 * area. When the window loads it shows the license state, fills the list, shows an empty detail
 * view, awaits recovery, expires old audio and then awaits the license background check. Choosing
 * a list item saves pending edits before opening the other meeting. Edits in transcript rows set
 * the dirty flag and restart a two-second timer that saves the open meeting. While `work` or
 * `recorder` is set, the window counts as busy and will not switch meetings.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Automation;
using Button = System.Windows.Controls.Button;
using IxveLix.Licensing;
using IxveLix.Meetings;
using IxveLix.Recording;
using WinClip = System.Windows.Clipboard;
using System.Windows.Media.Imaging;
using IxveLix.Speech;
using MessageBox = System.Windows.MessageBox;
using License = IxveLix.Licensing.License;

namespace IxveLix;

/// <summary>รายการการประชุม (นาที)</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilt from scratch by RefreshList; each real row is a ListBoxItem whose Tag holds its
    /// MeetingEntry, which the selection handler reads back.
    /// </summary>
    private readonly ListBox list;
    private readonly TextBox search;
    private readonly Border center;
    private readonly Border recordBar;
    private readonly TextBlock status;
    private readonly ProgressBar progress;
    /// <summary>
    /// Starts collapsed; clicking it cancels the token source held in `work`, if any.
    /// </summary>
    private readonly Button cancel;
    private readonly Button licenseButton;
    private readonly Button updateButton;

    private Meeting? meeting;                  //  การประชุมที่เปิดอยู่
    private CancellationTokenSource? work;     //  งานที่ทำนาน (ถอดเสียง/สรุป)
    private bool updating;                     //  กำลังวาดหน้าจอ อย่าบันทึกทับ
    /// <summary>
    /// Set by Changed and cleared only by a successful SaveMeeting; while it stays true,
    /// OpenMeeting refuses to replace the open meeting.
    /// </summary>
    private bool dirty;
    /// <summary>
    /// Created lazily on the first edit and then reused for every later edit.
    /// </summary>
    private DispatcherTimer? saveTimer;

    public MainWindow(string[] args)
    {
        // These controls are created before Layout runs because Layout docks these same instances
        // and wires their events.
        list = new ListBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch };
        search = new TextBox { Height = 30, VerticalContentAlignment = System.Windows.VerticalAlignment.Center, Padding = new Thickness(6, 0, 6, 0) };
        center = new Border();
        recordBar = new Border { Visibility = Visibility.Collapsed };
        status = new TextBlock { VerticalAlignment = System.Windows.VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        progress = new ProgressBar { Width = 180, Height = 6, Margin = new Thickness(10, 0, 6, 0), Visibility = Visibility.Collapsed, Maximum = 1 };
        cancel = new Button { Style = Ui.Style("ToolButton"), Visibility = Visibility.Collapsed };
        licenseButton = new Button { Style = Ui.Style("ToolButton"), Margin = new Thickness(4, 0, 0, 0) };
        updateButton = new Button { Style = Ui.Style("ToolButton"), Margin = new Thickness(4, 0, 6, 0) };

        Title = "GarnoTra Meeting Assistant";
        // Window size is capped at 1400×900 and kept 40 px inside the work area, e.g. a 1366 px
        // wide work area gives a width of 1326.
        Width = Math.Min(1400, SystemParameters.WorkArea.Width - 40);
        Height = Math.Min(900, SystemParameters.WorkArea.Height - 40);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = (System.Windows.Media.FontFamily)App.Current.Resources["UiFont"];
        Background = System.Windows.Media.Brushes.White;
        // If the icon resource cannot be loaded, the error is swallowed and the window opens
        // without an icon.
        try { Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/IxveLix.ico")); }
        catch { }
        UseLayoutRounding = true;
        Content = Layout();
        PreviewKeyDown += OnKeys;
        Closing += OnClosing;
        // The handler goes through the dispatcher, so ShowLicense runs on the UI thread whichever
        // thread raises Changed.
        License.Changed += () => Dispatcher.InvokeAsync(ShowLicense);
        // The steps run in this order: license state, list, empty detail, then recovery is awaited
        // before audio expiry, so expiry only runs after RecoverAsync has finished.
        Loaded += async (_, _) =>
        {
            ShowLicense();
            RefreshList();
            ShowMeeting(null);
            await RecoverAsync();
            // The count returned is the number of meetings whose audio was removed; a status
            // message is shown only when it is above zero.
            var expired = Library.ExpireAudio(Settings.Current.KeepAudioDays);
            if (expired > 0)
                status.Text = L.F("ลบไฟล์เสียงที่เก็บครบ {0} วันแล้ว {1} การประชุม (ข้อความและรายงานยังอยู่)", Settings.Current.KeepAudioDays, expired);
            // The license callback updates the status text through Dispatcher.Invoke and shows an
            // info dialog only when both a button and an action are supplied; the second delegate
            // opens the license window.
            await License.BackgroundAsync((text, button, action) =>
            {
                Dispatcher.Invoke(() =>
                {
                    status.Text = text;
                    if (action != null && button != null)
                        Ui.Info(text, this);
                    ShowLicense();
                });
            }, () => LicenseWindow.Open(false));
        };
    }

    /// <summary>โครงหน้าหลัก</summary>
    private UIElement Layout()
    {
        // A DockPanel lays out its children in the order they were added, so the header and
        // recording bar go on top, the footer goes at the bottom, and the body, added last, fills
        // the remaining space.
        var root = new DockPanel();

        // แถวบน
        var top = new DockPanel { Height = 52, Background = Ui.Res("PageBrush") };
        top.Children.Add(new TextBlock
        {
            Text = "GarnoTra Meeting Assistant", FontSize = 16, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(16, 0, 18, 0),
            Foreground = Ui.Res("AccentBrush")
        });
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };

        var rec = new Button { Style = Ui.Style("PrimaryButton"), Background = Ui.Res("DangerBrush"), BorderBrush = Ui.Res("DangerBrush"),
            Content = Ui.IconText("\uE720", L.T("อัดการประชุม"), System.Windows.Media.Brushes.White), Margin = new Thickness(0, 0, 8, 0) };
        // Automation ids give UI automation a fixed handle that does not depend on the translated
        // button text.
        System.Windows.Automation.AutomationProperties.SetAutomationId(rec, "Record");
        rec.Click += async (_, _) => await StartRecordingAsync();
        actions.Children.Add(rec);
        actions.Children.Add(Ui.Tool("\uE8E5", L.T("นำเข้าไฟล์เสียง/วิดีโอ"), L.T("ถอดเสียงจากไฟล์ที่อัดไว้ (mp3, m4a, wav, mp4 …)"),
            async (_, _) => await ImportAsync(), "Import"));
        actions.Children.Add(Ui.VLine());
        actions.Children.Add(Ui.Tool("\uE8F2", L.T("ถามจากทุกการประชุม"), L.T("ถาม AI จากรายงานและข้อความของหลายการประชุม พร้อมอ้างเวลาที่พูด"),
            (_, _) => AskMeetings(), "AskAll"));
        actions.Children.Add(Ui.Tool("\uE8FD", L.T("โปรเจกต์"), L.T("รวม requirement ทุกการประชุมของโปรเจกต์: BRD, Fit-Gap, UAT"),
            (_, _) => ProjectWindow(), "Project"));
        top.Children.Add(actions);

        var right = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
        right.Children.Add(Ui.Tool("\uE713", L.T("ตั้งค่า"), L.T("ชื่อ, การถอดเสียง, โมเดล, AI, Odoo, ความเป็นส่วนตัว"),
            (_, _) => Views.SettingsDialog.Show(this), "Settings"));
        // `more` is created with an empty handler so that the variable exists before the real
        // click handler is attached; that handler needs `more` as the anchor for the dropdown.
        var more = Ui.Tool("\uE712", "", L.T("เพิ่มเติม"), (_, _) => { }, "More");
        // A check glyph marks the current language: Thai gets it when L.English is false, and
        // English gets it when L.English is true.
        more.Click += (_, _) => Ui.DropDown(more, Ui.Item("ภาษาไทย", () => App.SwitchLanguage("th"), L.English ? null : "\uE73E"),
            Ui.Item("English", () => App.SwitchLanguage("en"), L.English ? "\uE73E" : null), new Separator(),
            Ui.Item(L.T("ตรวจหาอัปเดต"), () => UpdateClickAsync(), "\uE895"),
            Ui.Item(L.T("เปิดใช้งาน / SN"), () => LicenseWindow.Open(false), "\uE8D7"),
            Ui.Item(L.T("เปิดโฟลเดอร์ข้อมูลของโปรแกรม"), () => Process.Start("explorer.exe", Paths.Local), "\uE838"),
            Ui.Item(L.T("เกี่ยวกับ"), Views.AboutDialog.Show, "\uE946"));
        right.Children.Add(more);
        DockPanel.SetDock(right, Dock.Right);
        // Inserting at index 0 docks the right-hand group before the title and actions, so it
        // claims the right edge and `actions`, the last child, fills what is left.
        top.Children.Insert(0, right);

        var header = new Border { Child = top, BorderBrush = Ui.Res("LineBrush"), BorderThickness = new Thickness(0, 0, 0, 1) };
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        // แถบสถานะอัด
        DockPanel.SetDock(recordBar, Dock.Top);
        root.Children.Add(recordBar);

        // แถบล่าง
        var bottom = new DockPanel { Height = 30, Background = Ui.Res("PageBrush") };
        var leftinfo = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        System.Windows.Automation.AutomationProperties.SetAutomationId(licenseButton, "License");
        licenseButton.Click += (_, _) => LicenseWindow.Open(false);
        updateButton.Click += async (_, _) => await UpdateClickAsync();
        leftinfo.Children.Add(licenseButton); leftinfo.Children.Add(updateButton);
        // Right-docked children are placed inward from the right edge in the order they were
        // added: license and update buttons, then cancel, then progress, while status fills the
        // remaining width.
        DockPanel.SetDock(leftinfo, Dock.Right);
        bottom.Children.Add(leftinfo);
        cancel.Content = Ui.IconText("\uE711", L.T("ยกเลิก"), null);
        cancel.Click += (_, _) => work?.Cancel();
        DockPanel.SetDock(cancel, Dock.Right);
        bottom.Children.Add(cancel);
        DockPanel.SetDock(progress, Dock.Right);
        bottom.Children.Add(progress);
        status.Margin = new Thickness(12, 0, 0, 0);
        System.Windows.Automation.AutomationProperties.SetAutomationId(status, "Status");
        bottom.Children.Add(status);
        var footer = new Border { Child = bottom, BorderBrush = Ui.Res("LineBrush"), BorderThickness = new Thickness(0, 1, 0, 0) };
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        // เนื้อหา: รายการ | รายละเอียด
        var body = new Grid();
        // The saved list width is clamped to 200–480, e.g. a stored 600 gives 480 and a stored 150
        // gives 200.
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Clamp(Settings.Current.ListWidth, 200, 480)) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition());

        var leftpanel = new DockPanel { Background = Ui.Res("PageBrush") };
        var searchbox = new Grid { Margin = new Thickness(10) };
        searchbox.Children.Add(search);
        var hint = new TextBlock { Text = L.T("ค้นหาการประชุม ลูกค้า หรือคำที่พูด"), Foreground = Ui.Res("MutedBrush"),
            Margin = new Thickness(9, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center, IsHitTestVisible = false };
        searchbox.Children.Add(hint);
        // The hint shows only while the box is empty, and every text change rebuilds the whole
        // list.
        search.TextChanged += (_, _) => { hint.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; RefreshList(); };
        AutomationProperties.SetAutomationId(search, "Search");
        DockPanel.SetDock(searchbox, Dock.Top);
        leftpanel.Children.Add(searchbox);
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        AutomationProperties.SetAutomationId(list, "Meetings");
        list.SelectionChanged += (_, _) =>
        {
            var item = list.SelectedItem as ListBoxItem;
            // Only rows tagged with a MeetingEntry for a meeting other than the open one trigger a
            // load, so the disabled placeholder row and reselection of the current meeting during
            // RefreshList do nothing.
            if (item?.Tag is MeetingEntry e && e.Id != meeting?.Id)
                OpenMeeting(e.Id);
        };
        leftpanel.Children.Add(list);
        body.Children.Add(leftpanel);

        var splitter = new GridSplitter { Width = 4, Background = Ui.Res("LineBrush"), HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, ResizeBehavior = GridResizeBehavior.PreviousAndNext };
        // The width actually reached after dragging is saved; on the next start it is clamped
        // again by Layout.
        splitter.DragCompleted += (_, _) => { Settings.Current.ListWidth = body.ColumnDefinitions[0].ActualWidth; Settings.Save(); };
        Grid.SetColumn(splitter, 1);
        body.Children.Add(splitter);

        Grid.SetColumn(center, 2);
        body.Children.Add(center);

        root.Children.Add(body);
        return root;
    }

    // ---------------- รายการ ----------------

    /// <summary>แสดงรายการ โชว์ข้อมูลให้เดาเนื้อได้</summary>
    private void RefreshList()
    {
        // The search term is trimmed, so a term of only spaces shows every meeting.
        var term = search.Text.Trim();
        var all = Library.All;
        var shown = term.Length == 0 ? all : all.Where(e => Matches(e, term)).ToList();

        list.Items.Clear();
        foreach (var entry in shown)
        {
            var stack = new StackPanel { Margin = new Thickness(4, 6, 4, 6) };
            stack.Children.Add(new TextBlock
            {
                Text = entry.Title, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis
            });
            // Date, duration and customer are joined with bullets, with empty parts dropped;
            // duration is left out when Seconds is zero, so a meeting with no duration and no
            // customer shows only its date.
            var sub = string.Join(" • ", new[]
            {
                entry.Started.ToString("d MMM yyyy HH:mm"),
                entry.Seconds > 0 ? Meeting.Clock(entry.Seconds) : "",
                entry.Customer
            }.Where(s => s.Length > 0));
            stack.Children.Add(new TextBlock { Text = sub, Foreground = Ui.Res("MutedBrush"), FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis });

            var badges = new WrapPanel { Margin = new Thickness(0, 3, 0, 0) };
            // This local helper appends one rounded, coloured label with white text to this
            // entry's badge row.
            void Badge(string text, string brush) => badges.Children.Add(new Border
            {
                Background = Ui.Res(brush), CornerRadius = new CornerRadius(3), Padding = new Thickness(5, 0, 5, 1),
                Margin = new Thickness(0, 0, 4, 0),
                Child = new TextBlock { Text = text, FontSize = 11, Foreground = System.Windows.Media.Brushes.White }
            });
            if (!entry.HasTranscript) Badge(L.T("ยังไม่ถอดเสียง"), "WarnBrush");
            if (entry.HasMinutes) Badge(L.T("สรุปแล้ว"), "OkBrush");
            if (entry.InOdoo) Badge("Odoo", "OdooBrush");
            // The badge row is added only when at least one badge applies, so a row with no badges
            // adds no extra space.
            if (badges.Children.Count > 0)
                stack.Children.Add(badges);

            var item = new ListBoxItem
            {
                Content = stack, Tag = entry,
                IsSelected = entry.Id == meeting?.Id
            };
            System.Windows.Automation.AutomationProperties.SetName(item, entry.Title);
            list.Items.Add(item);
        }

        // The placeholder appears only when the library is empty; a search that matches nothing
        // leaves the list blank.
        if (all.Count == 0)
            list.Items.Add(new ListBoxItem
            {
                Content = new TextBlock { Text = L.T("ยังไม่มีการประชุม — กด \"อัดการประชุม\" หรือ \"นำเข้าไฟล์เสียง\""),
                    TextWrapping = TextWrapping.Wrap, Foreground = Ui.Res("MutedBrush"), Margin = new Thickness(6) },
                IsEnabled = false
            });
    }

    /// <summary>ค้นหา รวมข้อความที่รายการยังไม่ได้อ่าน</summary>
    private static bool Matches(MeetingEntry e, string term)
    {
        // The cheap check on title, customer and project runs first, case-insensitive under the
        // current culture, before any meeting file is loaded.
        if ($"{e.Title} {e.Customer} {e.Project}".Contains(term, StringComparison.CurrentCultureIgnoreCase))
            return true;
        // Otherwise the transcript text and summary are loaded once per id and cached; if loading
        // fails, an empty string is cached so that meeting is not reloaded on every keystroke.
        if (!searchText.TryGetValue(e.Id, out var text))
        {
            try   {
                var m = Library.Load(e.Id);
                text = string.Join(" ", m.Transcript.Select(u => u.Text)) + " " + m.Minutes?.Summary;
            }
            catch { text = ""; }
            searchText[e.Id] = text;
        }
        return text.Contains(term, StringComparison.CurrentCultureIgnoreCase);
    }

    private void OpenMeeting(string id)
    {
        // Switching is blocked while a recording or long-running job is active.
        if (Busy) return;
        // Pending edits to the current meeting are saved before the next one replaces it; when the
        // save fails the meeting stays open, so its edits are retried.
        SaveMeeting();
        if (dirty) return;
        try   { ShowMeeting(Library.Load(id)); }
        catch (Exception ex) { Ui.Warn(ex, this); }
    }

    private void SaveMeeting()
    {
        // This does nothing when no meeting is open or when there are no unsaved edits.
        if (meeting == null || !dirty) return;
        // The cached search text for this meeting is dropped so the next search reads the saved
        // text; dirty is cleared only after Library.Save returns without an exception.
        try   { Library.Save(meeting); searchText.Remove(meeting.Id); dirty = false; }
        catch (Exception ex)   { Log.Error("save meeting", ex); Ui.Warn(ex, this); }
    }

    private void Changed()
    {
        dirty = true;
        // The tick handler stops the timer before saving, so a burst of edits produces a single
        // save.
        saveTimer ??= new DispatcherTimer(TimeSpan.FromSeconds(2), DispatcherPriority.Background, (_, _) => { saveTimer!.Stop(); SaveMeeting(); }, Dispatcher);
        // Restarting on every edit delays the save until two seconds after the last change, e.g.
        // edits at 0 s and 1.5 s save at about 3.5 s.
        saveTimer.Stop(); saveTimer.Start();
    }

    private bool Busy => work != null || recorder != null;

    // ---------------- หน้าเล่น / ตัด / แชร์ ----------------

    private Player? player;
    private Slider? seek;
    private TextBlock? clock;
    private Button? playButton;
    private DispatcherTimer? playTimer;

    /// <summary>ถอดเสียง — ข้อความเรียงแถว</summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<Line> lines = new();
    private ListBox? transcriptList;
    private TabControl? tabs;
    private Line? highlighted;

    /// <summary>
    /// Each row has a 62 px time button, a 150 px speaker button and an editable text box; the text
    /// binding updates only on LostFocus, so the Text setter runs once per finished edit, and the
    /// Playing trigger tints the row.
    /// </summary>
    private const string LineTemplate = """
        <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
          <Border x:Name="Row" Padding="4,5,8,5" CornerRadius="4" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
            <Grid>
              <Grid.ColumnDefinitions>
                <ColumnDefinition Width="62"/>
                <ColumnDefinition Width="150"/>
                <ColumnDefinition Width="*"/>
              </Grid.ColumnDefinitions>
              <Button Tag="play" Content="{Binding Time}" Cursor="Hand" Background="Transparent" BorderThickness="0" Foreground="#2F6BFF" FontFamily="Cascadia Mono, Consolas" VerticalAlignment="Top" HorizontalAlignment="Left" ToolTip="▶"/>
              <Button Tag="who" Grid.Column="1" Cursor="Hand" Background="Transparent" BorderThickness="0" VerticalAlignment="Top" HorizontalAlignment="Left" HorizontalContentAlignment="Left">
                <TextBlock Text="{Binding Who}" Foreground="{Binding Color}" FontWeight="SemiBold" TextTrimming="CharacterEllipsis" MaxWidth="140"/>
              </Button>
              <DockPanel Grid.Column="2">
                <TextBlock DockPanel.Dock="Right" Text="{Binding Lang}" Foreground="#6B6B76" FontSize="10" Margin="6,3,0,0"/>
                <TextBox Text="{Binding Text, UpdateSourceTrigger=LostFocus}" TextWrapping="Wrap" BorderThickness="0" Background="Transparent" Padding="0"/>
              </DockPanel>
            </Grid>
          </Border>
          <DataTemplate.Triggers>
            <DataTrigger Binding="{Binding Playing}" Value="True">
              <Setter TargetName="Row" Property="Background" Value="#EAF0FF"/>
            </DataTrigger>
          </DataTemplate.Triggers>
        </DataTemplate>
        """;

    private Recorder? recorder;
    private Meeting? recording;                //  การประชุมที่กำลังอัด
    private LiveCaptions? live;
    private DispatcherTimer? recordTimer;

    /// <summary>One row of the transcript list.</summary>
    private sealed class Line(MainWindow window, Meeting meeting, Utterance utterance) : INotifyPropertyChanged
    {
        /// <summary>One colour per speaker, taken in turn by speaker id.</summary>
        private static readonly Brush[] Colors = [.. new[] { "#2F6BFF", "#C2410C", "#15803D", "#7C3AED", "#BE185D", "#0E7490" }
            .Select(c => (Brush)new BrushConverter().ConvertFromString(c)!)];

        public event PropertyChangedEventHandler? PropertyChanged;

        public Utterance Utterance => utterance;
        public string Time => Meeting.Clock(utterance.Start);
        /// <summary>
        /// The name is resolved through the meeting on every read, which is why Refresh only has to
        /// raise a change notification.
        /// </summary>
        public string Who => meeting.SpeakerName(utterance.Speaker);
        public Brush Color => Colors[utterance.Speaker % Colors.Length];
        public string Lang => utterance.Language.ToUpperInvariant();
        public bool Playing { get; private set; }

        /// <summary>Set by the row's box when it loses focus; a changed text is marked edited and saved.</summary>
        public string Text
        {
            get => utterance.Text;
            set
            {
                // A focus loss with unchanged text returns here, so the utterance is not marked
                // edited and no save is scheduled.
                if (value == utterance.Text) return;
                utterance.Text = value;
                utterance.Edited = true;
                // Marking the window changed starts the delayed save for the whole meeting.
                window.Changed();
            }
        }

        /// <summary>After a speaker is renamed.</summary>
        public void Refresh()
        {
            // Both the speaker name and the speaker colour are announced so the row's bindings
            // re-read them.
            PropertyChanged?.Invoke(this, new(nameof(Who)));
            PropertyChanged?.Invoke(this, new(nameof(Color)));
        }

        public void SetPlaying(bool playing)
        {
            Playing = playing;
            // Raising Playing lets the template's DataTrigger switch the row background on or off.
            PropertyChanged?.Invoke(this, new(nameof(Playing)));
        }
    }
}
