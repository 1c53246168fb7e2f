/*
 * Turns a recorded meeting into structured results by sending prompts to Claude through the
 * Anthropic client and reading back JSON that must match a fixed schema. MinutesAsync builds a
 * text context from the meeting, the glossary and known requirements, gets minutes JSON, and Parse
 * maps the DTO records onto Minutes and speaker guesses, snapping each quoted time to a transcript
 * line. CorrectAsync sends numbered transcript lines and returns only the changed ones, and
 * TestCasesAsync turns requirements into acceptance test cases. All three calls go through
 * JsonAsync, which streams the reply, reports progress and turns refusal or truncation into a
 * UserException.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using IxveLix.Meetings;
using Anthropic;
using Anthropic.Models.Messages;

namespace IxveLix.Ai;

// the whole meeting in Thai and minutes in two languages: Claude writes
// the minutes from the timestamped transcript, a local model never did that kind of structure
internal sealed class Writer(string apiKey, string model)
{
    /// <summary>
    /// DTO records mirroring the minutes JSON schema; deserialization fills them, and ToMinutes
    /// then copies them into the domain types, so a field added to Schema also needs a property
    /// here and a mapping there.
    /// </summary>
    sealed record TopicDto(string Title, List<string> Points, List<string> Times);
    sealed record DecisionDto(string Text, List<string> Times);
    sealed record ActionDto(string Task, string Owner, string Side, string Due, string Priority, List<string> Times);
    /// <summary>
    /// Snake_case fields need explicit JsonPropertyName attributes because case-insensitive
    /// matching in Read only ignores letter case, not underscores.
    /// </summary>
    sealed record RequirementDto(string Code, string Area, [property:JsonPropertyName("odoo_app")] string OdooApp, string Title,
        [property:JsonPropertyName("as_is")] string AsIs, [property:JsonPropertyName("to_be")] string ToBe, string Fit,
        string Solution, string Priority, [property:JsonPropertyName("is_report")] bool IsReport, string Status,
        [property:JsonPropertyName("previous_code")] string PreviousCode, string Change, string Quote, List<string> Times);
    sealed record QuestionDto(string Text, [property:JsonPropertyName("ask_who")] string AskWho, List<string> Times);
    sealed record SpeakerDto(string Speaker, string Name, string Side);
    sealed record MinutesDto(string Summary, List<string> Agenda, List<TopicDto> Topics, List<DecisionDto> Decisions,
        List<ActionDto> Actions, List<RequirementDto> Requirements, List<QuestionDto> Questions, List<string> Risks,
        [property:JsonPropertyName("next_meeting")] string NextMeeting, [property:JsonPropertyName("speaker_names")] List<SpeakerDto> SpeakerNames);
    /// <summary>
    /// Shape of one transcript correction returned under FixSchema; CorrectAsync reads the JSON by
    /// hand with JsonDocument instead of through these records.
    /// </summary>
    sealed record Fix(int Line, string Text);
    sealed record Fixes([property:JsonPropertyName("fixes")] List<Fix> Items);

    /// <summary>
    /// Passed to the model as the required output format; every object sets additionalProperties
    /// false and lists all its properties as required, and the enum values here are the exact
    /// strings SideOf, PriorityOf and the Fit and Status switches in ToMinutes recognise.
    /// </summary>
    static readonly string Schema = """
        {"type":"object","additionalProperties":false,
         "required":["summary","agenda","topics","decisions","actions","requirements","questions","risks","next_meeting","speaker_names"],
         "properties":{
          "summary":{"type":"string","description":"5-10 sentences: purpose, main outcomes"},
          "agenda":{"type":"array","items":{"type":"string"}},
          "topics":{"type":"array","items":{"type":"object","additionalProperties":false,"required":["title","points","times"],
            "properties":{"title":{"type":"string"},"points":{"type":"array","items":{"type":"string"}},"times":{"type":"array","items":{"type":"string"}}}}},
          "decisions":{"type":"array","items":{"type":"object","additionalProperties":false,"required":["text","times"],
            "properties":{"text":{"type":"string"},"times":{"type":"array","items":{"type":"string"}}}}},
          "actions":{"type":"array","items":{"type":"object","additionalProperties":false,"required":["task","owner","side","due","priority","times"],
            "properties":{"task":{"type":"string"},"owner":{"type":"string"},"side":{"type":"string","enum":["customer","us","partner","unknown"]},
              "due":{"type":"string"},"priority":{"type":"string","enum":["must","should","could","unknown"]},"times":{"type":"array","items":{"type":"string"}}}}},
          "requirements":{"type":"array","items":{"type":"object","additionalProperties":false,
            "required":["code","area","odoo_app","title","as_is","to_be","fit","solution","priority","is_report","status","previous_code","change","quote","times"],
            "properties":{"code":{"type":"string"},"area":{"type":"string"},"odoo_app":{"type":"string"},"title":{"type":"string"},
              "as_is":{"type":"string"},"to_be":{"type":"string"},
              "fit":{"type":"string","enum":["standard","configuration","customization","gap","unknown"]},"solution":{"type":"string"},
              "priority":{"type":"string","enum":["must","should","could","unknown"]},"is_report":{"type":"boolean"},
              "status":{"type":"string","enum":["new","changed","confirmed"]},"previous_code":{"type":"string"},"change":{"type":"string"},
              "quote":{"type":"string"},"times":{"type":"array","items":{"type":"string"}}}}},
          "questions":{"type":"array","items":{"type":"object","additionalProperties":false,"required":["text","ask_who","times"],
            "properties":{"text":{"type":"string"},"ask_who":{"type":"string"},"times":{"type":"array","items":{"type":"string"}}}}},
          "risks":{"type":"array","items":{"type":"string"}},
          "next_meeting":{"type":"string"},
          "speaker_names":{"type":"array","items":{"type":"object","additionalProperties":false,"required":["speaker","name","side"],
            "properties":{"speaker":{"type":"string","description":"the label used in the transcript"},"name":{"type":"string"},
              "side":{"type":"string","enum":["customer","us","partner","unknown"]}}}}
         }}
        """;

    /// <summary>
    /// The line number is the index CorrectAsync writes before each transcript line, and text must
    /// be the whole replacement line because it replaces the old text outright.
    /// </summary>
    static readonly string FixSchema = """
        {"type":"object","additionalProperties":false,"required":["fixes"],"properties":{"fixes":{"type":"array","items":{
          "type":"object","additionalProperties":false,"required":["line","text"],
          "properties":{"line":{"type":"integer"},"text":{"type":"string","description":"the whole corrected line"}}}}}}
        """;

    /// <summary>
    /// Test case codes follow the UAT-&lt;requirement number&gt;-&lt;n&gt; pattern asked for in the
    /// TestCasesAsync instructions; the schema itself only requires a string.
    /// </summary>
    static readonly string TestSchema = """
        {"type":"object","additionalProperties":false,"required":["cases"],"properties":{"cases":{"type":"array","items":{
          "type":"object","additionalProperties":false,"required":["code","requirement","title","steps","expected"],
          "properties":{"code":{"type":"string"},"requirement":{"type":"string"},"title":{"type":"string"},
            "steps":{"type":"array","items":{"type":"string"}},"expected":{"type":"string"}}}}}}
        """;

    /// <summary>
    /// Case-insensitive so lowercase JSON keys such as summary bind to the PascalCase record
    /// properties.
    /// </summary>
    static readonly JsonSerializerOptions Read = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Model identifier from the constructor, sent as Model on every request in JsonAsync.
    /// </summary>
    string pt = model;
    readonly AnthropicClient client = new() { ApiKey = apiKey };

    /// <summary>
    /// Gives the model a one-line description of what to capture for each meeting kind; any kind
    /// not listed falls back to a general meeting.
    /// </summary>
    static string Kind(MeetingKind k) => k switch
    {
        MeetingKind.Kickoff      => "Project kick-off: scope, phases, team and roles, timeline, communication, risks.",
        MeetingKind.Requirements => "Requirement workshop: the customer's current process (As-Is), what they want (To-Be), and how Odoo meets it. Capture every requirement.",
        MeetingKind.Status       => "Weekly status meeting: progress, blockers, decisions, next steps.",
        MeetingKind.Uat          => "User acceptance testing: what passed, what failed (as requirements or actions with owners), change requests.",
        MeetingKind.GoLive       => "Go-live readiness: cut-over checklist, data migration, open issues, sign-off.",
        MeetingKind.Training     => "Training session: topics covered, questions from users, follow-ups.",
        _                        => "General meeting.",
    };

    /// <summary>
    /// System prompt for the minutes; a language of exactly "en" gives English, and any other value
    /// gives formal Thai with Odoo terms kept in English.
    /// </summary>
    static string Instructions(string language) => $"""
        You write the minutes of a meeting held during an Odoo ERP implementation by BLUE LOTUS CONSULTING (an Odoo partner in
        Thailand) with its customer. The transcript comes from speech-to-text of Thai and English speech: it has mistakes,
        especially in names and English terms spoken in Thai — read through them using the context and the Odoo glossary.

        Rules:
        - Write everything in {(language == "en" ? "English" : "Thai (formal, as in Thai business minutes; keep Odoo terms such as Sale Order or Journal Entry in English)")}.
        - Only what was said. Never invent owners, dates, numbers or decisions; use "" when unknown.
        - Every item lists the times ("mm:ss" or "h:mm:ss", copied from the transcript lines) where it was said.
        - Requirements: one per need, written so a consultant can configure or estimate it. fit = standard (Odoo does it
          out of the box), configuration (settings, data, automation rules, approvals, Studio-free options), customization
          (a custom module or code), gap (Odoo cannot do it; third party or workaround), unknown. Name the Odoo app(s).
          is_report = the customer wants a printed form or report layout. quote = the customer's own words, short.
        - Known requirements of this project are listed: reuse a code when the same need comes up again (status confirmed),
          use status changed with previous_code and what changed when the customer changed it, and give new ones the
          next free code (REQ-001, REQ-002 …).
        - Actions: concrete next steps with an owner (a name or a side) and a due date in yyyy-mm-dd when one was said
          (resolve "next Friday" from the meeting date).
        - speaker_names: when the transcript shows who a speaker is (addressed by name, introduces themselves), give the
          name and side; skip speakers you cannot tell.
        """;

    /// <summary>
    /// Builds the user message: meeting facts, attendees, speakers, marks, glossary, known
    /// requirements, then the transcript inside tags, in that order.
    /// </summary>
    public static string Context(Meeting m, IReadOnlyList<Requirement> known)
    {
        StringBuilder b = new();
        b.AppendLine($"Meeting: {m.Title}");
        // Invariant culture keeps the weekday name in English on any machine, so the model can
        // resolve relative dues such as next Friday from a date like 2024-03-08 (Friday) 09:30.
        b.AppendLine(string.Create(CultureInfo.InvariantCulture, $"Date: {m.Started:yyyy-MM-dd (dddd) HH:mm}"));
        if (m.Customer.Length > 0) b.AppendLine($"Customer: {m.Customer}");
        if (m.Project.Length > 0) b.AppendLine($"Project: {m.Project}");
        if (m.Location.Length > 0) b.AppendLine($"Place: {m.Location}");
        b.AppendLine($"Kind: {Kind(m.Kind)}");
        if (m.Attendees.Count > 0)
            b.AppendLine("Attendees: " + string.Join("; ", m.Attendees.Select(a => $"{a.Name} ({a.Role}, {a.Side})")));
        // Speakers are listed under the same SpeakerName labels that Guesses later matches
        // against, so the names the model returns can be tied back to speaker ids.
        b.AppendLine("Speakers in the transcript: " + string.Join("; ", m.Speakers
            .Select(s => $"{m.SpeakerName(s.Id)} = {(s.Side == Side.Unknown ? "side unknown" : s.Side.ToString())}")));
        if (m.Marks.Count > 0)
            b.AppendLine("Marked as important while recording: " + string.Join("; ",
                m.Marks.Select(k => $"{Meeting.Clock(k.At)} {k.Note}")));
        b.AppendLine();
        b.AppendLine("Odoo glossary (Thai business words → Odoo):");
        b.AppendLine(Glossary.ForAi());
        b.AppendLine();
        // Known requirements let the model reuse codes (status confirmed) or report changes with
        // previous_code instead of numbering everything as new.
        if (known.Count > 0)
        {
            b.AppendLine("Known requirements of this project:");
            foreach (Requirement f in known)
                b.AppendLine($"- {f.Code} [{f.Area} / {f.OdooApp}] {f.Title}: {f.ToBe} (fit {f.Fit})");
            b.AppendLine();
        }
        b.AppendLine("<transcript>");
        b.AppendLine(m.TranscriptText());
        b.AppendLine("</transcript>");
        return b.ToString();
    }

    /// <summary>
    /// Uses a 64000-token ceiling; progress counts characters received, not tokens.
    /// </summary>
    public async Task<(Minutes minutes, List<SpeakerGuess> guesses)> MinutesAsync(Meeting m,
        IReadOnlyList<Requirement> known, string language, IProgress<int>? progress, CancellationToken ct)
    {
        string json = await JsonAsync(Instructions(language), Context(m, known) + "\nWrite the minutes.", Schema, 64000, progress, ct);
        return Parse(json, m, language);
    }

    /// <summary>
    /// Public and static, so saved or hand-edited JSON can be mapped without calling the model;
    /// null output throws a UserException, malformed JSON throws from the serializer.
    /// </summary>
    public static (Minutes minutes, List<SpeakerGuess> guesses) Parse(string json, Meeting m, string language)
    {
        MinutesDto d = JsonSerializer.Deserialize<MinutesDto>(json, Read) ?? throw new UserException(L.T("AI ตอบกลับไม่ถูกต้อง — ลองอีกครั้ง"));
        return (ToMinutes(d, m, language), Guesses(d, m));
    }

    /// <summary>
    /// Turns the model's time strings into references; unparsable times are dropped, and the quote
    /// goes only on the first valid reference so it is not repeated.
    /// </summary>
    static List<Ref> Refs(Meeting m, IEnumerable<string>? times, string quote = "")
    {
        List<Ref> refs = [];
        foreach (string t in times ?? [])
            if (ParseTime(t) is { } at)
                refs.Add(new Ref { At = Snap(m, at), Quote = refs.Count == 0 ? quote : "" });
        return refs;
    }

    /// <summary>
    /// Accepts "mm:ss" or "h:mm:ss", optionally in brackets, and returns seconds, e.g. "[1:02:05]"
    /// gives 3600 + 120 + 5 = 3725 and "12:30" gives 750.
    /// </summary>
    public static double? ParseTime(string text)
    {
        string[] parts = text.Trim().Trim('[', ']').Split(':');
        int[] secs;
        // NumberStyles.None rejects signs, spaces and decimals, so "-1:00" or "1:2.5" returns null
        // instead of a negative or fractional time.
        if (parts.Length is not (2 or 3) || !parts.All(p => int.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out _))) return null;
        secs = parts.Select(p => int.Parse(p, CultureInfo.InvariantCulture)).ToArray();
        return secs.Length == 3 ? secs[0] * 3600 + secs[1] * 60 + secs[2] : secs[0] * 60 + secs[1];
    }

    /// <summary>
    /// Moves a time to the Start of the last transcript entry, in list order, that starts no later
    /// than at + 0.99; the slack covers whole-second times dropping the fraction, e.g. 65 matches
    /// an entry at 65.4. With no such entry the raw time is kept.
    /// </summary>
    static double Snap(Meeting m, double at) => m.Transcript.LastOrDefault(u => u.Start <= at + 0.99)?.Start ?? at;

    /// <summary>
    /// Unrecognised strings, including the schema's "unknown", map to the Unknown members.
    /// </summary>
    static Side SideOf(string s) => s switch { "customer" => Side.Customer, "us" => Side.Us, "partner" => Side.Partner, _ => Side.Unknown };
    static Priority PriorityOf(string s) => s switch { "must" => Priority.Must, "should" => Priority.Should, "could" => Priority.Could, _ => Priority.Unknown };

    /// <summary>
    /// Null lists and strings become empty values; each time list is snapped through Refs, and
    /// Written takes the local clock at conversion time.
    /// </summary>
    static Minutes ToMinutes(MinutesDto d, Meeting m, string language) => new()
    {
        Summary = d.Summary ?? "",
        Agenda = d.Agenda ?? [],
        Topics = (d.Topics ?? []).Select(t => new Topic { Title = t.Title, Points = t.Points ?? [], Refs = Refs(m, t.Times) }).ToList(),
        Decisions = (d.Decisions ?? []).Select(x => new Decision { Text = x.Text, Refs = Refs(m, x.Times) }).ToList(),
        Actions = (d.Actions ?? []).Select(a => new ActionItem
        {
            Task = a.Task, Owner = a.Owner, Side = SideOf(a.Side), Priority = PriorityOf(a.Priority), Refs = Refs(m, a.Times),
            Due = DateOnly.TryParseExact(a.Due, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _) ? a.Due : "",
        }).ToList(),
        Requirements = (d.Requirements ?? []).Select(r => new Requirement
        {
            Code = r.Code, Area = r.Area, OdooApp = r.OdooApp, Title = r.Title, AsIs = r.AsIs, ToBe = r.ToBe,
            Fit = r.Fit switch { "standard" => Fit.Standard, "configuration" => Fit.Configuration, "customization" => Fit.Customization, "gap" => Fit.Gap, _ => Fit.Unknown },
            Solution = r.Solution, Priority = PriorityOf(r.Priority), IsReport = r.IsReport,
            Status = r.Status switch { "changed" => ReqStatus.Changed, "confirmed" => ReqStatus.Confirmed, _ => ReqStatus.New },
            Previous = r.PreviousCode ?? "", Change = r.Change ?? "", Refs = Refs(m, r.Times, r.Quote ?? ""),
        }).ToList(),
        Questions = (d.Questions ?? []).Select(q => new OpenQuestion { Text = q.Text, AskWho = q.AskWho, Refs = Refs(m, q.Times) }).ToList(),
        Risks = d.Risks ?? [],
        NextMeeting = d.NextMeeting ?? "",
        Language = language,
        Written = DateTime.Now,
    };

    /// <summary>
    /// Keeps a name only when the model's speaker label equals a known speaker's displayed name and
    /// the name is not empty; labels that match no speaker are dropped.
    /// </summary>
    static List<SpeakerGuess> Guesses(MinutesDto d, Meeting m)
    {
        List<SpeakerGuess> guesses = [];
        foreach (SpeakerDto s in d.SpeakerNames ?? [])
            if (m.Speakers.FirstOrDefault(x => m.SpeakerName(x.Id) == s.Speaker) is { } sp && s.Name.Length > 0)
                guesses.Add(new SpeakerGuess(sp.Id, s.Name, SideOf(s.Side)));
        return guesses;
    }

    /// <summary>
    /// Returns (line index, new text) pairs for the caller to apply; the transcript itself is not
    /// changed here.
    /// </summary>
    public async Task<List<(int line, string text)>> CorrectAsync(Meeting m, string glossary, CancellationToken ct)
    {
        // The glossary and customer details go before the lines so names and terms are read first.
        StringBuilder ins = new("Odoo terms: ");
        ins.AppendLine(string.Join(", ", Glossary.OdooTerms));
        if (glossary.Length > 0) ins.AppendLine("Names and words of this customer: " + glossary);
        if (m.Customer.Length > 0) ins.AppendLine("Customer: " + m.Customer);

        StringBuilder content = new();
        content.AppendLine("<lines>");
        // Each line is prefixed with its list index and a tab, and that index is what the model
        // returns as line.
        for (int i = 0; i < m.Transcript.Count; i++) content.AppendLine(i + "\t" + m.Transcript[i].Text);
        content.AppendLine("</lines>");
        content.AppendLine("Return only the lines that need a fix.");

        // No progress is reported for this call; the same 64000-token ceiling applies.
        string json = await JsonAsync("""
            You correct speech-to-text errors in a Thai/English transcript of an Odoo implementation meeting. Fix only words
            that were clearly misheard: Odoo and accounting terms written phonetically in Thai or wrongly in English, the
            customer's names, numbers that are obviously garbled. Keep the speaker's wording, language mix and meaning; do
            not summarize, polish grammar or translate. When unsure, leave the line alone.
            """, ins + content.ToString(), FixSchema, 64000, null, ct);

        List<(int, string)> fixes = [];
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement items = doc.RootElement.GetProperty("fixes");
        foreach (JsonElement f in items.EnumerateArray())
        {
            int line = f.GetProperty("line").GetInt32();
            string text = f.GetProperty("text").GetString() ?? "";
            // Drops out-of-range indexes, empty replacements and lines returned unchanged, so
            // every result is a real change to an existing line.
            if (line >= 0 && line < m.Transcript.Count && text.Length > 0 && text != m.Transcript[line].Text)
                fixes.Add((line, text));
        }
        return fixes;
    }

    public async Task<List<TestCase>> TestCasesAsync(IReadOnlyList<Requirement> requirements, string language, CancellationToken ct)
    {
        // Each requirement is given with code, app, To-Be, solution and fit, which the model needs
        // to write steps and link cases back by requirement.
        StringBuilder b = new("Requirements:\n");
        foreach (Requirement r in requirements)
            b.AppendLine($"- {r.Code} [{r.OdooApp}] {r.Title}. To-Be: {r.ToBe}. Solution: {r.Solution}. Fit: {r.Fit}");

        string instructions = $"""
            You write user acceptance test cases for an Odoo implementation. For each requirement write one or more test
            cases (code UAT-<requirement number>-<n>, e.g. UAT-001-1) that the customer's key users run in Odoo: short
            numbered steps using Odoo's menus and buttons, and the expected result. Write in {
                (language == "en" ? "English" : "Thai, keeping Odoo menu names in English")}.
            """;
        // Fields are read with GetProperty, which throws when a key is absent; the schema requires
        // all of them, and null strings become empty.
        string json = await JsonAsync(instructions, b.ToString(), TestSchema, 64000, null, ct);
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement d = doc.RootElement;
        d = d.GetProperty("cases");
        return d.EnumerateArray().Select(c => new TestCase(
            c.GetProperty("code").GetString() ?? "",
            c.GetProperty("requirement").GetString() ?? "",
            c.GetProperty("title").GetString() ?? "",
            c.GetProperty("steps").EnumerateArray().Select(s => s.GetString() ?? "").ToList(),
            c.GetProperty("expected").GetString() ?? "")).ToList();
    }

    // streaming, because the connection drops on a request waited for 20 minutes;
    // the progress reports the characters produced, not tokens the model reports late
    async Task<string> JsonAsync(string instructions, string content, string schema, int maxTokens, IProgress<int>? progress, CancellationToken ct)
    {
        // Adaptive thinking with medium effort, plus a JSON output format, so the text blocks of
        // the reply should be a single JSON document matching the schema; the schema string is
        // parsed into a dictionary on each call.
        MessageCreateParams p = new()
        {
            Model = pt,
            MaxTokens = maxTokens,
            Thinking = new ThinkingConfigAdaptive(),
            OutputConfig = new OutputConfig
            {
                Effort = Effort.Medium,
                Format = new JsonOutputFormat
                {
                    Schema = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(schema)!,
                },
            },
            System = instructions,
            Messages = [ new UserMessageParam { Content = content } ],
        };

        StringBuilder text = new();
        string? stop = null;
        // Only text deltas are collected, so thinking content never enters the returned JSON; stop
        // reasons come from message delta events and the last one seen wins.
        await foreach (RawMessageStreamEvent e in client.Messages.CreateStreaming(p, ct))
        {
            if (e.TryPickContentBlockDelta(out RawContentBlockDeltaEvent? delta) && delta.Delta.TryPickText(out TextDelta? part))
            {
                text.Append(part.Text);
                // Reports the running character total, e.g. deltas of 10, 20 and 5 characters
                // report 10, 30, 35.
                progress?.Report(text.Length);
            }
            else if (e.TryPickDelta(out RawMessageDeltaEvent? stopDelta))
            {
                if (stopDelta.Delta.StopReason is { } reason) stop = reason.ToString();
            }
        }

        // Checked after the stream ends: a refusal or a max_tokens stop throws a UserException
        // instead of returning partial or empty text that would fail to parse.
        if (stop?.Contains("refusal", StringComparison.OrdinalIgnoreCase) == true) throw new UserException(L.T("AI ไม่ตอบคำขอนี้"));
        if (stop?.Contains("max_tokens", StringComparison.OrdinalIgnoreCase) == true) throw new UserException(L.T("การประชุมยาวเกินกว่าที่ AI เขียนสรุปได้ในครั้งเดียว — แบ่งเป็นช่วงแล้วลองใหม่"));
        return text.ToString();
    }
}
