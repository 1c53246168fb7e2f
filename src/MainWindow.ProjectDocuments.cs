/*
 * Builds two tools over a set of picked meetings. The first is a non-modal question window. Each
 * question goes to one AI asker built over that set, and citations in the answer become links that
 * open a meeting and play from the cited second. The second is a modal project window that counts
 * requirements by Fit-Gap status and offers Word, Excel and AI test-case exports. Both tools start
 * from PickMeetings and stop when the pick is null or empty; the AI paths also stop when AiKey
 * returns nothing.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using IxveLix.Ai;
using IxveLix.Export;
using IxveLix.Meetings;

namespace IxveLix;

public partial class MainWindow
{
    /// <summary>"ถามจากการประชุม": ถามข้ามการประชุมด้วยภาษามนุษย์, ตอบพร้อมอ้างแหล่งที่มา</summary>
    private void AskMeetings()
    {
        // Both checks must pass, and the key pattern also binds apiKey for the Asker built below.
        if (!this.Allowed() || this.AiKey() is not { } apiKey)
        {
            return;
        }

        var picked = this.PickMeetings(L.T("ถามจากการประชุม"), out var scope);
        if (picked is not { Count: > 0 })
        {
            return;
        }

        // The limit applies to the combined Asker.Corpus text of the whole selection and is
        // checked before any window opens, so an oversized pick never reaches the AI.
        if (Asker.Corpus(picked).Length > 2400000)
        {
            Ui.Info(L.T("การประชุมที่เลือกยาวเกินกว่าที่ AI อ่านได้ในครั้งเดียว — เลือกเฉพาะโปรเจกต์หรือลูกค้า"), this);
            return;
        }

        // One Asker serves every question typed in this window. It is built over the same picked
        // list that Cited later indexes into.
        var asker = new Asker(apiKey, Settings.Current.AiModel, picked);

        // หน้าถามตอบแยกไว้, เปิดพร้อมกันได้หลายข้อ, ไม่ปิดกั้นหน้าหลัก
        var dialog = new Window
        {
            Title = L.F("ถามจากการประชุม — {0} ({1} ครั้ง)", scope, picked.Count),
            Width = 760,
            Height = 640,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            FontFamily = FontFamily,
            Background = Brushes.White,
        };

        // The bar is docked to the bottom and added before the answers box, so the answers box, as
        // the last child, fills the remaining space.
        var layout = new DockPanel { Margin = new Thickness(14) };
        var bar = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };

        var ask = new TextBox { Style = Ui.Style("Field"), Height = 34, VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(ask, "Question");
        var send = new Button { Style = Ui.Style("PrimaryButton"), Content = L.T("ถาม"), Margin = new Thickness(8, 0, 0, 0), IsDefault = true };
        // The button is docked right and added first, so the text box added after it stretches
        // across the remaining width.
        DockPanel.SetDock(send, Dock.Right);

        bar.Children.Add(send);
        bar.Children.Add(ask);
        DockPanel.SetDock(bar, Dock.Bottom);
        layout.Children.Add(bar);

        // IsDocumentEnabled lets the citation hyperlinks receive clicks even though the box is
        // read-only.
        var answers = new RichTextBox
        {
            IsReadOnly = true,
            IsDocumentEnabled = true,
            BorderThickness = new Thickness(0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        // Clearing removes the empty paragraph a new RichTextBox starts with, so the hint becomes
        // the first block.
        answers.Document.Blocks.Clear();
        answers.Document.Blocks.Add(new Paragraph(new Run(L.T("ตัวอย่าง: \"ลูกค้าตกลงเรื่องการอนุมัติใบสั่งซื้อไว้ว่าอย่างไร\", \"requirement ไหนเปลี่ยนไปจากครั้งแรก\", \"มีงานอะไรที่ยังค้างฝั่งลูกค้า\""))
        {
            Foreground = Ui.Res("MutedBrush"),
        }));
        layout.Children.Add(answers);

        dialog.Content = layout;
        send.Click += async (_, _) =>
        {
            var q = ask.Text.Trim();
            if (q.Length == 0)
            {
                return;
            }

            // The button stays disabled until the finally block, so only one question runs at a
            // time per window and the placeholder removed later is always the one added here.
            send.IsEnabled = false;
            answers.Document.Blocks.Add(new Paragraph(new Run(q) { FontWeight = FontWeights.SemiBold })
            {
                Margin = new Thickness(0, 12, 0, 4),
            });
            var waiting = new Paragraph(new Run(L.T("กำลังค้นหาคำตอบ…")) { Foreground = Ui.Res("MutedBrush") });
            answers.Document.Blocks.Add(waiting);
            try
            {
                var answer = await asker.AskAsync(q, CancellationToken.None);
                answers.Document.Blocks.Remove(waiting);
                answers.Document.Blocks.Add(Cited(answer, picked, dialog));
                // The box is cleared only on success; after an error the question stays in place
                // for another try.
                ask.Clear();
            }
            catch (Exception ex)
            {
                answers.Document.Blocks.Remove(waiting);
                // The error text replaces the placeholder, and the window stays open for further
                // questions.
                answers.Document.Blocks.Add(new Paragraph(new Run(Errors.Describe(ex)) { Foreground = Ui.Res("DangerBrush") }));
            }
            finally
            {
                send.IsEnabled = true;
                answers.ScrollToEnd();
            }
        };
        dialog.Show();
    }

    /// <summary>เปลี่ยน [ชื่อ ชม:นน.ss] ในคำตอบเป็นลิงก์ ที่เปิดการประชุมและเล่นเสียงจากจุดนั้น</summary>
    private Paragraph Cited(string answer, List<Meeting> meetings, Window owner)
    {
        var body = new Paragraph();
        // This marks the end of the answer text already emitted. For a 40-character answer with
        // one citation at 10 of length 14, the output is plain text 0..10, then the link, then
        // plain text 24..40.
        var position = 0;

        // Each tuple gives the citation's start, its matched length, an index into the picked
        // meetings and a playback time in seconds.
        foreach (var (at, length, index, seconds) in Asker.Citations(answer))
        {
            if (at > position)
            {
                body.Inlines.Add(new Run(answer[position..at]));
            }

            // An index outside the picked list keeps the citation's own text as a plain run
            // instead of a link.
            if (index >= 0 && index < meetings.Count)
            {
                var target = meetings[index];
                // The link label is rebuilt from the meeting title and Meeting.Clock(seconds)
                // rather than copied from the answer.
                var link = new Hyperlink(new Run($"[{target.Title} {Meeting.Clock(seconds)}]"))
                {
                    Foreground = Ui.Res("AccentBrush"),
                };

                link.Click += (_, _) =>
                {
                    // The meeting is opened first so that playback starts in it at the cited
                    // second.
                    OpenMeeting(target.Id);
                    PlayAt(seconds);
                };

                body.Inlines.Add(link);
            }
            else
            {
                body.Inlines.Add(new Run(answer.Substring(at, length)));
            }

            position = at + length;
        }

        if (position < answer.Length)
        {
            body.Inlines.Add(new Run(answer[position..]));
        }

        return body;
    }

    /// <summary>
    /// เอกสารของโปรเจกต์: สรุปจำนวน requirement ตามสถานะ Fit-Gap,
    /// ส่งออก BRD (Word), Fit-Gap งาน มติ คำถามค้าง (Excel) และ UAT test case
    /// </summary>
    private void ProjectWindow()
    {
        var picked = this.PickMeetings(L.T("เอกสารของโปรเจกต์"), out var scope);
        if (picked is not { Count: > 0 })
        {
            return;
        }

        // The pattern check above guarantees this list is non-null.
        var meetings = picked!;
        var withMinutes = meetings.Where(m => m.Minutes != null).ToList();
        // The register is built from every (meeting, requirement) pair in summarized meetings. Its
        // entries drive the status counts, the heading count, the Excel call and the AI test
        // cases.
        var register = WordExport.Register([.. withMinutes.SelectMany(m => m.Minutes!.Requirements.Select(r => (m, r)))]);

        var dialog = Ui.Dialog(L.F("โปรเจกต์ {0}", scope), out var panel, out var bar, 600);

        panel.Children.Add(new TextBlock
        {
            Text = L.F("{0} การประชุม, สรุปแล้ว {1}, requirement {2} รายการ (ฉบับล่าสุดของแต่ละรหัส)", meetings.Count, withMinutes.Count, register.Count),
            TextWrapping = TextWrapping.Wrap,
        });

        // One line is shown per Fit value in enum order, and zero counts are skipped.
        foreach (var status in Enum.GetValues<Fit>())
        {
            var count = register.Count(x => x.Item2.Fit == status);
            if (count > 0)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = $"• {Words.Of(status)}: {count}",
                    Margin = new Thickness(8, 2, 0, 0),
                });
            }
        }

        // This counts over all minutes, not the register, so a requirement marked Changed in two
        // meetings counts twice.
        var changed = withMinutes.Sum(m => m.Minutes!.Requirements.Count(r => r.Status == ReqStatus.Changed));
        if (changed > 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = L.F("มีการเปลี่ยน requirement ระหว่างการประชุม {0} ครั้ง (ดูคอลัมน์สถานะใน Excel)", changed),
                Foreground = Ui.Res("WarnBrush"),
                Margin = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap,
            });
        }

        var actions = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };

        // This local helper adds a full-width secondary button to the actions stack, in call
        // order.
        void Button(string label, Action run)
        {
            var item = Ui.SecondaryButton(label, (_, _) => run());
            item.HorizontalAlignment = HorizontalAlignment.Stretch;
            item.Margin = new Thickness(0, 3, 0, 0);
            actions.Children.Add(item);
        }

        Button(L.T("เอกสารความต้องการ BRD (Word)…"), () => this.ExportProjectWord(scope, meetings, withMinutes));
        Button(L.T("Fit-Gap งาน มติ คำถามค้าง (Excel)…"), () => this.ExportProjectExcel(scope, meetings, withMinutes, register));
        Button(L.T("สร้าง UAT test case ด้วย AI (Excel)…"), () => this.GenerateCasesAsync(scope, register, dialog));

        panel.Children.Add(actions);

        bar.Children.Add(Ui.DialogButton(L.T("ปิด"), true, (_, _) => dialog.Close()));
        // The window is modal, so the picked lists stay fixed while it is open.
        dialog.ShowDialog();
    }

    /// <summary>
    /// The BRD takes every requirement with its meeting; it keeps the latest version of each code
    /// itself and counts the meetings they came from.
    /// </summary>
    private void ExportProjectWord(string scope, List<Meeting> meetings, List<Meeting> withMinutes)
    {
        var path = this.SaveAs("BRD " + scope, "Word|*.docx", ".docx");
        if (path == null)
        {
            return;
        }

        // Every pair is passed here, not the register; the BRD export picks the latest version of
        // each code by itself.
        this.Run(() => WordExport.Brd(scope, [.. withMinutes.SelectMany(m => m.Minutes!.Requirements.Select(r => (m, r)))], path), path);
    }

    private void ExportProjectExcel(string scope, List<Meeting> meetings, List<Meeting> withMinutes, List<(Meeting m, Requirement r)> register)
    {
        var path = this.SaveAs("Fit-Gap " + scope, "Excel|*.xlsx", ".xlsx");
        if (path == null)
        {
            return;
        }

        // The workbook is built from all picked meetings, including those without minutes.
        this.Run(() => ExcelExport.Minutes(meetings, path), path);
    }

    /// <summary>
    /// The file is chosen before the AI is asked, so a long generation is never thrown away at the
    /// save dialog.
    /// </summary>
    private async Task GenerateCasesAsync(string scope, List<(Meeting m, Requirement r)> register, Window owner)
    {
        if (this.AiKey() is not { } key)
        {
            return;
        }

        var path = this.SaveAs("UAT " + scope, "Excel|*.xlsx", ".xlsx");
        if (path == null)
        {
            return;
        }

        // The list stays empty unless the generation lambda replaces it.
        var cases = new List<TestCase>();
        // The token from RunAsync reaches the writer, and the language follows L.English. A false
        // result ends the method without writing a file.
        if (!await this.RunAsync(L.T("AI กำลังเขียน test case…"), async (ct, _) =>
            cases = await new Writer(key, Settings.Current.AiModel).TestCasesAsync([.. register.Select(x => x.r)], L.English ? "en" : "th", ct)))
        {
            return;
        }

        // Writing goes to the path chosen before generation began.
        this.Run(() => ExcelExport.TestCases(cases, path), path);
    }
}
