// Stand-in for the cloud server behind QualabexApiClient, for local runs and tests only.
// It serves exactly the routes the client calls, on loopback:
//   sign-in (any non-empty user name and password gets a bearer token; no accounts),
//   licences (always an empty list: it never grants a module),
//   table sync pull/push and the template/project/dynamic-draw lists (kept in memory for this run),
//   the latest soft version of a platform and its package, computed from the update folder
//   given with --updates (<folder>/<platform>/<version>/ holding config.xml and the plugin files),
//   and the live-notify WebSocket (/ws?token=...) that sends {"type":"sync_notify"} after a push.
// Start: dotnet run --project stubs/QuateNo.CloudStub -- --urls http://127.0.0.1:5080 --updates <folder>
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
var app = builder.Build();
app.UseWebSockets();

var updatesRoot = app.Configuration["updates"] ?? Path.Combine(AppContext.BaseDirectory, "updates");
var tokens = new ConcurrentDictionary<string, string>();
var sockets = new ConcurrentDictionary<WebSocket, string>();
var tables = new Dictionary<string, SortedDictionary<int, (JsonObject Record, DateTime UpdatedAt)>>();
var nextId = 0;

string? TokenOf(HttpContext ctx)
{
    var auth = ctx.Request.Headers.Authorization.ToString();
    var token = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth[7..] : ctx.Request.Query["token"].ToString();
    return tokens.ContainsKey(token) ? token : null;
}

// Signed-in routes refuse a missing or unknown token; sign-in and the update feed are open.
app.Use(async (ctx, next) =>
{
    var path = ctx.Request.Path.Value ?? "";
    var open = path == "/api/auth/login" || path.StartsWith("/api/soft-versions", StringComparison.Ordinal);
    if (!open && TokenOf(ctx) == null) { ctx.Response.StatusCode = StatusCodes.Status401Unauthorized; return; }
    await next();
});

app.MapPost("/api/auth/login", (JsonObject body) =>
{
    var user = body["username"]?.GetValue<string>();
    var password = body["password"]?.GetValue<string>();
    if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password)) return Results.Unauthorized();
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    tokens[token] = user;
    return Results.Ok(new { token });
});

app.MapGet("/api/licenses", () => Results.Ok(Array.Empty<object>()));

List<JsonObject> Changed(string table, DateTime? since)
{
    lock (tables)
    {
        if (!tables.TryGetValue(table, out var rows)) return new();
        return rows.Values.Where(r => since is null || r.UpdatedAt > since)
            .Select(r => (JsonObject)r.Record.DeepClone()).ToList();
    }
}

DateTime? ParseSince(string? s)
    => DateTime.TryParse(s, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : null;

app.MapPost("/api/sync/pull", (JsonObject body) =>
{
    var table = body["tableName"]?.GetValue<string>() ?? "";
    return Results.Ok(new { records = Changed(table, ParseSince(body["since"]?.ToString())) });
});

app.MapPost("/api/sync/push", async (HttpContext ctx, JsonObject body) =>
{
    var table = body["tableName"]?.GetValue<string>();
    if (string.IsNullOrEmpty(table) || body["records"] is not JsonArray records) return Results.BadRequest();
    var saved = new List<object>();
    lock (tables)
    {
        if (!tables.TryGetValue(table, out var rows)) tables[table] = rows = new();
        foreach (var node in records.OfType<JsonObject>())
        {
            var record = (JsonObject)node.DeepClone();
            var given = record["syncId"] is JsonValue v && v.TryGetValue<int>(out var sid) ? sid : (int?)null;
            var id = given is int g && rows.ContainsKey(g) ? g : Interlocked.Increment(ref nextId);
            var stored = rows.TryGetValue(id, out var old) ? old.Record["version"]?.GetValue<int>() ?? 0 : 0;
            var version = Math.Max(stored, record["version"]?.GetValue<int>() ?? 0) + 1;
            record["syncId"] = id;
            record["version"] = version;
            rows[id] = (record, DateTime.UtcNow);
            saved.Add(new { syncId = id, version });
        }
    }
    var pusher = TokenOf(ctx);
    var notify = Encoding.UTF8.GetBytes("{\"type\":\"sync_notify\",\"tableName\":\"" + table + "\"}");
    foreach (var (ws, token) in sockets)
    {
        if (token == pusher || ws.State != WebSocketState.Open) continue;
        try { await ws.SendAsync(notify, WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (Exception ex) when (ex is WebSocketException or InvalidOperationException) { }
    }
    return Results.Ok(new { tableName = table, accepted = saved.Count, records = saved });
});

// List routes answer the stored records with the server id as "id", as the client's DTOs read them.
IResult List(string table, string? since)
    => Results.Ok(Changed(table, ParseSince(since)).Select(r => { r["id"] = r["syncId"]?.DeepClone(); return r; }));
app.MapGet("/api/templates", (string? since) => List("qualabex_template", since));
app.MapGet("/api/projects", (string? since) => List("qualabex_project", since));
app.MapGet("/api/dynamic-draws", (string? since) => List("qualabex_dynamic_draw", since));

string? LatestVersionDir(string platform)
{
    var dir = Path.Combine(updatesRoot, platform);
    if (platform.Length == 0 || platform.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !Directory.Exists(dir)) return null;
    return Directory.GetDirectories(dir)
        .OrderBy(d => Version.TryParse(Path.GetFileName(d), out var v) ? v : new Version(0, 0))
        .LastOrDefault();
}

app.MapGet("/api/soft-versions/latest", (HttpContext ctx, string? platform) =>
{
    var dir = LatestVersionDir(platform ?? "");
    if (dir == null) return Results.NotFound();
    var version = Path.GetFileName(dir);
    var config = Path.Combine(dir, "config.xml");
    var md5 = File.Exists(config) ? Convert.ToHexString(MD5.HashData(File.ReadAllBytes(config))).ToLowerInvariant() : null;
    var downloadUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}/api/soft-versions/download/{platform}/{version}.zip";
    return Results.Ok(new { version, configMd5 = md5, downloadUrl });
});

app.MapGet("/api/soft-versions/download/{platform}/{file}", (string platform, string file) =>
{
    var version = Path.GetFileNameWithoutExtension(file);
    var dir = Path.Combine(updatesRoot, platform, version);
    if (LatestVersionDir(platform) is null || version.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !Directory.Exists(dir))
        return Results.NotFound();
    var zip = new MemoryStream();
    ZipFile.CreateFromDirectory(dir, zip);
    zip.Position = 0;
    return Results.File(zip, "application/zip", file);
});

app.Map("/ws", async ctx =>
{
    var token = TokenOf(ctx);
    if (!ctx.WebSockets.IsWebSocketRequest || token == null) { ctx.Response.StatusCode = (int)HttpStatusCode.BadRequest; return; }
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    sockets[ws] = token;
    var buffer = new byte[1024];
    try
    {
        while (ws.State == WebSocketState.Open)
            if ((await ws.ReceiveAsync(buffer, ctx.RequestAborted)).MessageType == WebSocketMessageType.Close) break;
    }
    catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
    finally { sockets.TryRemove(ws, out _); }
});

app.Run();
