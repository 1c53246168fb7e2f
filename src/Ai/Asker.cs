using System.Text;
using System.Text.RegularExpressions;
using Anthropic;
using Anthropic.Models.Messages;
using IxveLix.Meetings;

namespace IxveLix.Ai;

/// <summary>
/// The knowledge story: questions about all meetings of the project form one conversation with Claude.
/// Minutes and transcripts are sent once (cached), so the assistant answers later
/// questions about decisions made in the very first meeting.
/// </summary>
internal sealed class Asker
{
    /// <summary>
    /// Declared nullable but always set in the constructor, so the null-forgiving call in AskAsync
    /// holds.
    /// </summary>
    private readonly AnthropicClient? client;
    private string model;
    private IReadOnlyList<Meeting> meetings;
    /// <summary>
    /// Alternating user and assistant turns; every question is sent with the whole history, so a
    /// failed turn must be removed or the next request would carry two user turns in a row.
    /// </summary>
    private readonly List<MessageParam> history = [];

    /// <summary>
    /// Upper bound on corpus size in characters; nothing in this class enforces it.
    /// </summary>
    public const int MaxCharacters = 2_400_000;

    /// <summary>The language of the assistant instructions follows the app language.</summary>
    private static string Instructions => L.English
        ? "You answer questions about the meetings of an Odoo implementation project; their minutes and transcripts follow. " +
          "Answer only from them and say so when they do not contain the answer. After each fact, cite where it was said " +
          "as [M<number> <mm:ss>] using the meeting id and the time of the transcript line. When meetings disagree, the " +
          "later one counts; point out the change. Reply in the language of the question, plain text, short paragraphs."
        : "คุณตอบคำถามเกี่ยวกับการประชุมของโปรเจกต์ implement Odoo จากรายงานและข้อความถอดเสียงด้านล่างเท่านั้น " +
          "ถ้าไม่มีคำตอบในนั้นให้บอกตรง ๆ หลังข้อเท็จจริงแต่ละข้อให้อ้างที่มาเป็น [M<เลข> <mm:ss>] ตามรหัสการประชุม" +
          "และเวลาของบรรทัดที่พูด ถ้าการประชุมหลังเปลี่ยนจากครั้งก่อน ให้ถือครั้งหลังและบอกว่าเปลี่ยน " +
          "ตอบเป็นภาษาเดียวกับคำถาม ข้อความธรรมดา ย่อหน้าสั้น";

    public Asker(string apiKey, string model, IReadOnlyList<Meeting> meetings)
    {
        client = new AnthropicClient { ApiKey = apiKey };
        this.model = model;
        this.meetings = meetings;
    }

    /// <summary>All meetings as one numbered corpus the model can cite by id and time.</summary>
    public static string Corpus(IReadOnlyList<Meeting> meetings)
    {
        var builder = new StringBuilder();
        for (var index = 0; index < meetings.Count; index++)
        {
            var meeting = meetings[index];
            // Ids are 1-based positions in the list, so reordering or filtering meetings changes
            // which meeting an old citation like [M2 ...] points to.
            builder.AppendLine($"<meeting id=\"M{index + 1}\" title=\"{meeting.Title}\" " +
                               $"date=\"{meeting.Started:yyyy-MM-dd HH:mm}\" customer=\"{meeting.Customer}\" " +
                               $"project=\"{meeting.Project}\">");
            if (meeting.Minutes is { } minutes)
            {
                builder.AppendLine("Summary: " + minutes.Summary);
                foreach (var decision in minutes.Decisions)
                    builder.AppendLine($"Decision: {decision.Text}");
                foreach (var requirement in minutes.Requirements)
                    builder.AppendLine($"Requirement {requirement.Code}: {requirement.Title} — {requirement.ToBe} ({requirement.Fit})");
                foreach (var action in minutes.Actions)
                    builder.AppendLine($"Action: {action.Task} — {action.Owner} {action.Due}");
            }
            builder.AppendLine("<transcript>");
            builder.AppendLine(meeting.TranscriptText());
            builder.AppendLine("</transcript>");
            builder.AppendLine("</meeting>");
        }
        return builder.ToString();
    }

    public async Task<string> AskAsync(string question, CancellationToken cancellationToken)
    {
        List<ContentBlockParam> content = [];
        // The corpus goes with the first question only; later questions reuse the cached prefix.
        if (history.Count == 0)
        {
            // The cache marker ends the cached prefix right after the corpus, so later turns reuse
            // it and only the new question is billed at full rate.
            content.Add(new TextBlockParam
            {
                Text = Corpus(meetings),
                CacheControl = new CacheControlEphemeral(),
            });
        }
        content.Add(new TextBlockParam { Text = question });

        MessageParam user = new UserMessageParam { Content = content };
        history.Add(user);

        try
        {
            var response = await client!.Messages.Create(new MessageCreateParams
            {
                Model = model,
                MaxTokens = 16000,
                Thinking = new ThinkingConfigAdaptive(),
                OutputConfig = new OutputConfig { Effort = Effort.Medium },
                System = Instructions,
                Messages = history,
            }, cancellationToken);

            // Keep a refusal out of the conversation and say so instead of caching it.
            if (response.StopReason?.ToString()?.Contains("refusal") == true)
            {
                // The user turn was added before the call; dropping it keeps the history free of a
                // question with no answer.
                history.RemoveAt(history.Count - 1);
                throw new UserException(L.T("AI ไม่ตอบคำถามนี้"));
            }

            // Non-text blocks such as thinking map to null and are dropped; several text blocks
            // are joined with newlines.
            var answer = string.Join("\n", response.Content
                .Select(block => block.TryPickText(out var text) ? text.Text : null)
                .Where(text => text is not null));

            // Replies are plain text and feed the history: text only, thinking left out.
            history.Add(new AssistantMessageParam { Content = answer });
            return answer.Trim();
        }
        catch
        {
            // Removes the pending question on any failure, cancellation included, but only if it
            // is still last, so a refusal already removed above is not removed twice.
            if (history.Count > 0 && ReferenceEquals(history[^1], user))
                history.RemoveAt(history.Count - 1);
            throw;
        }
    }

    /// <summary>Parses "[M2 14:05]" citations into positions and times.</summary>
    public static IEnumerable<(int start, int length, int meetingIndex, double seconds)> Citations(string answer)
    {
        // Accepts mm:ss and h:mm:ss, e.g. "[M2 14:05]" gives 845 seconds and "[M1 1:02:03]" gives
        // 3723.
        foreach (Match match in Regex.Matches(answer, @"\[M(\d+)\s+(\d{1,2}:\d{2}(?::\d{2})?)\]"))
        {
            // Digits too long for int fail to parse and the citation is skipped.
            if (!int.TryParse(match.Groups[1].Value, out var index)) continue;
            if (Writer.ParseTime(match.Groups[2].Value) is not { } seconds) continue;
            // Converts to a 0-based index into the meeting list; "M0" yields -1, so callers must
            // range-check it.
            yield return (match.Index, match.Length, index - 1, seconds);
        }
    }
}
