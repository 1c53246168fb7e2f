/*
 * Builds Word .docx files with the OpenXML SDK: a meeting report from one meeting's minutes, and a
 * requirements document merged from the requirement items of several meetings. Each public export
 * calls Write, which creates the package and hands a Doc wrapper around the empty body to a
 * callback. The callback appends headings, text, bullets and tables in reading order, and Write
 * then adds the A4 page settings and saves. Every paragraph goes through Para, so font, size and
 * spacing stay uniform. Register picks the newest version of each requirement code and is public,
 * so it can also be used on its own.
 */
using System.Globalization;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using IxveLix.Meetings;
using Wordprocessing = DocumentFormat.OpenXml.Wordprocessing;

namespace IxveLix.Export;

/// <summary>
/// ส่งออกรายงาน / BRD เป็นไฟล์ Word ผ่าน OpenXML SDK โดยตรง — ไม่ต้องติดตั้ง
/// Word, LibreOffice หรือยิง API ฟอนต์ใช้ Leelawadee UI ซึ่งมากับ Windows
/// และรองรับไทยครบ
/// </summary>
internal static class WordExport
{
    /// <summary>
    /// One face is set for the ASCII, high-ANSI, complex-script and East Asian slots, so Thai text,
    /// which Word handles as complex script, renders in the same font as Latin text.
    /// </summary>
    const string Font = "Leelawadee UI";

    #region paragraphs

    /// <summary>
    /// Builds a paragraph holding a single run. size is in half-points, so 21 gives 10.5 pt.
    /// before, after and indent are in twentieths of a point, so 360 is a quarter inch. color is a
    /// hex RGB string without '#'.
    /// </summary>
    static Paragraph Para(string text, bool bold, int size, int before, int after,
        string? color = null, int indent = 0)
    {
        // Bold and colour elements are added only when asked for, and the size is written to both
        // the normal and complex-script slots so Thai text follows it. Preserve keeps leading and
        // repeated spaces, such as the two after a bullet sign.
        var run = new Run(
            new RunProperties(
                new RunFonts { Ascii = Font, HighAnsi = Font, ComplexScript = Font, EastAsia = Font },
                bold ? new Bold() : null,
                bold ? new BoldComplexScript() : null,
                color is null ? null : new Color { Val = color },
                new FontSize { Val = size.ToString(CultureInfo.InvariantCulture) },
                new FontSizeComplexScript { Val = size.ToString(CultureInfo.InvariantCulture) }),
            new Text(text) { Space = SpaceProcessingModeValues.Preserve });

        var props = new ParagraphProperties(
            new SpacingBetweenLines { Before = before.ToString(CultureInfo.InvariantCulture), After = after.ToString(CultureInfo.InvariantCulture) });
        // Zero or negative indent adds no Indentation element, so ordinary paragraphs carry only
        // spacing.
        if (indent > 0) props.Append(new Indentation { Left = indent.ToString(CultureInfo.InvariantCulture) });

        return new Paragraph(props, run);
    }

    #endregion

    /// <summary>สร้าง Wordprocessing ด้วย body ที่ได้จาก <paramref name="fill"/></summary>
    static void Write(string path, Action<Doc> fill)
    {
        // The using declaration closes the package when the method returns, after the document has
        // been saved.
        using var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var main = doc.AddMainDocumentPart();
        var body = new Body();
        main.Document = new Wordprocessing.Document(body);

        var d = new Doc(body);
        // fill runs before the section properties are appended, so sectPr ends up as the body's
        // last child, where the schema expects it.
        fill(d);

        // หน้ากระดาษ A4, ขอบ 2 ซม.
        body.Append(new SectionProperties(
            new PageSize { Width = 11906, Height = 16838 },
            new PageMargin { Top = 1134, Bottom = 1134, Left = 1134, Right = 1134,
                             Header = 567, Footer = 567, Gutter = 0 }));

        main.Document.Save();
    }

    #region meeting report

