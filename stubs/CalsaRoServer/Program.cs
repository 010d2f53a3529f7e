// Stand-in for the checklist server that CalsaRoApiClient talks to, and for the group's hosted
// single-sign-on page that ServerHostedLoginViewModel opens. It serves every call the client makes,
// in the shapes the client sends and reads, under both base URL shapes
// (/v1/groups/{group}/... and /api/v1/...). Start: dotnet CalsaRoServer.dll --urls http://127.0.0.1:5080
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using CalsaRoServer;
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Renderers.SmartCore.Netstandard;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();
var state = ServerState.Load(Path.Combine(AppContext.BaseDirectory, "data"));
var S = state.Lock;

// The group is the path segment. The /api/v1 shape names it only in the host name, which
// CALSARO_SERVER replaces, so it is served as the "dev" group.
string GroupOf(HttpContext ctx) =>
    ctx.Request.RouteValues.TryGetValue("group", out var g) ? g?.ToString().ToLowerInvariant() : "dev";

// Basic (user:password) or the key handed out at sign-in; null when neither is valid.
SeedUser Caller(HttpRequest req)
{
    var auth = req.Headers.Authorization.ToString();
    if (auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
    {
        var pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6).Trim())).Split(':', 2);
        return pair.Length == 2 ? state.CheckPassword(pair[0], pair[1]) : null;
    }
    var key = req.Headers["X-BrandM8-Key"].ToString();
    lock (S) return key != "" && state.Keys.TryGetValue(key, out var id) ? state.FindUser(id.ToString()) : null;
}

// Bodies the client sends as a JSON string ("" or zipped XML); a raw body is taken as is.
async Task<string> BodyString(HttpRequest req)
{
    var text = await new StreamReader(req.Body).ReadToEndAsync();
    return text.StartsWith("\"") ? JsonSerializer.Deserialize<string>(text) : text;
}

int Q(HttpRequest req, string name) => int.TryParse(req.Query[name], out var v) ? v : 0;

