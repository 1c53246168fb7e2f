/*
 * Builds .xlsx workbooks with the OpenXML SDK. Write creates the package, the workbook and one
 * shared stylesheet, hands a Book to a callback that adds the sheets, then saves. TestCases fills
 * one UAT sheet; Minutes fills four sheets from meetings that have minutes. Book numbers sheets in
 * call order and writes every cell as an inline string, using style 1 for the header and style 2
 * for the data. Each sheet freezes its header row and gets an autofilter once it has data rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using IxveLix.Ai;
using IxveLix.Meetings;

namespace IxveLix.Export;

/// <summary>Excel — สมุดทดสอบ (UAT): แผ่น Fit-Gap, งานที่ต้องทำ, มติ, คำถามค้าง</summary>
internal static class ExcelExport
{
    /// <summary>
    /// The callback runs before Workbook.Save, so every sheet it appends is saved; disposing doc at
    /// the end of the using writes the package to path.
    /// </summary>
    private static void Write(string path, Action<Book> fill)
    {
        using var doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);
        var wb = doc.AddWorkbookPart();
        wb.Workbook = new Workbook(new Sheets());

        var st = wb.AddNewPart<WorkbookStylesPart>();
        // Cell format 1 uses bold font 1 with solid fill 2; format 2 only wraps and top-aligns.
        // Fills 0 and 1 are the None and Gray125 entries spreadsheet apps expect at those
        // positions, so the header fill must stay at index 2.
        st.Stylesheet = new Stylesheet(
            new Fonts(new Font(new FontSize { Val = 11 }, new FontName { Val = "Leelawadee UI" }),
                new Font(new Bold(), new FontSize { Val = 11 }, new FontName { Val = "Leelawadee UI" })), // 1 = หัว
            new Fills(new Fill(new PatternFill { PatternType = PatternValues.None }),
                new Fill(new PatternFill { PatternType = PatternValues.Gray125 }),
                new Fill(new PatternFill(new ForegroundColor { Rgb = "FFE8EEFC" }) { PatternType = PatternValues.Solid })),
            new Borders(new Border()),
            new CellFormats(
                new CellFormat(),
                new CellFormat(new Alignment { Vertical = VerticalAlignmentValues.Top, WrapText = true })
                { FontId = 1, FillId = 2, ApplyFont = true, ApplyFill = true, ApplyAlignment = true },
                new CellFormat(new Alignment { Vertical = VerticalAlignmentValues.Top, WrapText = true })
                { ApplyAlignment = true }));

        fill(new Book(doc));
        wb.Workbook.Save();
    }

    /// <summary>ไฟล์ Excel — สมุดทดสอบ (UAT) แยกตาม Requirement</summary>
    public static void TestCases(IReadOnlyList<TestCase> cases, string path)
    {
        Write(path, b =>
        {
            // Steps become numbered lines, e.g. ["Open","Save"] becomes "1. Open\n2. Save", which
            // the wrap style shows on separate lines. The four result columns stay empty for
            // testers.
            b.Sheet("UAT", [L.T("รหัส"), L.T("Requirement"), L.T("หัวข้อทดสอบ"), L.T("ขั้นตอน"), L.T("ผลที่คาดหวัง"),
                            L.T("ผลทดสอบ (ผ่าน/ไม่ผ่าน)"), L.T("ผู้ทดสอบ"), L.T("วันที่"), L.T("หมายเหตุ")],
                cases.Select(c => new[] { c.Code, c.Requirement, c.Title,
                    string.Join("\n", c.Steps.Select((s, i) => $"{i + 1}. {s}")),
                    c.Expected, "", "", "", "" }),
                [12, 12, 30, 60, 40, 16, 14, 12, 24]);
        });
    }

    public static void Minutes(IReadOnlyList<Meeting> meetings, string path)
    {
        // Each requirement is paired with its meeting, skipping meetings without minutes, and the
        // list goes to WordExport.Register, whose result supplies the Fit-Gap rows.
        var reqs = WordExport.Register(
            meetings.Where(m => m.Minutes != null)
                .SelectMany(m => m.Minutes!.Requirements.Select(r => (m, r))).ToList());

        Write(path, b =>
        {
            // The report column shows ✓ only when IsReport is true, and the quote comes from the
            // first reference or is empty when there are none.
            b.Sheet("Fit-Gap",
                [L.T("รหัส"), L.T("สถานะ"), L.T("ด้าน"), L.T("แอป Odoo"), L.T("ความต้องการ"), L.T("ปัจจุบัน (As-Is)"),
                    L.T("ที่ต้องการ (To-Be)"), L.T("แนวทาง"), L.T("ประเภท"), L.T("ความสำคัญ"), L.T("แบบฟอร์ม/รายงาน"),
                    L.T("การประชุม"), L.T("เวลา"), L.T("คำพูดลูกค้า")],
                reqs.Select(x => new[]
                {
                    x.r.Code, Words.Of(x.r.Status), x.r.Area, x.r.OdooApp, x.r.Title,
                    x.r.AsIs, x.r.ToBe, x.r.Solution, Words.Of(x.r.Fit), Words.Of(x.r.Priority),
                    x.r.IsReport ? "✓" : "", x.m.Title,
                    Words.Times(x.r.Refs), x.r.Refs.FirstOrDefault()?.Quote ?? "",
                }),
                [10, 9, 14, 16, 34, 30, 30, 30, 12, 10, 10, 24, 10, 30]);

            // This sheet and the next two add one row per action, decision or question, and only
            // for meetings with minutes.
            b.Sheet(L.T("งานที่ต้องทำ"),
                [L.T("การประชุม"), L.T("งาน"), L.T("ผู้รับผิดชอบ"), L.T("ฝ่าย"), L.T("กำหนดเสร็จ"),
                    L.T("ความสำคัญ"), L.T("เวลา")],
                meetings.Where(m => m.Minutes != null).SelectMany(m =>
                    m.Minutes!.Actions.Select(a => new[]
                    {
                        m.Title, a.Task, a.Owner, Words.Of(a.Side), a.Due, Words.Of(a.Priority),
                        Words.Times(a.Refs),
                    })),
                [24, 50, 18, 10, 12, 10, 10]);

            b.Sheet(L.T("มติ"),
                [L.T("การประชุม"), L.T("มติ"), L.T("เวลา")],
                meetings.Where(m => m.Minutes != null).SelectMany(m =>
                    m.Minutes!.Decisions.Select(x => new[] { m.Title, x.Text, Words.Times(x.Refs) })),
                [24, 70, 10]);

            b.Sheet(L.T("คำถามค้าง"),
                [L.T("การประชุม"), L.T("คำถาม"), L.T("ถามใคร"), L.T("เวลา")],
                meetings.Where(m => m.Minutes != null).SelectMany(m =>
                    m.Minutes!.Questions.Select(q => new[] { m.Title, q.Text, q.AskWho, Words.Times(q.Refs) })),
                [24, 60, 18, 10]);
        });
    }

    /// <summary>
    /// next supplies SheetId values 1, 2, 3… in the order Sheet is called, so every sheet in a
    /// workbook gets a distinct id.
    /// </summary>
    private sealed class Book
    {
        private readonly SpreadsheetDocument doc;
        private uint next = 1;
        public Book(SpreadsheetDocument d) => doc = d;

        /// <summary>
        /// Widths map by position to columns 1, 2, …, each with a fixed custom width.
        /// </summary>
        public void Sheet(string name, string[] header, IEnumerable<string[]> rows, double[] widths)
        {
            var wb = doc.WorkbookPart!;
            var ws = wb.AddNewPart<WorksheetPart>();
            var data = new SheetData();

            var cols = new Columns(widths.Select((w, i) => new Column
            {
                Min = (uint)(i + 1), Max = (uint)(i + 1), Width = w, CustomWidth = true,
            }));

            // The header is row 1 and data starts at row 2; after the loop, r is one past the last
            // row. With three data rows, r ends at 5.
            uint r = 1;
            data.Append(MakeRow(r++, header, 1));
            foreach (var cells in rows) data.Append(MakeRow(r++, cells, 2));

            // The children follow schema order: views, then columns, then data. The frozen pane
            // keeps row 1 visible, with A2 as the top-left cell of the scrolling area.
            ws.Worksheet = new Worksheet(
                new SheetViews(new SheetView(new Pane
                {
                    VerticalSplit = 1, TopLeftCell = "A2",
                    ActivePane = PaneValues.BottomLeft,
                    State = PaneStateValues.Frozen,
                }) { WorkbookViewId = 0 }),
                cols,
                data) ;
            // r > 2 means at least one data row exists. With nine headers and three rows, the
            // filter covers "A1:I4".
            if (r > 2) ws.Worksheet.Append(new AutoFilter { Reference = $"A1:{Col(header.Length - 1)}{r - 1}" });

            // The relationship id links this entry to the worksheet part, and Name is the tab
            // label.
            wb.Workbook.Sheets!.Append(new Sheet
            {
                Id = wb.GetIdOfPart(ws), SheetId = next++, Name = name,
            });
        }

        /// <summary>
        /// Inline strings need no shared string table. A null cell becomes empty text, and Preserve
        /// keeps leading and trailing spaces. Cell 2 of row 5 gets the reference "C5".
        /// </summary>
        private static Row MakeRow(uint index, string[] cells, uint style) =>
            new(cells.Select((c, i) => new Cell
            {
                CellReference = Col(i) + index,
                DataType = CellValues.InlineString,
                StyleIndex = style,
                InlineString = new InlineString(new Text(c ?? "") { Space = SpaceProcessingModeValues.Preserve }),
            }))
            {
                RowIndex = index,
            };

        /// <summary>
        /// Converts a zero-based index to letters: 0 gives A, 25 gives Z, and 27 gives 'A' + 0 and
        /// 'A' + 1, which is "AB".
        /// </summary>
        private static string Col(int i) => i < 26 ? ((char)('A' + i)).ToString() : $"{(char)('A' + i / 26 - 1)}{(char)('A' + i % 26)}";
    }
}
