/*
 * Renders a meeting's minutes either as an HTML fragment or as plain text, reading the Meeting's
 * Minutes object. Each section appears only when its string or collection is non-empty. The two
 * outputs carry different sections: HTML has agenda, topics, risks and next meeting, while Text
 * has actions and open questions instead.
 */
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Net;
using System.Windows;
using IxveLix.Meetings;

namespace IxveLix.Export;

/// <summary>The minutes as a clean HTML fragment.</summary>
internal static class Html
{
    /// <summary>
    /// All meeting text passes through this before entering markup, so characters such as &lt; and
    /// &amp; show as text rather than tags.
    /// </summary>
    private static string E(string s) => WebUtility.HtmlEncode(s);
    /// <summary>
    /// Each item is encoded; an empty sequence still produces an empty list element.
    /// </summary>
    private static string Ul(IEnumerable<string> items) => "<ul>" +
        string.Concat(items.Select(i => "<li>" + E(i) + "</li>")) + "</ul>";

    public static string Minutes(Meeting m, bool withTitle = false)
    {
        var mi = m.Minutes;
        if (mi == null) return "";
        var sb = new StringBuilder();
        if (withTitle) sb.Append($"<h2>{E(m.Title)}</h2><p>{E(m.Started.ToString("d MMMM yyyy HH:mm"))}</p>");
        // Encoding runs before newlines become <br/>, so the break tags stay markup; in the
        // reverse order they would be escaped.
        if (mi.Summary.Length > 0) sb.Append($"<h3>{E(L.T("สรุป"))}</h3><p>{E(mi.Summary).Replace("\n", "<br/>")}</p>");
        if (mi.Agenda.Count > 0) sb.Append($"<h3>{E(L.T("วาระการประชุม"))}</h3><ol>{string.Concat(mi.Agenda.Select(a => "<li>" + E(a) + "</li>"))}</ol>");
        if (mi.Topics.Count > 0)
        {
            sb.Append($"<h3>{E(L.T("เรื่องที่หารือ"))}</h3>");
            // A topic with no points still gets its bold title followed by an empty list.
            foreach (var t in mi.Topics)
                sb.Append($"<p><strong>{E(t.Title)}</strong></p>{Ul(t.Points)}");
        }
        if (mi.Decisions.Count > 0) sb.Append($"<h3>{E(L.T("มติที่ประชุม"))}</h3><ol>{string.Concat(mi.Decisions.Select(d => "<li>" + E(d.Text) + "</li>"))}</ol>");
        if (mi.Risks.Count > 0) sb.Append($"<h3>{E(L.T("ความเสี่ยงและข้อควรระวัง"))}</h3>{Ul(mi.Risks)}");
        if (mi.NextMeeting.Length > 0) sb.Append($"<h3>{E(L.T("การประชุมครั้งต่อไป"))}</h3><p>{E(mi.NextMeeting)}</p>");
        return sb.ToString();
    }

    /// <summary>Plain text version of the minutes.</summary>
    public static string Text(Meeting m)
    {
        var mi = m.Minutes;
        var sb = new StringBuilder();
        sb.AppendLine(L.T("รายงานการประชุม") + ": " + m.Title);
        sb.AppendLine(m.Started.ToString("d MMMM yyyy HH:mm"));
        // Without minutes, only the title and start-time header lines are returned.
        if (mi == null) return sb.ToString();
        sb.AppendLine();
        if (mi.Summary.Length > 0) sb.AppendLine(mi.Summary).AppendLine();
        if (mi.Decisions.Count > 0)
        {
            sb.AppendLine(L.T("มติที่ประชุม"));
            for (int i = 0; i < mi.Decisions.Count; i++) sb.AppendLine($"{i + 1}. {mi.Decisions[i].Text}");
            sb.AppendLine();
        }
        if (mi.Actions.Count > 0)
        {
            sb.AppendLine(L.T("งานที่ต้องทำ"));
            // The owner and due parts are each dropped when empty, so a task with neither prints
            // as just "- " plus the task.
            foreach (var a in mi.Actions) sb.AppendLine("- " + a.Task + (a.Owner.Length > 0 ? " — " + a.Owner : "") + (a.Due.Length > 0 ? " (" + L.F("ภายใน {0}", a.Due) + ")" : ""));
            sb.AppendLine();
        }
        if (mi.Questions.Count > 0)
        {
            sb.AppendLine(L.T("คำถามที่ยังค้าง"));
            foreach (var q in mi.Questions) sb.AppendLine($"- {q.Text}");
        }
        // TrimEnd removes the blank line left after the last section.
        return sb.ToString().TrimEnd();
    }
}