foreach (var prefix in new[] { "/v1/groups/{group}", "/api/v1" })
{
    var open = app.MapGroup(prefix).AddEndpointFilter(async (ctx, next) =>
        state.Seed.Groups.ContainsKey(GroupOf(ctx.HttpContext)) ? await next(ctx) : Results.NotFound());
    var api = open.MapGroup("").AddEndpointFilter(async (ctx, next) =>
        Caller(ctx.HttpContext.Request) == null ? Results.Unauthorized() : await next(ctx));

    open.MapGet("application/appconfig", (HttpContext ctx) => state.Seed.Groups[GroupOf(ctx)]);

    open.MapPost("users/authenticate", (AuthRequest req) =>
    {
        var u = state.CheckPassword(req.Username, req.Password);
        lock (S) return SignedAuth(u);
    });

    api.MapGet("users/{key}", (string key) => state.FindUser(key) is { } u ? Results.Ok(u.User) : Results.NotFound());
    api.MapGet("users/{key}/stores", (string key) => state.FindUser(key) is { } u ? Results.Ok(state.StoresOf(u.User)) : Results.NotFound());

    api.MapGet("checklists/candidates", (HttpRequest req) =>
    {
        var user = state.FindUser(Q(req, "user").ToString())?.User;
        var store = state.FindStore(Q(req, "store"));
        if (user == null || store == null || !user.StoreIds.Contains(store.Id)) return Results.StatusCode(403);
        lock (S) return Results.Ok(state.Candidates(user, store));
    });

    // Start a checklist, or hand back this user's unfinished run of it.
    api.MapPost("checklists/candidates/{pubid:guid}", (Guid pubid, HttpRequest req) =>
    {
        var user = state.FindUser(Q(req, "user").ToString())?.User;
        var store = state.FindStore(Q(req, "store"));
        lock (S)
        {
            var c = user == null || store == null ? null : state.PublishedAt(user, store).FirstOrDefault(p => p.PublishedId == pubid);
            if (c == null) return Results.NotFound();
            var run = state.OpenRun(pubid, user.Id, store.Id);
            if (run == null && state.RecurRemain(c, user.Id, store) == 0) return Results.Conflict();
            return Results.Ok(state.Live(run ?? state.NewRun(c, user.Id, store.Id), true));
        }
    });

    // A checklist the app started offline with its own live id; asking again changes nothing.
    api.MapPost("checklists/candidates/{pubid:guid}/offline", (Guid pubid, HttpRequest req) =>
    {
        var user = state.FindUser(req.Query["userguid"]);
        var c = state.FindChecklist(pubid);
        if (user == null || c == null || !Guid.TryParse(req.Query["liveid"], out var liveId)) return Results.NotFound();
        lock (S)
        {
            if (state.FindRun(liveId) != null) return Results.Ok();
            state.NewRun(c, user.User.Id, Q(req, "storeid"), liveId, ServerState.ParseUtc(req.Query["liveutc"]));
            return Results.StatusCode(201);
        }
    });

    api.MapGet("checklists/live/{liveid:guid}", (Guid liveid, HttpRequest req) =>
    {
        lock (S) return state.FindRun(liveid) is { } r ? Results.Ok(state.Live(r, req.Query["source"] != "status")) : Results.NotFound();
    });

    // Save part-way or finish: the body is the zipped questionnaire XML as a JSON string.
    foreach (var (verb, finish) in new[] { ("save", false), ("finish", true) })
        api.MapPost("checklists/live/{liveid:guid}/" + verb, async (Guid liveid, HttpRequest req) =>
        {
            var xml = await BodyString(req);
            lock (S)
            {
                if (state.FindRun(liveid) is not { } r) return Results.NotFound();
                state.Store(r, xml, finish);
                return Results.Ok();
            }
        });

    // Finish of a run started offline: recorded even if its start never reached the server.
    api.MapPost("checklists/live/{liveid:guid}/finishoffline", async (Guid liveid, HttpRequest req) =>
    {
        var xml = await BodyString(req);
        var user = state.FindUser(req.Query["userguid"]);
        Guid.TryParse(req.Query["publishedid"], out var pubid);
        lock (S)
        {
            var r = state.FindRun(liveid);
            if (r == null && (user == null || state.FindChecklist(pubid) == null)) return Results.NotFound();
            r ??= state.NewRun(state.FindChecklist(pubid), user.User.Id, Q(req, "storeid"), liveid, ServerState.ParseUtc(req.Query["liveutc"]));
            state.Store(r, xml, true);
            return Results.Ok();
        }
    });

    api.MapPost("checklists/live/{liveid:guid}/cancel", (Guid liveid, HttpRequest req) =>
    {
        lock (S)
        {
            if (state.FindRun(liveid) is not { } r || r.UserGuid.ToString() != req.Query["userguid"].ToString()) return Results.NotFound();
            r.Status = "cancelled";
            return Results.Ok();
        }
    });

    // Start a child checklist from an "Include Checklists" question of a live parent.
    api.MapPost("checklists/live/{liveid:guid}/included", (Guid liveid, IncludedChecklistRequest body) =>
    {
        lock (S)
        {
            if (state.FindRun(liveid) is not { } parent) return Results.NotFound();
            state.Store(parent, body.ChecklistData, false);
            var child = state.IncludedTemplate(parent.Xml, body.StepId, body.QuestionId, body.IncludedQuestionItemId);
            if (child == null) return Results.NotFound();
            var run = state.NewChildRun(parent, child);
            return Results.Ok(new StartIncludedChecklistResponse { ParentLiveHeader = state.Live(parent, false), ChildLiveHeader = state.Live(run, true) });
        }
    });

    api.MapPost("checklists/live/included/{liveid:guid}/finish", (Guid liveid, IncludedChecklistRequest body) =>
    {
        lock (S)
        {
            if (state.FindRun(liveid) is not { } r) return Results.NotFound();
            state.Store(r, body.ChecklistData, true);
            return Results.Ok();
        }
    });

    // A child started offline (and maybe its parent too): both are recorded with the app's ids.
    IResult OfflineIncluded(Guid liveid, OfflineIncludedChecklistRequest body, bool finish)
    {
        lock (S)
        {
            var parent = state.FindRun(body.ParentLiveId);
            if (parent == null)
            {
                var user = state.FindUser(body.UserGuid.ToString());
                var pc = state.FindChecklist(body.ParentPublishedId);
                if (user == null || pc == null) return Results.NotFound();
                parent = state.NewRun(pc, user.User.Id, body.StoreId, body.ParentLiveId, ServerState.ParseUtc(body.ParentLiveDateUtc));
            }
            state.Store(parent, body.ParentChecklistData, false);
            var r = state.FindRun(liveid);
            if (r == null)
            {
                var child = state.IncludedTemplate(parent.Xml, body.StepId, body.QuestionId, body.IncludedQuestionItemId);
                if (child == null) return Results.NotFound();
                r = state.NewChildRun(parent, child, liveid, ServerState.ParseUtc(body.LiveDateUtc));
            }
            state.Store(r, body.ChecklistData, finish);
            return Results.Ok();
        }
    }
    api.MapPost("checklists/live/included/{liveid:guid}/startoffline", (Guid liveid, OfflineIncludedChecklistRequest body) => OfflineIncluded(liveid, body, false));
    api.MapPost("checklists/live/included/{liveid:guid}/finishoffline", (Guid liveid, OfflineIncludedChecklistRequest body) => OfflineIncluded(liveid, body, true));

    // One path: the list of a run's photos, or with stepid and questionid one photo's bytes.
    api.MapGet("checklists/live/{liveid:guid}/photos", (Guid liveid, HttpRequest req) =>
    {
        lock (S)
        {
            if (Guid.TryParse(req.Query["stepid"], out var step) && Guid.TryParse(req.Query["questionid"], out var question))
                return state.Photos.TryGetValue((liveid, step, question), out var p) ? Results.Bytes(p.Data, p.ContentType) : Results.NotFound();
            return Results.Ok(Photos(liveid));
        }
    });

    api.MapPost("checklists/live/{liveid:guid}/photos", async (Guid liveid, HttpRequest req) =>
    {
        var file = (await req.ReadFormAsync()).Files["photo"];
        var ids = file?.FileName.Split(':');
        if (ids == null || ids.Length != 2 || !Guid.TryParse(ids[0], out var step) || !Guid.TryParse(ids[1], out var question)) return Results.BadRequest();
        var data = new MemoryStream();
        await file.CopyToAsync(data);
        lock (S)
        {
            if (state.FindRun(liveid) == null) return Results.NotFound();
            state.Photos[(liveid, step, question)] = (file.ContentType, data.ToArray());
            return Results.Ok(Photos(liveid));
        }
    });

    api.MapPost("pushdevices/register", (PushDeviceRegisterRequest body) => RecordDevice(body));
    api.MapPost("pushdevices/storeregister", (PushDeviceRegisterRequest body) => { RecordDevice(body); return Results.Ok(); });
    api.MapPost("pushdevices/unregister", (PushDeviceRegisterRequest body) => { lock (S) state.Devices.Remove(body.DeviceToken); return Results.Ok(); });

    // "2.3.1 (57)": the part before the build number is compared with the server's own version.
    api.MapGet("application/version", (HttpRequest req) => new AppVersion
    {
        UpgradeAvailable = Version.TryParse(req.Query["currentversion"].ToString().Split(' ')[0], out var v) && v < Version.Parse(state.Seed.AppVersion)
    });
    api.MapGet("application/utctime", () => new TimeCheck { UtcTime = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") });
    api.MapGet("application/weblinks", () => state.Seed.WebLinks);

    // filter: "assettype=0 or assettype=1" / "propertytype=temperature"; since: "yyyy-MM-dd HH:mm:ssZ".
    List<string> FilterValues(HttpRequest req) =>
        req.Query.ContainsKey("filter") ? req.Query["filter"].ToString().Split(" or ").Select(f => f.Split('=').Last().Trim()).ToList() : null;
    api.MapGet("stores/{storeid:int}/assets", (int storeid, HttpRequest req) =>
    {
        var types = FilterValues(req);
        return state.Seed.Assets.Where(a => a.StoreId == storeid && (types == null || types.Contains(a.Asset.AssetType.Id.ToString()))).Select(a => a.Asset).ToList();
    });
    api.MapGet("assets/{assetid:guid}/properties", (Guid assetid, HttpRequest req) =>
    {
        if (!state.AssetHistory.TryGetValue(assetid, out var history)) return Results.NotFound();
        var types = FilterValues(req);
        var since = req.Query.ContainsKey("since") ? ServerState.ParseUtc(req.Query["since"]) : DateTime.MinValue;
        return Results.Ok(history.Where(p => (types == null || types.Contains(p.PropertyType)) && p.LastChangedUtc >= since).ToList());
    });

    // Offline cache: which publications to (re)download, then each one with its child templates.
    IResult Cacheable(HttpRequest req, Dictionary<Guid, DateTime?> held)
    {
        var user = state.FindUser(Q(req, "user").ToString())?.User;
        var store = state.FindStore(Q(req, "store"));
        if (user == null || store == null) return Results.NotFound();
        lock (S) return Results.Ok(state.Cacheable(user, store, held));
    }
    api.MapPost("checklists/cacheablecandidates", (HttpRequest req, List<Guid> ids) => Cacheable(req, ids.Distinct().ToDictionary(id => id, id => (DateTime?)null)));
    api.MapPost("checklists/cacheablecandidates2", (HttpRequest req, CacheableCandidatesRequest body) =>
        Cacheable(req, body.CurrentlyCached.ToDictionary(c => c.PublishedHeaderId, c => (DateTime?)c.DateCached.ToUniversalTime())));
    api.MapGet("checklists/precache/{pubid:guid}", (Guid pubid, HttpRequest req) =>
        state.FindChecklist(pubid) is { } c ? Results.Ok(state.Precache(c, Q(req, "user"), Q(req, "store"))) : Results.NotFound());
}

// Signed as the app's Security.VerifyAuthReponse checks.
AuthResponse SignedAuth(SeedUser u)
{
    var resp = u == null ? new AuthResponse() : new AuthResponse { Authenticated = true, UserId = u.User.Id, Key = state.NewKey(u.User.Id) };
    resp.Signature = Security.Sign(resp);
    return resp;
}

// The latest registration of each device token, printed as it is recorded.
PushDeviceRegisterRequest RecordDevice(PushDeviceRegisterRequest body)
{
    lock (S) state.Devices[body.DeviceToken] = body;
    Console.WriteLine($"Push device {body.DeviceToken}: user {body.UserId}, group {body.GroupCode}, store {body.StoreId}, platform {body.Platform}");
    return body;
}

List<Photo> Photos(Guid liveId) => state.Photos.Keys.Where(k => k.Item1 == liveId)
    .Select(k => new Photo { LiveId = k.Item1, StepId = k.Item2, QuestionId = k.Item3, ContentType = state.Photos[k].ContentType }).ToList();

// The hosted sign-in page (single sign-on). A user and password it holds end on
// /App/Account/Complete?authresponse=<URL-encoded AuthResponse JSON>, where the app's web view stops.
string LoginPage(string error) => "<!DOCTYPE html><html><head><title>Sign in</title></head><body><h1>Sign in</h1>" +
    (error == null ? "" : $"<p id=\"error\">{error}</p>") +
    "<form method=\"post\" action=\"/App/Account/Login\">" +
    "<label>User name <input type=\"text\" name=\"username\" /></label><label>Password <input type=\"password\" name=\"password\" /></label>" +
    "<button type=\"submit\">Sign in</button></form></body></html>";
app.MapGet("/App/Account/Login", () => Results.Content(LoginPage(null), "text/html"));
app.MapPost("/App/Account/Login", async (HttpRequest req) =>
{
    var form = await req.ReadFormAsync();
    var u = state.CheckPassword(form["username"], form["password"]);
    if (u == null) return Results.Content(LoginPage("Invalid user name or password."), "text/html");
    string json;
    lock (S) json = JsonSerializer.Serialize(SignedAuth(u));
    return Results.Redirect("/App/Account/Complete?authresponse=" + Uri.EscapeDataString(json));
});

app.Run();
