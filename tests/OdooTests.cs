/*
 * Tests the Odoo client against an in-process fake JSON-RPC server. Each test builds a FakeOdoo
 * and seeds its record store with Add. It then makes a client bound to the fake's URL, logs in,
 * calls the client and inspects the rows the fake kept. The fake answers requests on a background
 * loop until Dispose closes its listener. Its module flag decides whether models named
 * "garnotra.*" exist. That flag splits the tests between the single-import path and the path that
 * posts a note and creates tasks. Ids come from one counter shared by all models.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using IxveLix.Integrations;
using IxveLix.Meetings;

namespace IxveLix.Tests;

public class OdooTests
{
    /// <summary>
    /// The title holds angle brackets so the note test can check HTML escaping. Only the first
    /// action has a due date, and the single requirement is marked as a gap.
    /// </summary>
    static Meeting Sample() => new()
    {
        Id = Library.NewId(), Title = "Kick-off <Alpha>", Started = DateTime.Now, Seconds = 900,
        Minutes = new()
        {
            Summary = "Scope agreed",
            Actions = [new() { Task = "Install Odoo", Owner = "Nok", Due = "2030-01-31" }, new() { Task = "Train users" }],
            Requirements = [new() { Code = "R1", Title = "Credit limit", ToBe = "Block orders over the limit", Fit = Fit.Gap }],
        },
    };

    [Fact]
    public async Task RefusedLoginSaysWhatToCheck()
    {
        // The fake's login answers false unless the database, user and key all equal its
        // constants, so any other key is a refused login.
        using var odoo = new FakeOdoo(module: true);
        using var c = odoo.Client("wrong key");
        var ex = await Assert.ThrowsAsync<UserException>(() => c.LoginAsync());
        const string th = "เข้าสู่ระบบ Odoo ไม่ได้ — ตรวจฐานข้อมูล ผู้ใช้ และ API key";
        // The message may be the Thai text or its English pair, depending on the interface
        // language. Single also fails if the Thai text has no unique pair in En.Pairs.
        Assert.Contains(ex.Message, new[] { th, En.Pairs.Single(p => p.Th == th).En });
    }

    [Fact]
    public async Task WithTheModuleOneImportIsSentAndUpdatedOnResend()
    {
        using var odoo = new FakeOdoo(module: true);
        var partner = odoo.Add("res.partner", new() { ["name"] = "Acme" });
        // partner_id is stored as an [id, name] pair, the form Odoo reads a many2one in. The
        // partner id checked on the sent meeting below comes from this pair.
        var project = odoo.Add("project.project", new() { ["name"] = "Alpha", ["partner_id"] = new JsonArray(partner, "Acme") });
        using var c = odoo.Client();
        await c.LoginAsync();
        Assert.True(await c.HasModuleAsync());
        var m = Sample();

        var r = await c.UpsertAsync(m, new(project, "Alpha"), true, default);

        // Import keeps a copy of the payload as the meeting row, so this row is exactly what the
        // client sent to garnotra_import.
        var sent = Assert.Single(odoo.Model("garnotra.meeting"));
        Assert.Equal((m.Id, m.Title, project, partner), ((string)sent["external_id"]!, (string)sent["name"]!, (int)sent["project_id"]!, (int)sent["partner_id"]!));
        Assert.Equal(["Install Odoo", "Train users"], sent["actions"]!.AsArray().Select(a => (string)a!["name"]!));
        Assert.Equal("gap", (string)sent["requirements"]![0]!["fit"]!);
        var tasks = odoo.Model("project.task");
        // Both actions got task ids from the import's task map, written back to each action's
        // OdooTask in order.
        Assert.Equal(tasks.Select(t => (int)t["id"]!), m.Minutes!.Actions.Select(a => a.OdooTask));
        Assert.Equal(2, r.Tasks);
        var id = (int)sent["id"]!;
        // MeetingId is the record id Import returned. The Url is the client's BaseUrl joined to
        // the relative url Import answers with.
        Assert.Equal((project, "Alpha", id, $"{c.BaseUrl}/odoo/garnotra.meeting/{id}"), (m.Odoo!.ProjectId, m.Odoo.ProjectName, m.Odoo.MeetingId, m.Odoo.Url));
        Assert.InRange(m.Odoo.Sent, DateTime.Now.AddMinutes(-1), DateTime.Now);
        // A later summary reads the project's requirements through the link.
        Assert.Equal("R1", Assert.Single(await c.RequirementsAsync(m.Odoo.ProjectId)).Code);

        // The resend carries the same meeting Id as external_id, so Import finds the stored record
        // and replaces it in place instead of adding one.
        m.Title = "Kick-off, revised";
        var before = m.Minutes.Actions.Select(a => a.OdooTask).ToList();
        await c.UpsertAsync(m, new(project, "Alpha"), true, default);

        Assert.Equal("Kick-off, revised", (string)Assert.Single(odoo.Model("garnotra.meeting"))["name"]!);
        // Still two tasks: the stored task map already holds both action keys, so Import creates
        // none.
        Assert.Equal(2, odoo.Model("project.task").Count);
        Assert.Equal(before, m.Minutes.Actions.Select(a => a.OdooTask));
        Assert.Equal(id, m.Odoo.MeetingId);
    }

    [Fact]
    public async Task WithoutTheModuleANoteIsPostedAndOnlyNewActionsBecomeTasks()
    {
        // Without the module every "garnotra.*" call throws in the fake and comes back as a
        // JSON-RPC error. HasModuleAsync is expected to report false from that.
        using var odoo = new FakeOdoo(module: false);
        // false is how Odoo reports an empty many2one.
        var project = odoo.Add("project.project", new() { ["name"] = "Beta", ["partner_id"] = false });
        // An existing task, put on the second action below, so only the first action should become
        // a new task.
        var old = odoo.Add("project.task", new() { ["name"] = "Train users", ["project_id"] = project });
        using var c = odoo.Client();
        await c.LoginAsync();
        Assert.False(await c.HasModuleAsync());
        var m = Sample();
        m.Minutes!.Actions[1].OdooTask = old;

        var r = await c.UpsertAsync(m, new(project, "Beta"), true, default);

        // The minutes go to the project as a chatter note through message_post. The fake stores
        // the note as a mail.message row whose res_id is the project id.
        var note = Assert.Single(odoo.Model("mail.message"));
        Assert.Equal((project, "mail.mt_note"), ((int)note["res_id"]!, (string)note["subtype_xmlid"]!));
        // The title's angle brackets arrive as entities, so the note body is HTML-escaped.
        Assert.Contains("Kick-off &lt;Alpha&gt;", (string)note["body"]!);
        // The newest task is the one just created, carrying the first action's name and its Due as
        // date_deadline.
        var made = odoo.Model("project.task")[^1];
        Assert.Equal(("Install Odoo", project, "2030-01-31"), ((string)made["name"]!, (int)made["project_id"]!, (string)made["date_deadline"]!));
        Assert.Equal([(int)made["id"]!, old], m.Minutes.Actions.Select(a => a.OdooTask));
        Assert.Equal(1, r.Tasks);
        // No meeting record exists without the module, so MeetingId stays 0 and the Url opens the
        // project through active_id.
        Assert.Equal((project, "Beta", 0), (m.Odoo!.ProjectId, m.Odoo.ProjectName, m.Odoo.MeetingId));
        Assert.EndsWith($"active_id={project}", m.Odoo.Url);

        m.Minutes.Actions.Add(new() { Task = "Migrate stock" });
        var first = m.Minutes.Actions[0].OdooTask;
        await c.UpsertAsync(m, new(project, "Beta"), true, default);

        // Each send posts another note (now two), while only the newly added action becomes a task
        // (now three).
        Assert.Equal(2, odoo.Model("mail.message").Count);
        Assert.Equal(3, odoo.Model("project.task").Count);
        Assert.Equal([first, old, (int)odoo.Model("project.task")[^1]["id"]!], m.Minutes.Actions.Select(a => a.OdooTask));

        // Without the module the minutes need a project; a refused send records no link.
        var loose = Sample();
        // With no project and no module there is nowhere to send the minutes.
        await Assert.ThrowsAsync<UserException>(() => c.UpsertAsync(loose, null, false, default));
        Assert.Null(loose.Odoo);
    }

    [Fact]
    public void OnAThaiWindowsTheOdooDateAndThePromptDateKeepTheGregorianYear()
    {
        // The culture is process-visible state, so it is saved here and restored in finally for
        // the tests that run after.
        var before = System.Globalization.CultureInfo.CurrentCulture;
        // th-TH formats dates in the Thai Buddhist calendar by default, so 2026 would print as
        // 2569 (2026 + 543) unless the code formats invariantly.
        System.Globalization.CultureInfo.CurrentCulture = new("th-TH");
        try
        {
            var m = Sample();
            m.Started = new DateTime(2026, 6, 15, 12, 0, 0, DateTimeKind.Local);

            Assert.StartsWith("2026-06-15", (string)OdooClient.Payload(m, 0, 0, false)["date"]!);
            Assert.Contains("\nDate: 2026-06-15 ", IxveLix.Ai.Writer.Context(m, []));
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = before; }
    }

    [Fact]
    public async Task RequirementsAreReadByCodeAndAnUnknownFitStaysUnknown()
    {
        using var odoo = new FakeOdoo(module: true);
        var p = odoo.Add("project.project", new() { ["name"] = "Alpha", ["partner_id"] = false });
        // R2 is added before R1, so getting R1 first proves the read is ordered by code.
        odoo.Add("garnotra.requirement", new() { ["project_id"] = p, ["code"] = "R2", ["name"] = "Credit limit", ["area"] = "Sales",
            ["odoo_app"] = "sale", ["to_be"] = "Block orders", ["fit"] = "customization" });
        // Fields holding false must come back as empty strings. The "partial" fit has to come back
        // as Fit.Unknown.
        odoo.Add("garnotra.requirement", new() { ["project_id"] = p, ["code"] = "R1", ["name"] = "Lot tracking", ["area"] = false,
            ["odoo_app"] = false, ["to_be"] = false, ["fit"] = "partial" });
        // Belongs to another project id, so it must be filtered out by the project_id domain.
        odoo.Add("garnotra.requirement", new() { ["project_id"] = p + 1000, ["code"] = "R0", ["name"] = "Other project", ["fit"] = "standard" });
        using var c = odoo.Client();
        await c.LoginAsync();

        var r = await c.RequirementsAsync(p);

        Assert.Equal(["R1", "R2"], r.Select(x => x.Code));
        Assert.Equal(("Credit limit", "Sales", "sale", "Block orders", Fit.Customization), (r[1].Title, r[1].Area, r[1].OdooApp, r[1].ToBe, r[1].Fit));
        Assert.Equal(("Lot tracking", "", "", "", Fit.Unknown), (r[0].Title, r[0].Area, r[0].OdooApp, r[0].ToBe, r[0].Fit));
    }
}

/// <summary>
/// A small Odoo on 127.0.0.1: answers JSON-RPC login and the model calls the client makes from
/// the records it keeps, with the meetings module or without it.
/// </summary>
sealed class FakeOdoo : IDisposable
{
    /// <summary>
    /// These are the only credentials login accepts. Uid is what login returns, and every later
    /// call must carry it.
    /// </summary>
    const string Db = "odoo", User = "pm@example.com", Key = "key-1";
    const int Uid = 2;
    readonly HttpListener listener = new();
    readonly bool module;
    /// <summary>
    /// Rows per model name. The lists are live: tests read them and Import writes to them directly.
    /// </summary>
    readonly Dictionary<string, List<JsonObject>> rows = [];
    /// <summary>
    /// Add increments the counter before using it, so the first id handed out is 101.
    /// </summary>
    int next = 100;
    public string Url { get; }

    public FakeOdoo(bool module)
    {
        this.module = module;
        // Binding to port 0 lets the system pick a free loopback port. That port is then reused
        // for the HttpListener prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(Url);
        listener.Start();
        // Fire-and-forget: the loop ends when GetContextAsync throws after Dispose.
        _ = ServeAsync();
    }

    /// <summary>
    /// The key defaults to the accepted one; tests pass another to see a refused login.
    /// </summary>
    public OdooClient Client(string key = Key) => new(Url, Db, User, key);

    /// <summary>
    /// Unknown models get an empty list stored on first access, so reads never fail and later Adds
    /// land in the same list.
    /// </summary>
    public List<JsonObject> Model(string model) => rows.TryGetValue(model, out var r) ? r : rows[model] = [];

    public int Add(string model, JsonObject row)
    {
        row["id"] = ++next;
        Model(model).Add(row);
        return next;
    }

    async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext c;
            try { c = await listener.GetContextAsync(); }
            catch { return; }
            var call = JsonNode.Parse(c.Request.InputStream)!;
            // The request's id is echoed so the client can pair the answer with its call.
            var answer = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = call["id"]?.DeepClone() };
            try { answer["result"] = Answer(call["params"]!); }
            catch (Exception ex)
            {
                // Any exception from Answer becomes an Odoo-style server error with the exception
                // type name in data.name. This is how a missing module and a bad login reach the
                // client.
                answer["error"] = new JsonObject { ["code"] = 200, ["message"] = "Odoo Server Error",
                    ["data"] = new JsonObject { ["name"] = ex.GetType().Name, ["message"] = ex.Message } };
            }
            var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
            c.Response.ContentType = "application/json";
            await c.Response.OutputStream.WriteAsync(bytes);
            c.Response.Close();
        }
    }

    JsonNode? Answer(JsonNode p)
    {
        // For login, args are [db, user, key]. For model calls they are [db, uid, key, model,
        // method, args, kwargs].
        var a = p["args"]!.AsArray();
        if ((string)p["service"]! == "common" && (string)p["method"]! == "login")
            return (string)a[0]! == Db && (string)a[1]! == User && (string)a[2]! == Key ? (JsonNode)Uid : false;
        if ((string)a[0]! != Db || (int)a[1]! != Uid || (string)a[2]! != Key) throw new UnauthorizedAccessException("Access Denied");
        string model = (string)a[3]!, method = (string)a[4]!;
        JsonArray args = a[5]!.AsArray();
        JsonObject kw = a[6]!.AsObject();
        // Models named "garnotra.*" exist only with the module.
        if (model.StartsWith("garnotra.") && !module) throw new KeyNotFoundException(model);
        switch (method)
        {
            case "garnotra_app_info": return new JsonObject { ["payload"] = 1 };
            case "garnotra_import": return Import(args[0]!.AsObject());
            case "name_search":
                // A case-insensitive substring match on name, capped by the limit keyword,
                // answered as [id, name] pairs.
                return new JsonArray(Model(model).Where(r => ((string)r["name"]!).Contains((string)args[0]!, StringComparison.OrdinalIgnoreCase))
                    .Take((int)kw["limit"]!).Select(r => (JsonNode)new JsonArray(r["id"]!.DeepClone(), r["name"]!.DeepClone())).ToArray());
            case "read":
                return Pick(Model(model).Where(r => args[0]!.AsArray().Any(id => (int)id! == (int)r["id"]!)), kw["fields"]!.AsArray());
            case "search_read":
                // Only "=" domain terms are supported, and a row must match all of them.
                // DeepEquals means an int id only matches an int.
                var found = Model(model).Where(r => args[0]!.AsArray().All(t => (string)t![1]! == "=" && JsonNode.DeepEquals(r[(string)t[0]!], t[2])));
                // Ordinal order on the named field, so "R1" sorts before "R2".
                if (kw["order"] is JsonNode order) found = found.OrderBy(r => (string?)r[(string)order!], StringComparer.Ordinal);
                return Pick(found, kw["fields"]!.AsArray());
            case "message_post":
                return Add("mail.message", new JsonObject { ["model"] = model, ["res_id"] = args[0]!.DeepClone(),
                    ["body"] = kw["body"]!.DeepClone(), ["subtype_xmlid"] = kw["subtype_xmlid"]!.DeepClone() });
            case "create": return Add(model, args[0]!.DeepClone().AsObject());
            default: throw new MissingMethodException(model, method);
        }
    }

    /// <summary>The asked fields of each row, false where a row has none (as Odoo answers for an empty field).</summary>
    static JsonArray Pick(IEnumerable<JsonObject> found, JsonArray fields) => new(found.Select(r => (JsonNode)new JsonObject(
        fields.Select(f => KeyValuePair.Create((string)f!, r[(string)f!]?.DeepClone() ?? (JsonNode)false))
            .Prepend(KeyValuePair.Create("id", r["id"]!.DeepClone())))).ToArray());

    /// <summary>
    /// The module's import: one record per external id, a task per action that asks for one and
    /// has none yet, and the requirements on the project.
    /// </summary>
    JsonObject Import(JsonObject payload)
    {
        // An existing meeting is found by its external_id; a new one has none.
        var meetings = Model("garnotra.meeting");
        var rec = meetings.FirstOrDefault(r => JsonNode.DeepEquals(r["external_id"], payload["external_id"]));
        // The task map keyed by action key starts from the stored record on a resend, or empty for
        // a new meeting.
        var tasks = rec?["tasks"]!.DeepClone().AsObject() ?? new JsonObject();
        // A task is created only for an action that asks for one and whose key is not yet in the
        // map. That is why resends create no duplicates.
        foreach (var action in payload["actions"]!.AsArray())
            if ((bool)action!["create_task"]! && tasks[(string)action["key"]!] == null)
                tasks[(string)action["key"]!] = Add("project.task", new JsonObject {
                    ["name"] = action["name"]!.DeepClone(), ["project_id"] = payload["project_id"]?.DeepClone() });
        // The stored row is a copy of the payload. An existing record keeps its id and is replaced
        // at the same position in the list.
        var row = payload.DeepClone().AsObject();
        int id;
        if (rec == null) id = Add("garnotra.meeting", row);
        else { id = (int)rec["id"]!; row["id"] = id; meetings[meetings.IndexOf(rec)] = row; }
        // The task map is saved on the row so the next import can see which keys already have
        // tasks.
        row["tasks"] = tasks.DeepClone();
        // This meeting's requirements are removed and added again, so a resend replaces them
        // instead of piling up, and they get new ids each time.
        Model("garnotra.requirement").RemoveAll(r => (int?)r["meeting_id"] == id);
        var reqs = new JsonObject();
        foreach (var r in payload["requirements"]!.AsArray())
        {
            var req = r!.DeepClone().AsObject();
            req["project_id"] = payload["project_id"]?.DeepClone();
            req["meeting_id"] = id;
            reqs[(string)r["code"]!] = Add("garnotra.requirement", req);
        }
        // The urls are relative; the client prefixes its own base URL.
        return new JsonObject { ["id"] = id, ["url"] = $"/odoo/garnotra.meeting/{id}", ["portal_url"] = $"/my/meetings/{id}",
            ["tasks"] = tasks, ["requirements"] = reqs };
    }

    /// <summary>
    /// Closing the listener makes the pending GetContextAsync throw, which ends ServeAsync.
    /// </summary>
    public void Dispose() => listener.Close();
}