    /// <summary>
    /// Writes the report for one meeting to path. It throws a UserException before any file is
    /// created when the meeting has no minutes. Optional sections appear only when they have
    /// content. The title, details table, sign-off block and credit line are always written, and
    /// withTranscript adds the transcript appendix.
    /// </summary>
    public static void Minutes(Meeting m, string path, bool withTranscript)
    {
        var mn = m.Minutes ?? throw new UserException(L.T("ยังไม่มีสรุปการประชุม — กด \"สรุปด้วย AI\" ก่อน"), null);
        var s = Settings.Current;

        Write(path, d =>
        {
            d.Heading(L.T("รายงานการประชุม"), 0);
            d.Text(m.Title, bold: true, size: 26);

            // Detail rows with an empty value are dropped. Duration is whole minutes, rounded half
            // to even, so 2730 seconds gives 45.5, which becomes 46. The widths add up to 9600
            // twips, just inside the 9638 left between the 2 cm margins on A4, as do those of the
            // other full-width tables.
            d.Table([L.T("หัวข้อ"), L.T("รายละเอียด")],
                new[]
                {
                    new[] { L.T("วันที่และเวลา"), $"{m.Started:d MMMM yyyy HH:mm} {L.F("({0} นาที)", Math.Round(m.Seconds / 60.0))}" },
                    new[] { L.T("ลูกค้า"), m.Customer },
                    new[] { L.T("โปรเจกต์"), m.Project },
                    new[] { L.T("สถานที่"), m.Location },
                    new[] { L.T("ประเภทการประชุม"), Words.Of(m.Kind) },
                    new[] { L.T("ผู้จดบันทึก"), string.Join(" — ", new[] { s.Author, s.Company }.Where(x => x.Length > 0)) },
                }.Where(r => r[1].Length > 0).ToArray(),
                new[] { 2600, 7000 });

            // Recorded attendees take precedence. Only when there are none does the list fall back
            // to speakers, and unnamed speakers are skipped. Role and side are appended only when
            // set.
            var att = m.Attendees.Count > 0
                ? m.Attendees.Select(a => a.Name + (a.Role.Length > 0 ? " — " + a.Role : "")
                    + (a.Side != Side.Unknown ? " (" + Words.Of(a.Side) + ")" : ""))
                : m.Speakers.Where(sp => sp.Name.Length > 0)
                    .Select(sp => sp.Name + (sp.Side != Side.Unknown ? " (" + Words.Of(sp.Side) + ")" : ""));
            if (att.Any())
            {
                d.Heading(L.T("ผู้เข้าประชุม"), 2);
                d.Bullets(att);
            }

            if (mn.Summary.Length > 0)
            {
                d.Heading(L.T("สรุป"), 1);
                d.Text(mn.Summary);
            }

            if (mn.Agenda.Count > 0)
            {
                d.Heading(L.T("วาระการประชุม"), 1);
                // Agenda items are numbered inside the bullet text, starting at 1.
                d.Bullets(mn.Agenda.Select((a, i) => $"{i + 1}. {a}"));
            }

            if (mn.Topics.Count > 0)
            {
                d.Heading(L.T("เรื่องที่หารือ"), 1);
                foreach (var t in mn.Topics)
                {
                    // Each topic title is written in bold with its points as bullets below it.
                    // Referenced times are bracketed after the title only when the topic has
                    // references.
                    d.Text(t.Title + (t.Refs.Count > 0 ? "  [" + Words.Times(t.Refs) + "]" : ""), bold: true);
                    d.Bullets(t.Points);
                }
            }

            if (mn.Decisions.Count > 0)
            {
                d.Heading(L.T("มติที่ประชุม"), 1);
                // Row numbers are 1-based and formatted invariantly so they never pick up culture
                // digits.
                d.Table(["#", L.T("มติ"), L.T("เวลาในบันทึกเสียง")],
                    mn.Decisions.Select((x, i) => new[] { (i + 1).ToString(CultureInfo.InvariantCulture), x.Text, Words.Times(x.Refs) }).ToArray(),
                    new[] { 500, 7300, 1800 });
            }

            if (mn.Actions.Count > 0)
            {
                d.Heading(L.T("งานที่ต้องทำ"), 1);
                d.Table(["#", L.T("งาน"), L.T("ผู้รับผิดชอบ"), L.T("กำหนดเสร็จ"), L.T("ความสำคัญ")],
                    mn.Actions.Select((a, i) => new[]
                    {
                        (i + 1).ToString(CultureInfo.InvariantCulture), a.Task,
                        a.Owner + (a.Side != Side.Unknown ? " (" + Words.Of(a.Side) + ")" : ""),
                        a.Due, Words.Of(a.Priority),
                    }).ToArray(),
                    new[] { 500, 4900, 2100, 1200, 900 });
            }

            if (mn.Requirements.Count > 0)
            {
                d.Heading(L.T("ความต้องการ (Requirements)"), 1);
                // Multi-line values are joined with \n, and Row turns each line into its own
                // paragraph. The code cell gets a status note, with the previous code when one is
                // set, unless the status is New. Priority is added under the fit only when it is
                // known.
                d.Table([L.T("รหัส"), L.T("ด้าน / แอป Odoo"), L.T("ความต้องการ"), L.T("แนวทาง"), L.T("ประเภท")],
                    mn.Requirements.Select(r => new[]
                    {
                        r.Code + (r.Status != ReqStatus.New ? "\n(" + Words.Of(r.Status) + (r.Previous.Length > 0 ? " " + r.Previous : "") + ")" : ""),
                        r.Area + "\n" + r.OdooApp,
                        r.Title + (r.ToBe.Length > 0 ? "\n" + r.ToBe : "") + (r.Change.Length > 0 ? "\n" + L.F("เปลี่ยน: {0}", r.Change) : ""),
                        r.Solution,
                        Words.Of(r.Fit) + (r.Priority != Priority.Unknown ? "\n" + Words.Of(r.Priority) : ""),
                    }).ToArray(),
                    new[] { 1100, 1700, 3700, 2000, 1100 });
            }

            if (mn.Questions.Count > 0)
            {
                d.Heading(L.T("คำถามที่ยังค้าง"), 1);
                d.Bullets(mn.Questions.Select(q => q.Text + (q.AskWho.Length > 0 ? " — " + L.F("ถาม {0}", q.AskWho) : "")));
            }

            if (mn.Risks.Count > 0)
            {
                d.Heading(L.T("ความเสี่ยงและข้อควรระวัง"), 1);
                d.Bullets(mn.Risks);
            }

            if (mn.NextMeeting.Length > 0)
            {
                d.Heading(L.T("การประชุมครั้งต่อไป"), 1);
                d.Text(mn.NextMeeting);
            }

            // The sign-off section is written even when every optional section is empty. It has
            // one customer row and one provider row, named by the company setting or a fallback
            // label, with blank cells left for signing.
            d.Heading(L.T("การรับรองรายงานการประชุม"), 1);
            d.Text(L.T("ขอให้ผู้เข้าประชุมตรวจรายงานและแจ้งแก้ไขภายใน 3 วันทำการ หากไม่มีการแจ้ง ถือว่ารับรองรายงานนี้"));
            d.Table([L.T("ฝ่าย"), L.T("ชื่อ"), L.T("ลงชื่อ"), L.T("วันที่")],
                [[L.T("ลูกค้า"), "", "", ""], [s.Company.Length > 0 ? s.Company : L.T("ผู้ให้บริการ"), "", "", ""]],
                new[] { 2000, 3200, 2800, 1600 });

            // Size 16 (8 pt) in grey keeps this provenance line visually secondary.
            d.Text(L.F("จัดทำด้วย {0} — ถอดเสียงด้วย {1}, สรุปด้วย AI ({2}) และตรวจทานโดยผู้จดบันทึก",
                "GarnoTra Meeting Assistant", m.Engine, mn.Model), size: 16, color: "6B7280");
            if (m.Consent is not null)
            {
                d.Text(L.F("แจ้งผู้เข้าประชุมเรื่องการบันทึกเสียงแล้ว เมื่อ {0:HH:mm} โดย {1}",
                    m.Consent.At, m.Consent.By), size: 16, color: "6B7280");
            }

            // Each utterance becomes one 9.5 pt paragraph with its clock-formatted start time and
            // the speaker's name.
            if (withTranscript && m.Transcript.Count > 0)
            {
                d.Heading(L.T("ภาคผนวก: ข้อความถอดเสียง"), 1);
                foreach (var u in m.Transcript)
                    d.Text($"[{Meeting.Clock(u.Start)}] {m.SpeakerName(u.Speaker)}: {u.Text}", size: 19);
            }
        });
    }

