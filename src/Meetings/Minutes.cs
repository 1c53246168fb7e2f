/*
 * Holds one meeting's minutes as plain settable properties: summary, agenda, topics, decisions,
 * actions, requirements, questions, risks and next meeting, with every list and string starting
 * empty rather than null.
 */
namespace IxveLix.Meetings;

/// <summary>บันทึกการประชุม</summary>
public sealed class Minutes
{
    /// <summary>
    /// Has no initializer, so it stays DateTime.MinValue until set.
    /// </summary>
    public DateTime Written { get; set; }
    public List<string> Agenda { get; set; } = [];
    public string Summary { get; set; } = "";
    public List<Topic> Topics { get; set; } = [];
    public List<Decision> Decisions { get; set; } = [];
    public List<ActionItem> Actions { get; set; } = [];
    public List<Requirement> Requirements { get; set; } = [];
    public List<OpenQuestion> Questions { get; set; } = [];
    public List<string> Risks { get; set; } = [];
    public string NextMeeting { get; set; } = "";
    /// <summary>
    /// Defaults to "th" when not set.
    /// </summary>
    public string Language { get; set; } = "th";
    public string Model { get; set; } = "";
}
