/*
 * Talks to an Odoo server over JSON-RPC. Every request goes through CallAsync, which posts a
 * "call" envelope to the jsonrpc path and turns a returned error object into an OdooException.
 * LoginAsync must run first, because it stores the uid that Execute sends along with the database
 * and key to execute_kw. SendAsync asks the garnotra.meeting model for garnotra_app_info; if it
 * answers with 1, one payload built by Payload creates everything and the returned task ids are
 * copied into the meeting's actions. Otherwise the minutes are posted as a project note and tasks
 * are created one by one. UpsertAsync looks up the project's partner first and stores an OdooLink
 * on the meeting afterwards.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using IxveLix.Export;
using IxveLix.Meetings;

namespace IxveLix.Integrations;

/// <summary>Odoo over its JSON-RPC endpoint.
///
/// With the <c>garnotra_meeting</c> module installed, its
/// <c>garnotra_import</c> takes the minutes in one call and creates the record
/// with its decisions, questions, actions and requirements.</summary>
sealed class OdooClient : IDisposable
{
    string address, database, user, key;
    readonly HttpClient http;
    /// <summary>
    /// Stays 0 until LoginAsync succeeds, and Execute sends whatever value it holds.
    /// </summary>
    int uid;
    public OdooClient(string url, string db, string user, string apiKey)
    {
        address = url; database = db; this.user = user; key = apiKey;
        http = new HttpClient { BaseAddress = new Uri(address.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(120) };
    }
    /// <summary>
    /// Has no trailing slash, so callers append paths that begin with "/", such as the url fields
    /// returned by garnotra_import.
    /// </summary>
    public string BaseUrl => address.TrimEnd('/');

    async Task<JsonNode?> CallAsync(string service, string method, JsonArray args, CancellationToken ct)
    {
        // The id is Environment.TickCount, and the response's id is never compared with it.
        var body = new JsonObject {
            ["jsonrpc"] = "2.0", ["method"] = "call",
            ["params"] = new JsonObject { ["service"] = service, ["method"] = method, ["args"] = args },
            ["id"] = Environment.TickCount };
        using var r = await http.PostAsJsonAsync("jsonrpc", body, ct);
        // Transport and HTTP status failures throw here. Application errors arrive in the body's
        // error object, which is handled below.
        r.EnsureSuccessStatusCode();
        // A body that is the JSON literal null is reported as an invalid reply.
        var o = await r.Content.ReadFromJsonAsync<JsonObject>(ct)
            ?? throw new UserException(L.T("Odoo ตอบกลับไม่ถูกต้อง"));
        // The server's own text in data.message is preferred over the generic top-level message,
        // falling back to "?". The error's data.name is passed as the second argument, or an empty
        // string.
        if (o["error"] is JsonObject e)
            throw new OdooException(e["data"]?["message"]?.GetValue<string>() ?? e["message"]?.GetValue<string>() ?? "?",
                e["data"]?["name"]?.GetValue<string>() ?? "");
        // May be null when the result is missing or is JSON null.
        return o["result"];
    }

    public async Task LoginAsync(CancellationToken ct = default)
    {
        var result = await CallAsync("common", "login", new JsonArray { database, user, key }, ct);
        // A result that is not an integer, such as false for bad credentials, leaves uid at 0 and
        // is reported as a login failure.
        uid = result is JsonValue v && v.TryGetValue<int>(out var i) ? i : 0;
        if (uid == 0) throw new UserException(L.T("เข้าสู่ระบบ Odoo ไม่ได้ — ตรวจฐานข้อมูล ผู้ใช้ และ API key"));
    }

    /// <summary>
    /// When no kwargs are given, an empty object is sent in their place.
    /// </summary>
    async Task<JsonNode?> Execute(string model, string method, JsonArray args, JsonObject? kwargs,
                                  CancellationToken ct)
        => await CallAsync("object", "execute_kw",
            new JsonArray { database, uid, key, model, method, args, kwargs ?? new JsonObject() }, ct);

    public async Task<List<OdooRecord>> FindAsync(string model, string term, CancellationToken ct = default)
    {
        // name_search returns [id, display name] pairs, and at most 30 are requested.
        var r = await Execute(model, "name_search", new JsonArray { term },
            new JsonObject { ["limit"] = 30 }, ct);
        // A non-array result gives an empty list. Entries that are not arrays are skipped.
        return r is JsonArray a
            ? a.OfType<JsonArray>().Select(x => new OdooRecord(x[0]!.GetValue<int>(), x[1]?.ToString() ?? "")).ToList()
            : new();
    }
    /// <summary>The project's customer, read from its partner field.</summary>
    public async Task<OdooRecord?> ProjectCustomerAsync(int project, CancellationToken ct = default)
    {
        // The many2one partner_id comes back as [id, name] when set. Any other value fails the
        // JsonArray cast below, so the method returns null.
        var r = await Execute("project.project", "read", new JsonArray { new JsonArray { project } },
            new JsonObject { ["fields"] = new JsonArray { "partner_id" } }, ct);
        var p = r is JsonArray a ? a.OfType<JsonObject>().FirstOrDefault()?["partner_id"] as JsonArray : null;
        return p != null ? new(p[0]!.GetValue<int>(), p[1]?.ToString() ?? "") : null;
    }

    /// <summary>Is the GarnoTra meetings module installed in this database?</summary>
    public async Task<bool> HasModuleAsync(CancellationToken ct = default)
    {
        // Returns true only when payload is 1. An Odoo error, such as an unknown model, counts as
        // not installed, but HTTP and network failures still propagate.
        try { return (await Execute("garnotra.meeting", "garnotra_app_info",
                new JsonArray(), null, ct) as JsonObject)?["payload"]?.GetValue<int>() == 1; }
        catch (OdooException) { return false; }
    }

    /// <summary>A project's requirement matrix, ordered by code.</summary>
    public async Task<List<Requirement>> RequirementsAsync(int project, CancellationToken ct = default)
    {
        // The domain is [[project_id, =, project]], and the sorting is done by the server.
        var r = await Execute("garnotra.requirement", "search_read",
            new JsonArray { new JsonArray { new JsonArray { "project_id", "=", project } } },
            new JsonObject { ["fields"] = new JsonArray { "code", "name", "area", "odoo_app", "to_be", "fit" },
                             ["order"] = "code" }, ct);
        // Str turns non-string values, such as false for an empty field, into "". The fit text is
        // parsed ignoring case, and anything unparsable becomes Fit.Unknown.
        return r is JsonArray a
            ? a.OfType<JsonObject>().Select(r => new Requirement {
                    Code = Str(r["code"]), Title = Str(r["name"]), Area = Str(r["area"]),
                    OdooApp = Str(r["odoo_app"]), ToBe = Str(r["to_be"]),
                    Fit = Enum.TryParse<Fit>(Str(r["fit"]), true, out var f) ? f : Fit.Unknown }).ToList()
            : new();
    }
    static string Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    static string Snake(Side s) => s switch { Side.Customer => "customer", Side.Us => "us", Side.Partner => "partner", _ => "unknown" };
    /// <summary>
    /// Values other than Unknown are sent as their lowercased enum name.
    /// </summary>
    static string Snake(Priority p) => p == Priority.Unknown ? "unknown" : p.ToString().ToLowerInvariant();
    /// <summary>
    /// Meeting kinds that are not listed are sent as "general".
    /// </summary>
    static string Snake(MeetingKind k) => k switch {
        MeetingKind.Kickoff => "kickoff", MeetingKind.Requirements => "requirements", MeetingKind.Status => "status",
        MeetingKind.Uat => "uat", MeetingKind.GoLive => "golive", MeetingKind.Training => "training", _ => "general" };

    /// <summary>The whole import payload for <c>garnotra_import</c>.</summary>
    public static JsonObject Payload(Meeting m, int project, int partner, bool tasks)
    {
        // A meeting without minutes sends empty lists and the defaults of a new Minutes.
        var min = m.Minutes ?? new Minutes();
        // The start time is sent in UTC with invariant formatting. Duration is in minutes, rounded
        // to one decimal: 754 seconds gives 12.566, which is sent as 12.6. Project and partner ids
        // of 0 or less are sent as null.
        return new JsonObject {
            ["version"] = 1, ["external_id"] = m.Id, ["name"] = m.Title,
            ["date"] = m.Started.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
            ["duration"] = Math.Round(m.Seconds / 60d, 1), ["kind"] = Snake(m.Kind),
            ["project_id"] = project > 0 ? project : null, ["partner_id"] = partner > 0 ? partner : null,
            ["location"] = m.Location, ["language"] = min.Language,
            ["summary"] = min.Summary, ["minutes_html"] = Html.Minutes(m),
            ["transcript"] = m.TranscriptText(),
            ["attendees"] = new JsonArray(m.Attendees.Select(a => (JsonNode)new JsonObject {
                ["name"] = a.Name, ["role"] = a.Role, ["side"] = Snake(a.Side), ["email"] = a.Email }).ToArray()),
            ["decisions"] = new JsonArray(min.Decisions.Select(d => (JsonNode)new JsonObject {
                ["text"] = d.Text, ["time"] = FirstTime(d.Refs) }).ToArray()),
            ["questions"] = new JsonArray(min.Questions.Select(q => (JsonNode)new JsonObject {
                ["text"] = q.Text, ["ask_who"] = q.AskWho, ["time"] = FirstTime(q.Refs) }).ToArray()),
            ["actions"] = new JsonArray(min.Actions.Select((a, i) => (JsonNode)new JsonObject {
                // Keys are A1, A2 and so on, taken from each action's position. SendAsync reads
                // task ids back by the same keys, so the action list must not be reordered between
                // building the payload and reading the reply. An empty due date is sent as null.
                ["key"] = $"A{i + 1}", ["name"] = a.Task, ["owner"] = a.Owner, ["side"] = Snake(a.Side),
                ["due"] = a.Due.Length > 0 ? a.Due : null, ["priority"] = Snake(a.Priority),
                ["time"] = FirstTime(a.Refs), ["create_task"] = tasks }).ToArray()),
            ["requirements"] = new JsonArray(min.Requirements.Select(r => (JsonNode)new JsonObject {
                // Fit uses the same lowercase text that RequirementsAsync parses back. The quote
                // and time both come from the first reference, or "" and 0 when there is none.
                ["code"] = r.Code, ["name"] = r.Title, ["area"] = r.Area, ["odoo_app"] = r.OdooApp,
                ["as_is"] = r.AsIs, ["to_be"] = r.ToBe, ["fit"] = r.Fit == Fit.Unknown ? "unknown" : r.Fit.ToString().ToLowerInvariant(),
                ["solution"] = r.Solution, ["priority"] = Snake(r.Priority), ["is_report"] = r.IsReport,
                ["status"] = r.Status.ToString().ToLowerInvariant(), ["previous"] = r.Previous,
                ["change"] = r.Change, ["quote"] = r.Refs.FirstOrDefault()?.Quote ?? "",
                ["time"] = FirstTime(r.Refs) }).ToArray())
        };
    }

    /// Send the minutes. With the module installed Odoo does the structured
    /// creation; without it the minutes are posted as a note on the project,
    /// and action items can become project tasks.
    public async Task<OdooResult> SendAsync(Meeting m, int project, int partner, bool tasks, CancellationToken ct = default)
    {
        if (await HasModuleAsync(ct))
        {
            // The whole meeting goes in one call, and a reply that is not a JSON object is
            // rejected.
            var r = await Execute("garnotra.meeting", "garnotra_import",
                new JsonArray { Payload(m, project, partner, tasks) }, null, ct) as JsonObject
                ?? throw new UserException(L.T("Odoo ตอบกลับไม่ถูกต้อง"));
            // The server returns the created task ids by action key; they go back into the minutes.
            var tasksByKey = r["tasks"] as JsonObject;
            // Only keys whose value is an integer update an action, so actions without a created
            // task keep their current OdooTask.
            if (m.Minutes != null && tasksByKey != null)
                for (int i = 0; i < m.Minutes.Actions.Count; i++)
                    if (tasksByKey[$"A{i + 1}"] is JsonValue v && v.TryGetValue<int>(out var t)) m.Minutes.Actions[i].OdooTask = t;
            // The record id is required, and a reply without one throws. Both URLs are relative on
            // the server and are prefixed with BaseUrl. The counts are the sizes of the returned
            // tasks and requirements objects.
            return new OdooResult(r["id"]!.GetValue<int>(), BaseUrl + Str(r["url"]), BaseUrl + Str(r["portal_url"]),
                tasksByKey?.Count ?? 0,
                (r["requirements"] as JsonObject)?.Count ?? 0, true);
        }
        // Without the module, a project is needed to attach the note to.
        if (project <= 0)
            throw new UserException(L.T("Odoo นี้ยังไม่ได้ติดตั้งโมดูล garnotra_meeting — เลือกโปรเจกต์เพื่อบันทึกรายงานลงในโปรเจกต์แทน"));
        // The title is HTML-encoded here, and the output of Html.Minutes is appended as it is.
        await Execute("project.project", "message_post", new JsonArray { project }, new JsonObject {
            ["body"] = $"<p><strong>{System.Net.WebUtility.HtmlEncode(m.Title)}</strong></p>" + Html.Minutes(m),
            ["message_type"] = "comment", ["subtype_xmlid"] = "mail.mt_note" }, ct);
        int made = 0;
        if (tasks && m.Minutes != null)
            foreach (var a in m.Minutes.Actions.Where(a => a.OdooTask == 0))
            {
                // The task name is cut to its first 250 characters, while the description keeps
                // the full text, HTML-encoded.
                var v = new JsonObject { ["name"] = a.Task.Length > 250 ? a.Task[..250] : a.Task,
                    ["project_id"] = project, ["description"] = $"<p>{System.Net.WebUtility.HtmlEncode(a.Task)}</p><p>{System.Net.WebUtility.HtmlEncode(m.Title)} — {System.Net.WebUtility.HtmlEncode(a.Owner)}</p>" };
                if (a.Due.Length > 0) v["date_deadline"] = a.Due;
                var created = await Execute("project.task", "create", new JsonArray { v }, null, ct);
                // create may return a bare id or a list of ids. Anything else stores 0, but the
                // action is still counted in made.
                a.OdooTask = created is JsonValue t2 && t2.TryGetValue<int>(out var id2) ? id2 : (created is JsonArray ja && ja.Count > 0 ? ja[0]!.GetValue<int>() : 0);
                made++;
            }
        // No meeting record exists on this path, so the id is 0, there is no portal URL, and the
        // link points to the project's task list.
        return new OdooResult(0, $"{BaseUrl}/odoo/action-project.act_project_project_2_project_task_all?active_id={project}", "", made, 0, false);
    }

    /// <summary>
    /// Sends the minutes with the project's customer as partner, and records in the meeting where
    /// they went. Sending again updates the same record: the payload carries the meeting's id, and
    /// actions that already have a task get none.
    /// </summary>
    public async Task<OdooResult> UpsertAsync(Meeting m, OdooRecord? project, bool tasks, CancellationToken ct)
    {
        // Without a project no partner is looked up, and both ids go to SendAsync as 0.
        var partner = project != null ? await ProjectCustomerAsync(project.Id, ct) : null;
        var r = await SendAsync(m, project?.Id ?? 0, partner?.Id ?? 0, tasks, ct);
        // Sent is local time. MeetingId is 0 when the note fallback was used.
        m.Odoo = new OdooLink { Sent = DateTime.Now, ProjectId = project?.Id ?? 0, ProjectName = project?.Name ?? "",
            MeetingId = r.MeetingId, Url = r.Url };
        return r;
    }

    public async Task<int> CreateAsync(string model, JsonObject values, CancellationToken ct = default)
    {
        var r = await Execute(model, "create", new JsonArray { values }, null, ct);
        // Like task creation in SendAsync, this accepts a bare id or a list, and returns 0
        // otherwise.
        return r is JsonValue v && v.TryGetValue<int>(out var i) ? i : (r is JsonArray a && a.Count > 0 ? a[0]!.GetValue<int>() : 0);
    }
    /// <summary>
    /// write takes a list of ids followed by the values, here a single id.
    /// </summary>
    public async Task WriteAsync(string model, int id, JsonObject values, CancellationToken ct = default)
        => await Execute(model, "write", new JsonArray { new JsonArray { id }, values }, null, ct);

    /// <summary>
    /// A result that is not an array gives an empty JsonArray.
    /// </summary>
    public async Task<JsonArray> SearchReadAsync(string model, JsonArray domain, string[] fields, CancellationToken ct = default)
        => await Execute(model, "search_read", new JsonArray { domain },
            new JsonObject { ["fields"] = new JsonArray(fields.Select(f => (JsonNode)f).ToArray()) }, ct) as JsonArray ?? new();

    /// <summary>
    /// Returns the At of the first reference, or 0 when the list is empty.
    /// </summary>
    internal static double FirstTime(List<Ref> refs) => refs.FirstOrDefault()?.At ?? 0;

    public void Dispose() => http.Dispose();
}
