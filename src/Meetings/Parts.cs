namespace IxveLix.Meetings;

/// <summary>Where a meeting went in Odoo.</summary>
public sealed class OdooLink
{
    public DateTime Sent { get; set; }
    public int ProjectId { get; set; }
    public string ProjectName { get; set; } = "";
    public int MeetingId { get; set; }
    public string Url { get; set; } = "";
}

/// <summary>A row of the meeting list, kept in the library's index so the list never opens a meeting.</summary>
public sealed record MeetingEntry(string Id, string Title, DateTime Started, double Seconds, string Customer, string Project,
                                  bool HasTranscript, bool HasMinutes, bool InOdoo);

/// <summary>One line of the transcript.</summary>
public sealed class Utterance
{
    public double Start { get; set; }
    public double End { get; set; }
    /// <summary>The <see cref="Speaker.Id"/>.</summary>
    public int Speaker { get; set; }
    public string Language { get; set; } = "";
    public string Text { get; set; } = "";
    public float Confidence { get; set; }
    /// <summary>Changed by hand or by an accepted AI fix.</summary>
    public bool Edited { get; set; }
}

/// <summary>A voice told apart by transcription.</summary>
public sealed class Speaker
{
    /// <summary>0-based, shown as Id + 1.</summary>
    public int Id { get; set; }
    /// <summary>0 = microphone, 1 = computer audio.</summary>
    public int Track { get; set; }
    public Side Side { get; set; }
    public string Name { get; set; } = "";
}

/// <summary>One saved audio track.</summary>
public sealed class Track
{
    public string Label { get; set; } = "";
    /// <summary>"" once the audio is removed.</summary>
    public string File { get; set; } = "";
    public double Seconds { get; set; }
}

/// <summary>A moment marked while recording.</summary>
public sealed class Mark
{
    public double At { get; set; }
    public string Note { get; set; } = "";
}

/// <summary>The record that the attendees were told about the recording (PDPA).</summary>
public sealed class Consent
{
    public DateTime At { get; set; }
    public string By { get; set; } = "";
    public string Text { get; set; } = "";
}

public sealed class Attendee
{
    public string Name { get; set; } = "";
    public string Role { get; set; } = "";
    public Side Side { get; set; }
    public string Email { get; set; } = "";
}

/// <summary>A moment of the recording that an item of the minutes came from.</summary>
public sealed class Ref
{
    public double At { get; set; }
    public string Quote { get; set; } = "";
}

public sealed class Topic
{
    public string Title { get; set; } = "";
    public List<string> Points { get; set; } = [];
    public List<Ref> Refs { get; set; } = [];
}

public sealed class Decision
{
    public string Text { get; set; } = "";
    public List<Ref> Refs { get; set; } = [];
}

public sealed class ActionItem
{
    public string Task { get; set; } = "";
    public string Owner { get; set; } = "";
    public Side Side { get; set; }
    public Priority Priority { get; set; } = Priority.Unknown;
    /// <summary>"yyyy-MM-dd", or "".</summary>
    public string Due { get; set; } = "";
    public List<Ref> Refs { get; set; } = [];
    /// <summary>0 = no task made in Odoo yet.</summary>
    public int OdooTask { get; set; }
}

public sealed class Requirement
{
    /// <summary>"" = no code.</summary>
    public string Code { get; set; } = "";
    public string Area { get; set; } = "";
    public string OdooApp { get; set; } = "";
    public string Title { get; set; } = "";
    public string AsIs { get; set; } = "";
    public string ToBe { get; set; } = "";
    public Fit Fit { get; set; } = Fit.Unknown;
    public string Solution { get; set; } = "";
    public Priority Priority { get; set; } = Priority.Unknown;
    public bool IsReport { get; set; }
    public ReqStatus Status { get; set; }
    public string Previous { get; set; } = "";
    public string Change { get; set; } = "";
    public List<Ref> Refs { get; set; } = [];
}

public sealed class OpenQuestion
{
    public string Text { get; set; } = "";
    public string AskWho { get; set; } = "";
    public List<Ref> Refs { get; set; } = [];
}
