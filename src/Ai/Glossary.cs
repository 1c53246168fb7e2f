namespace IxveLix.Ai;

/// <summary>
/// Vocabulary of Odoo implementation meetings (Thai + English, as spoken in GarnoTra meetings).
/// Fed to Whisper as an initial prompt so names and terms come out spelled right.
/// </summary>
internal static class Glossary
{
    public static readonly string[] OdooTerms =
    [
        "Odoo", "Sales", "Quotation", "Sale Order", "Purchase", "RFQ", "Purchase Order",
        "Inventory", "Receipt", "Delivery Order", "Lot/Serial", "Manufacturing", "BoM",
        "Work Order", "Accounting", "Invoice", "Vendor Bill", "Journal Entry",
        "Chart of Accounts", "Payment", "Reconcile", "Analytic", "Budget", "CRM", "Lead",
        "Pipeline", "Project", "Timesheet", "Helpdesk", "Employees", "Payroll", "Approval",
        "Studio", "Website", "eCommerce", "POS", "Maintenance", "Quality", "Barcode",
        "Multi-company", "Access Rights", "Import", "Report", "Dashboard", "UAT", "Go-live",
        "Master Data", "Workflow", "Custom Module",
    ];

    /// <summary>Common Thai-spoken business terms and their Odoo names.</summary>
    public static readonly (string Thai, string Odoo)[] ThaiToOdoo =
    [
        ("ใบเสนอราคา", "Sales → Quotation"),
        ("ใบสั่งขาย", "Sales → Sale Order"),
        ("ใบขอซื้อ", "Purchase → RFQ / Purchase Agreement"),
        ("ใบสั่งซื้อ", "Purchase → Purchase Order"),
        ("ใบรับสินค้า", "Inventory → Receipt"),
        ("ใบส่งของ", "Inventory → Delivery Order"),
        ("ใบเบิก", "Inventory → Internal Transfer"),
        ("สต๊อก / คลังสินค้า", "Inventory"),
        ("ล็อต / ซีเรียล", "Inventory → Lot/Serial Numbers"),
        ("สูตรการผลิต", "Manufacturing → Bill of Materials"),
        ("ใบสั่งผลิต", "Manufacturing → Manufacturing Order"),
        ("ใบแจ้งหนี้ / ใบกำกับภาษี", "Accounting → Customer Invoice"),
        ("ใบลดหนี้", "Accounting → Credit Note"),
        ("ใบเพิ่มหนี้", "Accounting → Debit Note"),
        ("บิลค่าใช้จ่าย / ใบตั้งหนี้", "Accounting → Vendor Bill"),
        ("ใบเสร็จรับเงิน", "Accounting → Payment / Receipt"),
        ("ภาษีหัก ณ ที่จ่าย / 50 ทวิ", "Accounting → Withholding Tax (Thai localization)"),
        ("ภาษีซื้อ / ภาษีขาย", "Accounting → Tax Reports"),
        ("ผังบัญชี", "Accounting → Chart of Accounts"),
        ("กระทบยอดธนาคาร", "Accounting → Bank Reconciliation"),
        ("สมุดรายวัน", "Accounting → Journal"),
        ("ศูนย์ต้นทุน / แผนก", "Accounting → Analytic Accounting"),
        ("งบประมาณ", "Accounting → Budget"),
        ("สินทรัพย์ / ค่าเสื่อม", "Accounting → Assets"),
        ("อนุมัติ", "Approvals / approval rules"),
        ("ลูกค้าเป้าหมาย", "CRM → Lead / Opportunity"),
        ("เงินเดือน", "Payroll"),
        ("ลางาน", "Time Off"),
        ("เบิกค่าใช้จ่าย", "Expenses"),
        ("แบบฟอร์ม / รายงานที่พิมพ์", "Reports (QWeb) — GarnoTra Report Designer"),
        ("e-Tax Invoice", "Accounting → e-Tax (ETDA)"),
    ];

    /// <summary>The Whisper prompt: Odoo terms plus the project's own glossary.</summary>
    public static string Prompt(string extra)
    {
        // Only the first 30 fixed terms go in, so terms past that position never reach Whisper.
        var terms = OdooTerms.Take(30).ToList();
        if (!string.IsNullOrWhiteSpace(extra))
            terms.AddRange(extra.Split([',', '\n', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(30));
        // Whisper reads only the last ~224 tokens of this prompt; keep it within a safe size.
        var prompt = "ประชุมโปรเจกต์ Odoo: " + string.Join(", ", terms);
        // Cut from the front so the project terms at the end survive; a long prompt loses its Thai
        // lead-in and the first Odoo terms, and may start mid-word.
        return prompt.Length <= 600 ? prompt : prompt[^600..];
    }

    /// <summary>Human-readable Thai ↔ Odoo mapping for Claude.</summary>
    public static string ForAi() =>
        string.Join("\n", ThaiToOdoo.Select(p => $"- {p.Thai} = {p.Odoo}"));
}