    #endregion

    #region BRD — เอกสารความต้องการธุรกิจรวมหลายการประชุม

    /// <summary>
    /// เรียงรายการสำหรับ BRD — เรียงตามเวลาเริ่มประชุม แล้วแต่ละรหัสเอาเฉพาะ
    /// รายการจากการประชุมล่าสุด (รายการที่ไม่มีรหัสเก็บไว้ทุกรายการ)
    /// จากนั้นเรียงตามรหัส
    /// </summary>
    public static List<(Meeting m, Requirement r)> Register(
        IReadOnlyList<(Meeting m, Requirement r)> items)
        => items.OrderBy(i => i.m.Started)
            .GroupBy(i => i.r.Code.Length > 0 ? i.r.Code : Guid.NewGuid().ToString())
            .Select(g => g.Last())
            .OrderBy(i => i.r.Code, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Writes a requirements document for one project from items collected across meetings, grouped
    /// into sections by area.
    /// </summary>
    public static void Brd(string project, IReadOnlyList<(Meeting m, Requirement r)> items, string path)
    {
        // Register sorts by meeting start and keeps the last item per code. If code R-01 appears
        // in an earlier and a later meeting, only the later version survives. Items without a code
        // each get a fresh Guid key, so all of them are kept. The result is sorted by ordinal
        // code, which puts code-less items first.
        var latest = Register(items);

        Write(path, d =>
        {
            d.Heading(L.T("เอกสารความต้องการทางธุรกิจ (BRD)"), 0);
            d.Text(project, bold: true, size: 26);
            // The meeting count uses all items, not only the kept ones, so a meeting whose items
            // were all superseded still counts. The date is the current local time.
            d.Text(L.F("จัดทำเมื่อ {0:d MMMM yyyy} จากการประชุม {1} ครั้ง",
                DateTime.Now, items.Select(i => i.m.Id).Distinct().Count()),
                size: 21, color: "6B7280");

            d.Heading(L.T("สรุปตามประเภท"), 1);
            // Every Fit value gets a row, including values with a zero count. Counts come from the
            // deduplicated list.
            d.Table([L.T("ประเภท"), L.T("จำนวน")],
                Enum.GetValues<Fit>().Select(f => new[] { Words.Of(f), latest.Count(x => x.r.Fit == f).ToString(CultureInfo.InvariantCulture) }).ToArray(),
                new[] { 5000, 2000 });

            // A blank area is gathered under one fallback heading. Areas sort with the default
            // string comparer, and items within an area sort by ordinal code.
            foreach (var area in latest.GroupBy(x => x.r.Area.Length > 0 ? x.r.Area : L.T("อื่น ๆ"))
                .OrderBy(g => g.Key))
            {
                d.Heading(area.Key, 1);
                foreach (var (m, r) in area.OrderBy(x => x.r.Code, StringComparer.Ordinal))
                {
                    d.Text(r.Code + " — " + r.Title, bold: true);
                    // Rows whose value is blank or whitespace-only are dropped. The source row
                    // names the meeting, its date and the referenced times, and adds the first
                    // reference's quote on a new line when it has one.
                    d.Table([L.T("หัวข้อ"), L.T("รายละเอียด")],
                        new[]
                        {
                            new[] { L.T("แอป Odoo"), r.OdooApp },
                            new[] { L.T("ปัจจุบัน (As-Is)"), r.AsIs },
                            new[] { L.T("ที่ต้องการ (To-Be)"), r.ToBe },
                            new[] { L.T("แนวทาง"), r.Solution },
                            new[] { L.T("ประเภท / ความสำคัญ"), Words.Of(r.Fit) + " / " + Words.Of(r.Priority) },
                            new[] { L.T("ที่มา"), $"{m.Title} ({m.Started:d MMM yyyy}) " + Words.Times(r.Refs)
                                + (r.Refs.FirstOrDefault()?.Quote is { Length: > 0 } quote ? "\n“" + quote + "”" : "") },
                            new[] { L.T("การเปลี่ยนแปลง"), r.Change },
                        }.Where(x => x[1].Trim().Length > 0).ToArray(),
                        new[] { 2400, 7200 });
                }
            }
        });
    }

    #endregion

    /// <summary>ตัวช่วยเติมหัวข้อ ข้อความ รายการ และตารางลงใน Body ของเอกสาร</summary>
    private sealed class Doc(Body body)
    {
        /// <summary>
        /// Level 0 is the title: 18 pt, dark blue, with no space before. Level 1 is 14 pt and any
        /// other level is 12 pt, both dark grey with 12 pt before. These are direct-formatted bold
        /// paragraphs, not Word heading styles.
        /// </summary>
        public void Heading(string text, int level = 1)
        {
            body.Append(Para(text, bold: true, size: level == 0 ? 36 : level == 1 ? 28 : 24,
                before: level == 0 ? 0 : 240, after: 80, color: level == 0 ? "1F3A8A" : "1F2937"));
        }

        public void Text(string text, bool bold = false, string? color = null, int size = 21)
            => body.Append(Para(text, bold, size, 0, 60, color));

        /// <summary>
        /// The bullet is plain text, not a numbering definition. An empty sequence adds nothing.
        /// </summary>
        public void Bullets(IEnumerable<string> items)
        {
            foreach (var it in items)
                body.Append(Para("•  " + it, false, 21, 0, 40, null, indent: 360));
        }

        /// <summary>
        /// The table spans the full text width, since 5000 fiftieths of a percent is 100%, with
        /// half-point grey borders. Fixed layout keeps the given twip widths instead of fitting
        /// columns to their content. Row reads widths[i] for each cell, so a row needs no more
        /// cells than widths has entries.
        /// </summary>
        public void Table(string[] header, IEnumerable<string[]> rows, int[] widths)
        {
            var tbl = new Wordprocessing.Table(
                new TableProperties(
                    new TableWidth { Width = "5000", Type = TableWidthUnitValues.Pct },
                    new TableBorders(
                        new TopBorder { Val = BorderValues.Single, Size = 4, Color = "BFC5D2" },
                        new LeftBorder { Val = BorderValues.Single, Size = 4, Color = "BFC5D2" },
                        new BottomBorder { Val = BorderValues.Single, Size = 4, Color = "BFC5D2" },
                        new RightBorder { Val = BorderValues.Single, Size = 4, Color = "BFC5D2" },
                        new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4, Color = "BFC5D2" },
                        new InsideVerticalBorder { Val = BorderValues.Single, Size = 4, Color = "BFC5D2" }),
                    new TableLayout { Type = TableLayoutValues.Fixed }),
                new TableGrid(widths.Select(w => new GridColumn { Width = w.ToString(CultureInfo.InvariantCulture) })));

            tbl.Append(Row(header, widths, head: true));
            foreach (var r in rows) tbl.Append(Row(r, widths, head: false));

            body.Append(tbl);
            // ย่อหน้าเว้นหลังตาราง — Word ต้องการให้หลัง Table มี paragraph คั่น
            body.Append(Para("", false, 8, 0, 60));
        }

        static Wordprocessing.TableRow Row(string[] cells, int[] widths, bool head)
        {
            var tr = new Wordprocessing.TableRow();
            // TableHeader makes Word repeat this row at the top of every page the table runs onto.
            if (head) tr.Append(new TableRowProperties(new TableHeader()));
            for (var i = 0; i < cells.Length; i++)
            {
                var cell = new Wordprocessing.TableCell(
                    new TableCellProperties(new TableCellWidth
                        { Width = widths[i].ToString(CultureInfo.InvariantCulture), Type = TableWidthUnitValues.Dxa }));
                // Header cells get a light blue fill, and Para's bold flag makes their text bold.
                if (head) cell.TableCellProperties!.Append(new Shading
                    { Val = ShadingPatternValues.Clear, Color = "auto", Fill = "E8EEFC" });
                // A null cell is written as empty. Splitting on \n gives one 9.5 pt paragraph per
                // line, so every cell holds at least one paragraph.
                foreach (var line in (cells[i] ?? "").Split('\n'))
                    cell.Append(Para(line, head, 19, 20, 20));
                tr.Append(cell);
            }
            return tr;
        }
    }
}
