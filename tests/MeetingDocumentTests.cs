/*
 * Checks the files built from meetings (the Word minutes report and BRD, the Excel fit-gap and
 * test-case workbooks, the plain-text copy) and the AI Writer and Asker. Sample builds one
 * summarized meeting, and TwoMeetings makes an older and a newer version that share REQ-001, which
 * the newer one changes. ReadWord and Rows turn the written files back into plain strings so the
 * tests can compare arrays. The AI tests call Claude.Start before making a Writer or Asker. That
 * starts a local HTTP server once per process and points ANTHROPIC_BASE_URL at it. The server
 * works out each reply from the request body, so the expected values follow from the prompts the
 * Writer and Asker build.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using IxveLix.Ai;
using IxveLix.Export;
using IxveLix.Meetings;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace IxveLix.Tests;

/// <summary>
/// What the open meeting and the project window hand on: the Word and Excel files, the text copy,
/// and the AI's minutes, fixes, test cases and answers, read back from a stand-in of the Messages API.
/// </summary>
public class MeetingDocumentTests
{
    // ---- Word and Excel ---------------------------------------------------

    [Theory, InlineData(false), InlineData(true)]
    public void MinutesReportHoldsTheMeetingAndTheTranscriptOnlyWhenAsked(bool withTranscript)
    {
        // A fixed start time keeps the formatted dates in the output predictable.
        var m = Sample("Workshop 1", new DateTime(2026, 3, 1, 9, 0, 0));
        var path = Temp(".docx");

        WordExport.Minutes(m, path, withTranscript);

        // ReadWord drops paragraphs with no text, so the indexes into paras count only paragraphs
        // that hold text.
        var (paras, tables) = ReadWord(path);
        Assert.Equal(L.T("รายงานการประชุม"), paras[0]);
        Assert.Equal("Workshop 1", paras[1]);
        Assert.Contains($"•  Ann — PM ({Words.Of(Side.Customer)})", paras);
        // Tables are found by their header cell rather than their position. The decision row holds
        // its number, its text and its first cited time, where 5.4 s shows as 00:05.
        var decisions = tables.Single(t => t[0][1] == L.T("มติ"));
        Assert.Equal(["1", "Use the approvals of Odoo", "00:05"], decisions[1]);
        var actions = tables.Single(t => t[0][1] == L.T("งาน"));
        // The action row shows the owner followed by the word for their side in brackets, then the
        // due date and the priority word.
        Assert.Equal(["1", "Send the price list", $"Ann ({Words.Of(Side.Customer)})", "2026-05-01", Words.Of(Priority.Must)], actions[1]);
        var requirements = tables.Single(t => t[0][0] == L.T("รหัส"));
        // InnerText joins a cell's paragraphs with no separator, so "PurchasePurchase" is Area
        // followed by OdooApp, and "PO approvalTwo levels" is Title followed by ToBe.
        Assert.Equal(["REQ-001", "PurchasePurchase", "PO approvalTwo levels", "Approval rules", Words.Of(Fit.Configuration)], requirements[1]);
        Assert.Contains(L.T("การรับรองรายงานการประชุม"), paras);
        // The last table is the sign-off; its first data row has the customer label and three
        // empty cells.
        Assert.Equal([L.T("ลูกค้า"), "", "", ""], tables[^1][1]);
        // The appendix heading and the transcript lines appear together, and only when
        // withTranscript is true.
        Assert.Equal(withTranscript, paras.Contains(L.T("ภาคผนวก: ข้อความถอดเสียง")));
        Assert.Equal(withTranscript, paras.Contains("[00:05] Ann: ตกลงใช้ approval ของ Odoo"));
    }

    [Fact]
    public void WithoutMinutesTheReportRefusesAndTheTextCopyKeepsTitleAndDate()
    {
        var m = Sample("Kick-off", new DateTime(2026, 3, 1, 9, 0, 0));
        m.Minutes = null;

        // Minutes set to null makes the Word report refuse with a UserException that tells the
        // user to summarize first.
        var ex = Assert.Throws<UserException>(() => WordExport.Minutes(m, Temp(".docx"), false));
        Assert.Equal(L.T("ยังไม่มีสรุปการประชุม — กด \"สรุปด้วย AI\" ก่อน"), ex.Message);
        // The text copy still gives the title line and the date line. TrimEnd removes whatever
        // trailing newlines follow them.
        Assert.Equal([L.T("รายงานการประชุม") + ": Kick-off", m.Started.ToString("d MMMM yyyy HH:mm")], Html.Text(m).TrimEnd().Split('\n'));
    }

    [Fact]
    public void TextCopyListsSummaryDecisionsActionsAndQuestions()
    {
        var m = Sample("Workshop 1", new DateTime(2026, 3, 1, 9, 0, 0));

        // Blank lines separate the sections, decisions are numbered, and actions and questions are
        // bulleted. The second action has no owner or due date, so only its task is shown.
        Assert.Equal(
        [
            L.T("รายงานการประชุม") + ": Workshop 1", m.Started.ToString("d MMMM yyyy HH:mm"), "",
            "Purchase approvals were agreed.", "",
            L.T("มติที่ประชุม"), "1. Use the approvals of Odoo", "",
            L.T("งานที่ต้องทำ"), "- Send the price list — Ann (" + L.F("ภายใน {0}", "2026-05-01") + ")", "- Check the taxes", "",
            L.T("คำถามที่ยังค้าง"), "- Which VAT rate?",
        ], Html.Text(m).Split('\n'));
    }

    [Fact]
    public void FitGapWorkbookHasFourSheetsAndKeepsTheLatestVersionOfEachCode()
    {
        // The meetings are passed newest first with an unsummarized one between them. The result
        // must not depend on that order, and a meeting without minutes adds no rows.
        var (older, newer) = TwoMeetings();
        var none = Sample("Not summarized", new DateTime(2026, 3, 9));
        none.Minutes = null;
        var path = Temp(".xlsx");

        ExcelExport.Minutes([newer, none, older], path);

        using var doc = SpreadsheetDocument.Open(path, false);
        Assert.Equal(["Fit-Gap", L.T("งานที่ต้องทำ"), L.T("มติ"), L.T("คำถามค้าง")],
            doc.WorkbookPart!.Workbook!.Sheets!.Elements<Sheet>().Select(s => s.Name!.Value));
        var fit = Rows(doc, "Fit-Gap");
        // Row 0 is the header. REQ-001 appears once even though both meetings have it, and the
        // requirement with no code sorts ahead with an empty code cell.
        Assert.Equal(["", "REQ-001", "REQ-002", "REQ-003"], fit.Skip(1).Select(r => r[0]));
        // Row 2 is REQ-001 with the newer meeting's title and its Changed status, which shows that
        // the latest version wins.
        Assert.Equal(["REQ-001", Words.Of(ReqStatus.Changed), "Purchase", "Purchase", "PO approval, three levels"], fit[2][..5]);
        // From column 11 on, the row names the source meeting, the cited time and the quote, all
        // taken from the newer version.
        Assert.Equal(["Workshop 2", "00:05", "three levels please"], fit[2][11..]);
        // The uncoded requirement and REQ-002 come from Workshop 1 and REQ-001 comes from Workshop
        // 2, even though the older meeting was passed last.
        Assert.Equal(["Workshop 1", "Workshop 2", "Workshop 1", "Workshop 2"], fit.Skip(1).Select(r => r[11]));
        // Four rows: the header, the older meeting's one remaining action and the newer meeting's
        // two actions.
        Assert.Equal(4, Rows(doc, L.T("งานที่ต้องทำ")).Count);
        Assert.Equal(["Workshop 2", "Use the approvals of Odoo", "00:05"], Rows(doc, L.T("มติ"))[1]);
        // The open-questions columns are meeting, question, who to ask, and a column left empty
        // here.
        Assert.Equal(["Workshop 2", "Which VAT rate?", "Ann", ""], Rows(doc, L.T("คำถามค้าง"))[1]);
    }

    [Fact]
    public void BrdCountsEveryMeetingAndDescribesOnlyTheLatestVersion()
    {
        var (older, newer) = TwoMeetings();
        // Each requirement is paired with its meeting, which gives five items: three from the
        // older meeting and two from the newer.
        var items = new[] { older, newer }.SelectMany(m => m.Minutes!.Requirements.Select(r => (m, r))).ToList();
        var path = Temp(".docx");

        WordExport.Brd("ERP Phase 1", items, path);

        var (paras, tables) = ReadWord(path);
        Assert.Equal([L.T("เอกสารความต้องการทางธุรกิจ (BRD)"), "ERP Phase 1"], paras[..2]);
        // The count is of distinct meetings, 2, not of the five items.
        Assert.Equal(L.F("จัดทำเมื่อ {0:d MMMM yyyy} จากการประชุม {1} ครั้ง", DateTime.Now, 2), paras[2]);
        // The superseded standard version of REQ-001 is not counted.
        Assert.Equal([[Words.Of(Fit.Standard), "0"], [Words.Of(Fit.Configuration), "1"], [Words.Of(Fit.Customization), "0"],
            [Words.Of(Fit.Gap), "1"], [Words.Of(Fit.Unknown), "2"]], tables[0].Skip(1));
        // Each requirement heading is its code, a dash and its title, taken from the latest
        // version only.
        Assert.Contains("REQ-001 — PO approval, three levels", paras);
        Assert.DoesNotContain("REQ-001 — PO approval", paras);
        // Group headings come from Area. REQ-003 and the uncoded requirement have no Area, so both
        // fall under the closing catch-all heading after Purchase.
        Assert.Equal(["Purchase", L.T("อื่น ๆ")], paras.Where(p => p == "Purchase" || p == L.T("อื่น ๆ")));
        // The table for REQ-001 is found by the newer solution text, then its source row is found
        // by its label.
        var source = tables.Single(t => t.Any(r => r[1].StartsWith("Approval rules for three"))).Single(r => r[0] == L.T("ที่มา"));
        // The source cell joins the meeting title, the short date, the cited time and the
        // curly-quoted quote. InnerText runs these pieces together with no separators.
        Assert.Equal($"Workshop 2 ({newer.Started:d MMM yyyy}) 00:05“three levels please”", source[1]);
    }

    [Fact]
    public void TestCaseWorkbookNumbersTheStepsAndLeavesTheResultsBlank()
    {
        var path = Temp(".xlsx");

        ExcelExport.TestCases([new TestCase("UAT-001-1", "REQ-001", "Approve a PO", ["Open Purchase", "Confirm the order"], "Waits for approval")], path);

        using var doc = SpreadsheetDocument.Open(path, false);
        var rows = Rows(doc, "UAT");
        // Nine columns: five filled from the test case and four result columns left for the
        // tester.
        Assert.Equal(9, rows[0].Length);
        // The steps are numbered from 1 and joined by newlines inside a single cell.
        Assert.Equal(["UAT-001-1", "REQ-001", "Approve a PO", "1. Open Purchase\n2. Confirm the order", "Waits for approval", "", "", "", ""], rows[1]);
    }

    // ---- the AI, through a stand-in of the Messages API --------------------

    [Fact]
    public async Task MinutesSnapTheirTimesToTranscriptLinesAndKeepOnlyValidDatesAndSpeakers()
    {
        // Start must come before the Writer is made, because the SDK reads ANTHROPIC_BASE_URL when
        // its client is created.
        Claude.Start();
        var m = Sample("Workshop 1", new DateTime(2026, 3, 1, 9, 0, 0));
        // LastValue keeps the last progress report so the test can check it once the call returns.
        var written = new LastValue();

        var (minutes, guesses) = await new Writer("test-key", "test-model").MinutesAsync(m, [], "th", written, CancellationToken.None);

        // The stand-in cites each agreeing line two seconds late, in the form of its time.
        Assert.Equal(["ตกลงใช้ approval ของ Odoo", "ตกลงส่ง price list วันศุกร์"], minutes.Decisions.Select(d => d.Text));
        // The server cites 00:07 and 1:02:07, each two seconds after a line starts. Each ref ends
        // up at the start of its line, 5.4 and 3725. The second entry, "soon", is not a time and
        // leaves no ref, so Single holds.
        Assert.Equal([5.4, 3725.0], minutes.Decisions.Select(d => d.Refs.Single().At));
        // The first due date is a valid ISO date and is kept; "next Friday" is not one and becomes
        // empty.
        Assert.Equal(["2026-05-01", ""], minutes.Actions.Select(a => a.Due));
        // The server sends side "us" for every action, which maps to Side.Us.
        Assert.All(minutes.Actions, a => Assert.Equal(Side.Us, a.Side));
        var requirement = minutes.Requirements.Single();
        // The requirement cited at the 00:12 line keeps 12.0 as its time and the line's text as
        // its quote.
        Assert.Equal(("REQ-001", Fit.Gap, 12.0, "ลูกค้าต้องการรายงานภาษีซื้อ"), (requirement.Code, requirement.Fit, requirement.Refs[0].At, requirement.Refs[0].Quote));
        // Only speaker 0 has an unknown side, since speaker 1 is Us. The extra guess for the label
        // "Nobody", which is not in the transcript, is dropped, so one guess remains.
        Assert.Equal([new SpeakerGuess(0, "Somchai", Side.Customer)], guesses);
        Assert.Equal("th", minutes.Language);
        // The progress callback's last value must be above 100 once the three streamed pieces have
        // arrived.
        Assert.True(written.Value > 100);
    }

    [Fact]
    public async Task CorrectionsOutsideTheTranscriptOrChangingNothingAreDropped()
    {
        Claude.Start();
        var m = Sample("Workshop 1", new DateTime(2026, 3, 1, 9, 0, 0));
        m.Transcript[2].Text = "ลูกค้าต้องการรายงานจากโอดู";

        var fixes = await new Writer("test-key", "test-model").CorrectAsync(m, "", CancellationToken.None);

        Assert.Equal([(2, "ลูกค้าต้องการรายงานจากOdoo")], fixes);
    }

    [Fact]
    public async Task TestCasesComeBackForEachRequirementInOrder()
    {
        Claude.Start();
        var (_, newer) = TwoMeetings();

        // The newer meeting has REQ-001 and REQ-003, and the server builds one case for each
        // requirement listed in the prompt.
        var cases = await new Writer("test-key", "test-model").TestCasesAsync(newer.Minutes!.Requirements, "en", CancellationToken.None);

        // Case codes take the part after the last dash of the requirement code, so REQ-003 becomes
        // UAT-003-1.
        Assert.Equal(["UAT-001-1", "UAT-003-1"], cases.Select(c => c.Code));
        Assert.Equal(["REQ-001", "REQ-003"], cases.Select(c => c.Requirement));
        // The first step is "Open" plus the bracketed part of the prompt line, here the app
        // Purchase, and the second is "Do" plus the title.
        Assert.Equal(["Open Purchase", "Do PO approval, three levels"], cases[0].Steps);
        Assert.Equal("Approval rules for three levels", cases[0].Expected);
    }

    [Fact]
    public async Task RefusedQuestionLeavesNoTurnInTheHistory()
    {
        Claude.Start();
        var asker = new Asker("test-key", "test-model", [Sample("Workshop 1", new DateTime(2026, 3, 1, 9, 0, 0))]);

        var first = await asker.AskAsync("What was agreed?", CancellationToken.None);
        var refused = await Assert.ThrowsAsync<UserException>(() => asker.AskAsync("refuse this one", CancellationToken.None));
        var next = await asker.AskAsync("And then?", CancellationToken.None);

        // The reply echoes the question, the first transcript time in the corpus, the roles of
        // every message sent, and whether the corpus block carried cache_control.
        Assert.Equal("What was agreed? [M1 00:00] turns=user cached=True", first);
        // A reply with the stop reason "refusal" becomes a UserException for the caller.
        Assert.Equal(L.T("AI ไม่ตอบคำถามนี้"), refused.Message);
        // The roles user, assistant, user show that the refused question and its missing answer
        // were left out of the history.
        Assert.Equal("And then? [M1 00:00] turns=user,assistant,user cached=True", next);
    }

    [Fact]
    public void CitationsReadMinutesSecondsAndHoursAndKeepTheirPlace()
    {
        // 14:05 is 845 s and 1:02:03 is 3723 s. "[M1 99]" has no colon and "[M1 14:5]" has a
        // one-digit seconds part, so neither counts as a citation.
        const string answer = "PO [M2 14:05], tax [M1 1:02:03], not [M1 99] or [M1 14:5].";

        var cited = Asker.Citations(answer).ToList();

        // M2 maps to index 1, so meeting numbers in the text are one-based and the indexes are
        // zero-based.
        Assert.Equal([(1, 845.0), (0, 3723.0)], cited.Select(c => (c.meetingIndex, c.seconds)));
        // Start and length mark the whole bracketed citation inside the answer, brackets included.
        Assert.Equal(["[M2 14:05]", "[M1 1:02:03]"], cited.Select(c => answer.Substring(c.start, c.length)));
    }

    // ---- helpers -----------------------------------------------------------

    static string Temp(string ext) => Path.Combine(TestData.Root, Guid.NewGuid().ToString("N") + ext);

    /// <summary>A summarized meeting: two speakers (the second named Ann), four lines, one hour in.</summary>
    static Meeting Sample(string title, DateTime started) => new()
    {
        Id = Guid.NewGuid().ToString("N"), Title = title, Started = started, Project = "ERP Phase 1", Seconds = 3730,
        Attendees = [new Attendee { Name = "Ann", Role = "PM", Side = Side.Customer }],
        Speakers = [new Speaker { Id = 0 }, new Speaker { Id = 1, Name = "Ann", Side = Side.Us }],
        Transcript =
        [
            new Utterance { Start = 0, Speaker = 0, Text = "สวัสดีครับ" },
            new Utterance { Start = 5.4, Speaker = 1, Text = "ตกลงใช้ approval ของ Odoo" },
            new Utterance { Start = 12, Speaker = 0, Text = "ลูกค้าต้องการรายงานภาษีซื้อ" },
            new Utterance { Start = 3725, Speaker = 1, Text = "ตกลงส่ง price list วันศุกร์" },
        ],
        Minutes = new Minutes
        {
            Summary = "Purchase approvals were agreed.",
            Decisions = [new Decision { Text = "Use the approvals of Odoo", Refs = [new Ref { At = 5.4 }] }],
            Actions =
            [
                new ActionItem { Task = "Send the price list", Owner = "Ann", Side = Side.Customer, Due = "2026-05-01", Priority = Priority.Must },
                new ActionItem { Task = "Check the taxes" },
            ],
            Requirements =
            [
                new Requirement { Code = "REQ-001", Area = "Purchase", OdooApp = "Purchase", Title = "PO approval", ToBe = "Two levels",
                    Solution = "Approval rules", Fit = Fit.Configuration, Refs = [new Ref { At = 5.4, Quote = "two levels" }] },
            ],
            Questions = [new OpenQuestion { Text = "Which VAT rate?", AskWho = "Ann" }],
        },
    };

    /// <summary>REQ-001 in both meetings, changed in the second; REQ-002 and one without a code only in the first.</summary>
    static (Meeting older, Meeting newer) TwoMeetings()
    {
        var older = Sample("Workshop 1", new DateTime(2026, 3, 1, 9, 0, 0));
        // The older REQ-001 is Standard, so the BRD can show that the superseded version is not
        // counted.
        older.Minutes!.Requirements[0].Fit = Fit.Standard;
        older.Minutes.Requirements.Add(new Requirement { Code = "REQ-002", Area = "Purchase", Title = "Vendor rating", Fit = Fit.Gap });
        // This requirement has no code, no Area and no Fit, and sorts and groups apart from the
        // coded ones.
        older.Minutes.Requirements.Add(new Requirement { Title = "Printed PO layout", IsReport = true });
        var newer = Sample("Workshop 2", new DateTime(2026, 3, 8, 9, 0, 0));
        // REQ-001 is replaced by a changed version with a new title, solution and quote at the
        // same 5.4 s time.
        newer.Minutes!.Requirements[0] = new Requirement
        {
            Code = "REQ-001", Area = "Purchase", OdooApp = "Purchase", Title = "PO approval, three levels", ToBe = "Three levels",
            Solution = "Approval rules for three levels", Fit = Fit.Configuration, Status = ReqStatus.Changed, Previous = "REQ-001",
            Refs = [new Ref { At = 5.4, Quote = "three levels please" }],
        };
        // REQ-003 has an OdooApp but no Area and no Fit, so it counts as Unknown and lands under
        // the catch-all group.
        newer.Minutes.Requirements.Add(new Requirement { Code = "REQ-003", OdooApp = "Accounting", Title = "Tax report", ToBe = "Monthly" });
        // Removing the second action leaves the older meeting with one action, which gives the
        // four rows in the actions sheet.
        older.Minutes.Actions.RemoveAt(1);
        return (older, newer);
    }

    /// <summary>The body's paragraphs and its tables as rows of cell texts.</summary>
    static (List<string> paras, List<List<string[]>> tables) ReadWord(string path)
    {
        using var doc = WordprocessingDocument.Open(path, false);
        var body = doc.MainDocumentPart!.Document!.Body!;
        // Only direct children of the body are read, and the paragraph list skips empty ones while
        // the table cells keep their empty text.
        return (body.Elements<W.Paragraph>().Select(p => p.InnerText).Where(t => t.Length > 0).ToList(),
            body.Elements<W.Table>().Select(t => t.Elements<W.TableRow>()
                .Select(r => r.Elements<W.TableCell>().Select(c => c.InnerText).ToArray()).ToList()).ToList());
    }

    static List<string[]> Rows(SpreadsheetDocument doc, string sheet)
    {
        var wb = doc.WorkbookPart!;
        // The sheet is found by name and its relationship id resolves to the worksheet part;
        // Single throws if no sheet has that name.
        var part = (WorksheetPart)wb.GetPartById(wb.Workbook!.Sheets!.Elements<Sheet>().Single(s => s.Name == sheet).Id!);
        return part.Worksheet!.GetFirstChild<SheetData>()!.Elements<Row>()
            .Select(r => r.Elements<Cell>().Select(c => c.InnerText).ToArray()).ToList();
    }

    /// <summary>
    /// Progress&lt;T&gt; would call its handler later through the synchronization context. This
    /// class stores the value at once, so it is set by the time the await returns.
    /// </summary>
    sealed class LastValue : IProgress<int>
    {
        public int Value;
        public void Report(int value) => Value = value;
    }

    /// <summary>
    /// The Messages API on 127.0.0.1, reached through ANTHROPIC_BASE_URL, which the SDK reads when a
    /// client is made. Each answer is worked out from the request: streamed minutes, fixes and test
    /// cases for the Writer, a JSON message for the Asker.
    /// </summary>
    static class Claude
    {
        /// <summary>
        /// Lazy builds the listener only once, however many tests call Start.
        /// </summary>
        static readonly Lazy<HttpListener> listener = new(() =>
        {
            // Binding a TcpListener to port 0 makes the operating system pick a free port, which
            // is then released and handed to HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var l = new HttpListener();
            l.Prefixes.Add($"http://127.0.0.1:{port}/");
            l.Start();
            // The variable is set only after the listener is running, so any client made
            // afterwards reaches a server that is already answering.
            Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", $"http://127.0.0.1:{port}");
            // The accept loop never ends, and each request is answered on its own task, so
            // parallel test classes are not served one at a time.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var ctx = await l.GetContextAsync();
                    _ = Task.Run(() => Answer(ctx));
                }
            });
            return l;
        });

        public static void Start() => _ = listener.Value;

        static void Answer(HttpListenerContext ctx)
        {
            // The request body is the JSON the SDK sent. Its last message's content may be a plain
            // string or an array of blocks, and Text handles both.
            var request = JsonNode.Parse(new StreamReader(ctx.Request.InputStream).ReadToEnd())!;
            var messages = request["messages"]!.AsArray();
            var content = Text(messages[^1]!["content"]!);
            string body;
            // Streamed requests come from the Writer; a plain request comes from the Asker.
            if (request["stream"]?.GetValue<bool>() == true)
            {
                // A "<lines>" tag marks a correction request, and a prompt starting with
                // "Requirements:" marks test cases; anything else is taken as minutes.
                var json = content.Contains("<lines>") ? Fixes(content) : content.StartsWith("Requirements:") ? Cases(content) : Minutes(content);
                // Three pieces, so the text is put together from several deltas.
                var third = json.Length / 3;
                var events = new List<(string, object)>
                {
                    ("message_start", new { type = "message_start", message = Message([], null) }),
                    ("content_block_start", new { type = "content_block_start", index = 0, content_block = new { type = "text", text = "" } }),
                };
                // With a reply 10 characters long, third is 3 and the pieces are 0–3, 3–6 and
                // 6–10, so the last piece takes the remainder.
                events.AddRange(new[] { json[..third], json[third..(2 * third)], json[(2 * third)..] }.Select(piece =>
                    ("content_block_delta", (object)new { type = "content_block_delta", index = 0, delta = new { type = "text_delta", text = piece } })));
                events.Add(("content_block_stop", new { type = "content_block_stop", index = 0 }));
                events.Add(("message_delta", new { type = "message_delta", delta = new { stop_reason = "end_turn", stop_sequence = (string?)null }, usage = new { output_tokens = 10 } }));
                events.Add(("message_stop", new { type = "message_stop" }));
                // Each event is written as an "event:" line and a "data:" line, followed by a
                // blank line.
                body = string.Concat(events.Select(e => $"event: {e.Item1}\ndata: {JsonSerializer.Serialize(e.Item2)}\n\n"));
                ctx.Response.ContentType = "text/event-stream";
            }
            else
            {
                // The first block of the first message holds the meeting corpus. The first [mm:ss]
                // after "<transcript>" in it becomes the cited time, 00:00 for Sample.
                var first = messages[0]!["content"]!.AsArray();
                var corpus = first[0]!["text"]!.GetValue<string>();
                var at = Regex.Match(corpus[corpus.IndexOf("<transcript>")..], @"\[(\d{2}:\d{2})\]").Groups[1].Value;
                var question = messages[^1]!["content"]!.AsArray()[^1]!["text"]!.GetValue<string>();
                var turns = string.Join(",", messages.Select(x => x!["role"]!.GetValue<string>()));
                // A question containing "refuse" gets a message with no content blocks and the
                // stop reason "refusal".
                body = question.Contains("refuse")
                    ? JsonSerializer.Serialize(Message([], "refusal"))
                    : JsonSerializer.Serialize(Message([new { type = "text", text = $"{question} [M1 {at}] turns={turns} cached={first[0]!["cache_control"] != null}" }], "end_turn"));
                ctx.Response.ContentType = "application/json";
            }
            var bytes = Encoding.UTF8.GetBytes(body);
            // The length is set before writing, so the response is sent with a fixed length rather
            // than chunked.
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes);
            ctx.Response.Close();
        }

        static object Message(object[] content, string? stop) => new
        {
            id = "msg_test", type = "message", role = "assistant", model = "test-model", content,
            stop_reason = stop, stop_sequence = (string?)null, usage = new { input_tokens = 10, output_tokens = 10 },
        };

        /// <summary>
        /// Text blocks are joined with newlines so the regexes below can match line by line.
        /// </summary>
        static string Text(JsonNode content) => content is JsonArray blocks
            ? string.Join("\n", blocks.Select(b => b!["text"]!.GetValue<string>()))
            : content.GetValue<string>();

        /// <summary>Agreeing lines become decisions and actions cited two seconds late; wishes become requirements.</summary>
        static string Minutes(string content)
        {
            // Each match is one "[time] speaker: text" line, with the time, speaker and text in
            // groups 1 to 3.
            var lines = Regex.Matches(content, @"^\[([\d:]+)\] ([^:\n]+): (.*)$", RegexOptions.Multiline);
            var agreed = lines.Where(l => l.Groups[3].Value.StartsWith("ตกลง")).ToList();
            // Late folds the time's parts in base 60 and adds 2: "00:05" becomes 5, then 7, then
            // "00:07" through Meeting.Clock.
            string Late(string time) => Meeting.Clock(time.Split(':').Aggregate(0, (s, p) => s * 60 + int.Parse(p)) + 2);
            return JsonSerializer.Serialize(new
            {
                summary = $"{lines.Count} lines", agenda = Array.Empty<string>(), topics = Array.Empty<object>(),
                decisions = agreed.Select(l => new { text = l.Groups[3].Value, times = new[] { Late(l.Groups[1].Value), "soon" } }),
                actions = agreed.Select((l, i) => new
                {
                    task = l.Groups[3].Value, owner = l.Groups[2].Value, side = "us", due = i == 0 ? "2026-05-01" : "next Friday",
                    priority = "must", times = new[] { l.Groups[1].Value },
                }),
                requirements = lines.Where(l => l.Groups[3].Value.Contains("ต้องการ")).Select((l, i) => new
                {
                    code = $"REQ-{i + 1:000}", area = "", odoo_app = "", title = l.Groups[3].Value, as_is = "", to_be = "", fit = "gap",
                    solution = "", priority = "should", is_report = false, status = "new", previous_code = "", change = "",
                    quote = l.Groups[3].Value, times = new[] { l.Groups[1].Value },
                }),
                questions = Array.Empty<object>(), risks = Array.Empty<string>(), next_meeting = "",
                // Every speaker of unknown side is named; a label not in the transcript is guessed too.
                speaker_names = Regex.Matches(content, @"(?:^Speakers in the transcript: |; )([^;=\n]+) = side unknown", RegexOptions.Multiline)
                    .Select(s => new { speaker = s.Groups[1].Value, name = "Somchai", side = "customer" })
                    .Append(new { speaker = "Nobody", name = "Nok", side = "us" }),
            });
        }

        /// <summary>Fixes "โอดู" on every line, and adds fixes past the end, before the start, of nothing and to nothing.</summary>
        static string Fixes(string content)
        {
            // Correction prompts list lines as an index, a tab and the text.
            var lines = Regex.Matches(content, @"^(\d+)\t(.*)$", RegexOptions.Multiline);
            var fixes = lines.Where(l => l.Groups[2].Value.Contains("โอดู"))
                .Select(l => new { line = int.Parse(l.Groups[1].Value), text = l.Groups[2].Value.Replace("โอดู", "Odoo") })
                .Concat([new { line = lines.Count, text = "past the end" }, new { line = -1, text = "before the start" },
                    new { line = 0, text = lines[0].Groups[2].Value }, new { line = 1, text = "" }]);
            return JsonSerializer.Serialize(new { fixes });
        }

        /// <summary>One case per listed requirement, numbered after its code.</summary>
        static string Cases(string content) => JsonSerializer.Serialize(new
        {
            cases = Regex.Matches(content, @"^- (\S+) \[([^\]]*)\] (.*?)\. To-Be: (.*?)\. Solution: (.*?)\. Fit:", RegexOptions.Multiline)
                .Select(r => new
                {
                    code = $"UAT-{r.Groups[1].Value.Split('-')[^1]}-1", requirement = r.Groups[1].Value, title = r.Groups[3].Value,
                    steps = new[] { "Open " + r.Groups[2].Value, "Do " + r.Groups[3].Value }, expected = r.Groups[5].Value,
                }),
        });
    }
}
