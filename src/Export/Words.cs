/*
 * Maps each requirement and meeting enum to a display label through L.T, and formats source
 * references as a comma-separated list of clock times.
 */
namespace IxveLix.Export;

using IxveLix.Meetings;

/// <summary>Friendly wording for the internal requirement vocabulary.</summary>
internal static class Words
{
    public static string Of(Fit f) => f switch
    {
        Fit.Standard => L.T("มาตรฐาน"),
        Fit.Configuration => L.T("ตั้งค่า"),
        Fit.Customization => L.T("พัฒนาเพิ่ม"),
        Fit.Gap => L.T("ทำไม่ได้ (Gap)"),
        _ => L.T("ยังไม่ทราบ"),
    };
    /// <summary>
    /// Unmatched priorities return an empty string and skip L.T entirely.
    /// </summary>
    public static string Of(Priority p) => p switch
    {
        Priority.Must => L.T("ต้องมี"),
        Priority.Should => L.T("ควรมี"),
        Priority.Could => L.T("มีก็ดี"),
        _ => "",
    };
    public static string Of(Side s) => s switch
    {
        Side.Customer => L.T("ลูกค้า"),
        Side.Us => L.T("GarnoTra"),
        Side.Partner => L.T("พาร์ทเนอร์"),
        _ => "",
    };
    /// <summary>
    /// Any value other than Changed or Confirmed, including undefined ones, gets the default label.
    /// </summary>
    public static string Of(ReqStatus s) => s switch
    {
        ReqStatus.Changed => L.T("เปลี่ยน"),
        ReqStatus.Confirmed => L.T("ยืนยัน"),
        _ => L.T("ใหม่"),
    };
    public static string Of(MeetingKind k) => k switch
    {
        MeetingKind.Kickoff => L.T("Kick-off"),
        MeetingKind.Requirements => L.T("เก็บ Requirement"),
        MeetingKind.Status => L.T("ติดตามความคืบหน้า"),
        MeetingKind.Uat => L.T("UAT"),
        MeetingKind.GoLive => L.T("Go-live"),
        MeetingKind.Training => L.T("อบรม"),
        _ => L.T("ทั่วไป"),
    };

    /// <summary>"01:23, 04:05" — the moments in the conversation a fact came from, each one
    /// a point the reader can hear.</summary>
    public static string Times(IEnumerable<Ref> refs) =>
        string.Join(", ", refs.Select(r => Meeting.Clock(r.At)));
}
