namespace IxveLix.Meetings;

public enum MeetingKind { General, Kickoff, Requirements, Status, Uat, GoLive, Training }
/// <summary>
/// Default ReqStatus is New; Priority and Fit put Unknown last, Side puts it first.
/// </summary>
public enum ReqStatus { New, Changed, Confirmed }
public enum Priority { Must, Should, Could, Unknown }
public enum Fit { Standard, Configuration, Customization, Gap, Unknown }
public enum Side { Unknown, Customer, Us, Partner }

/// <summary>One meeting: what was recorded, said and written, kept by <see cref="IxveLix.Library"/>.</summary>
public sealed class Meeting
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public DateTime Started { get; set; }
    public string Customer { get; set; } = "";
    public string Project { get; set; } = "";
    public string Location { get; set; } = "";
    public MeetingKind Kind { get; set; }
    /// <summary>"auto", "th" or "en".</summary>
    public string Languages { get; set; } = "auto";
    public Consent? Consent { get; set; }
    public List<Attendee> Attendees { get; set; } = [];
    public List<Speaker> Speakers { get; set; } = [];
    public List<Utterance> Transcript { get; set; } = [];
    public List<Mark> Marks { get; set; } = [];
    public List<Track> Tracks { get; set; } = [];
    /// <summary>Null until summarized.</summary>
    public Minutes? Minutes { get; set; }
    /// <summary>Null until sent to Odoo.</summary>
    public OdooLink? Odoo { get; set; }
    public double Seconds { get; set; }
    /// <summary>The speech-to-text engine that wrote the transcript.</summary>
    public string Engine { get; set; } = "";
    /// <summary>When the keep period removed the audio.</summary>
    public DateTime? AudioDeleted { get; set; }

    /// <summary>"[mm:ss] Speaker: text", a line each, as the AI reads and cites it.</summary>
    public string TranscriptText() =>
        string.Join("\n", Transcript.Select(u => $"[{Clock(u.Start)}] {SpeakerName(u.Speaker)}: {u.Text}"));

    public string SpeakerName(int speakerId) =>
        Speakers.FirstOrDefault(s => s.Id == speakerId)?.Name is { Length: > 0 } name ? name : L.F("ผู้พูด {0}", speakerId + 1);

    /// <summary>"mm:ss", or "h:mm:ss" from an hour on.</summary>
    public static string Clock(double seconds)
    {
        var t = TimeSpan.FromSeconds(Math.Max(0, Math.Floor(seconds)));
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{(int)t.TotalMinutes:00}:{t.Seconds:00}";
    }
}
