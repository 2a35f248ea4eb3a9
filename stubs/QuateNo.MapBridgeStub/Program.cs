// Stand-in for the local map application behind CadBridgeClient, for local runs and tests only.
// It writes the discovery file ApplicationData/quateno/cad-bridge.json at start (removed on exit) and
// answers POST /rpc on loopback with the ops the client calls, keeping its state for this run:
// sessions (each with its own map-to-CAD queue, every object delivered once), the association
// points (fitted with CadAffineSolver and checked against the settings' assocMaxRmseM), the entities
// sent from CAD, the map viewport (kept in longitude/latitude, converted through the association
// transform), settings and follow mode, basemap on/off, DEM contours and section baselines.
// The map's own imagery and terrain are not rebuilt: the basemap answers its state only, and DEM
// contours come from a plain surface rising 5 % northwards (100 m at the south edge).
// Map-side ops stand for what the map user does or sees: map.addObjects queues objects for CAD
// (geometryMap in longitude/latitude is converted to geometryCad), map.setViewport moves the map and
// map.entities lists what CAD has sent and the attached section baselines.
// Start: dotnet run --project stubs/QuateNo.MapBridgeStub -- --urls http://127.0.0.1:5090
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using QuateNo.Core.CadMap;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var json = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true };
var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
var gate = new object();
var queues = new Dictionary<string, Queue<JsonNode>>();
var entities = new Dictionary<string, JsonNode>();
var baselines = new Dictionary<string, JsonNode>();
var coord = new CadCoordRefDto();
var settings = new CadBridgeSettingsDto();
CadAffineTransformDto? transform = null;
double[]? mapBounds = null; // west, south, east, north
var basemap = "clear";

const double MetersPerDegLat = 111320.0, DemBase = 100.0, DemSlope = 0.05;

object MapViewport()
{
    if (mapBounds is null) return new { };
    if (transform is null) return new { bounds = mapBounds };
    var (x0, y0) = CadAffineSolver.LngLatToCad(transform, mapBounds[0], mapBounds[1]);
    var (x1, y1) = CadAffineSolver.LngLatToCad(transform, mapBounds[2], mapBounds[3]);
    return new { bounds = mapBounds, minX = Math.Min(x0, x1), minY = Math.Min(y0, y1), maxX = Math.Max(x0, x1), maxY = Math.Max(y0, y1) };
}

// Map geometry (GeoJSON in longitude/latitude) to CAD coordinates through the association transform.
JsonNode ToCad(JsonObject geo)
{
    if (transform is null) throw new InvalidOperationException("关联点未校验，无法换算到 CAD");
    JsonNode Convert(JsonNode c)
    {
        var a = (JsonArray)c;
        if (a.Count == 0 || a[0] is not JsonValue)
            return new JsonArray(a.Select(n => (JsonNode?)Convert(n!)).ToArray());
        var (x, y) = CadAffineSolver.LngLatToCad(transform, a[0]!.GetValue<double>(), a[1]!.GetValue<double>());
        return new JsonArray(x, y);
    }
    return new JsonObject { ["type"] = geo["type"]?.DeepClone(), ["coordinates"] = Convert(geo["coordinates"]!) };
}

object Contours(double[] b, double interval)
{
    interval = interval > 0 ? interval : 10;
    double Elev(double lat) => DemBase + (lat - b[1]) * MetersPerDegLat * DemSlope;
    var features = new List<object>();
    for (var z = Math.Ceiling(Elev(b[1]) / interval) * interval; z <= Elev(b[3]); z += interval)
    {
        var lat = b[1] + (z - DemBase) / (MetersPerDegLat * DemSlope);
        features.Add(new
        {
            type = "Feature",
            properties = new { elev = z },
            geometry = new { type = "LineString", coordinates = new[] { new[] { b[0], lat }, new[] { b[2], lat } } }
        });
    }
    return new { status = "ok", intervalM = interval, contoursGeoJson = new { type = "FeatureCollection", features } };
}

T Read<T>(JsonElement? payload) where T : new()
    => payload is { ValueKind: JsonValueKind.Object } p ? p.Deserialize<T>(json) ?? new T() : new T();

double[]? ReadBounds(JsonElement? payload)
{
    if (payload is not { ValueKind: JsonValueKind.Object } p) return null;
    if (p.TryGetProperty("bounds", out var b) && b.ValueKind == JsonValueKind.Array && b.GetArrayLength() == 4)
        return b.EnumerateArray().Select(v => v.GetDouble()).ToArray();
    return null;
}

object? Handle(string op, string? sessionId, JsonElement? payload)
{
    lock (gate)
    {
        switch (op)
        {
            case "health":
                return new { status = "ok", protocolVersion = 1 };
            case "session.start":
                var sid = Guid.NewGuid().ToString("N");
                queues[sid] = new Queue<JsonNode>();
                return new { sessionId = sid, dwg = payload?.TryGetProperty("dwg", out var dwg) == true ? dwg.Clone() : (object?)null };
            case "session.end":
                return new { ended = sessionId != null && queues.Remove(sessionId) };
            case "session.heartbeat":
            case "sync.mapToCad":
                var queue = sessionId != null && queues.TryGetValue(sessionId, out var q) ? q : throw new InvalidOperationException("未知会话");
                var pending = new JsonArray();
                while (queue.Count > 0) pending.Add(queue.Dequeue());
                return op == "sync.mapToCad" ? new { entities = pending } : new { sessionId, pendingMapToCad = pending };
            case "coord.get":
                return coord;
            case "coord.set":
            case "coord.validate":
                coord = Read<CadCoordRefDto>(payload);
                transform = null;
                coord.RmseM = coord.MaxResidualM = null;
                coord.Validated = false;
                if (op == "coord.validate" && coord.AssocPoints.Count >= 2)
                {
                    try
                    {
                        var fit = CadAffineSolver.Solve(coord.AssocPoints);
                        coord.RmseM = fit.RmseM;
                        coord.MaxResidualM = fit.MaxResidualM;
                        coord.Validated = CadAffineSolver.IsAcceptable(fit, settings.AssocMaxRmseM);
                        if (coord.Validated) transform = fit;
                    }
                    catch (InvalidOperationException) { }
                }
                coord.UpdatedAt = DateTime.UtcNow.ToString("O");
                return coord;
            case "sync.cadToMap":
                var batch = Read<CadSyncBatchDto>(payload);
                foreach (var e in batch.Entities)
                    entities[e.SyncId] = JsonSerializer.SerializeToNode(e, json)!;
                foreach (var id in batch.DeletedSyncIds ?? [])
                    entities.Remove(id);
                return new { batchId = batch.BatchId, accepted = batch.Entities.Count, total = entities.Count };
            case "map.entities":
                return new { entities = entities.Values.Select(e => e.DeepClone()).ToList(), baselines = baselines.Values.Select(b => b.DeepClone()).ToList() };
            case "map.addObjects":
                var objects = payload?.TryGetProperty("objects", out var o) == true ? JsonNode.Parse(o.GetRawText())!.AsArray() : new JsonArray();
                foreach (var obj in objects)
                    if (obj?["geometryCad"] is null && obj?["geometryMap"] is JsonObject geo)
                        obj["geometryCad"] = ToCad(geo);
                foreach (var sessionQueue in queues.Values)
                    foreach (var obj in objects)
                        sessionQueue.Enqueue(obj!.DeepClone());
                return new { queued = objects.Count, sessions = queues.Count };
            case "map.setViewport":
                mapBounds = ReadBounds(payload) ?? throw new InvalidOperationException("bounds 需要 [west,south,east,north]");
                return MapViewport();
            case "viewport.getMap":
                return MapViewport();
            case "viewport.setCad":
                if (transform is null) throw new InvalidOperationException("关联点未校验，无法换算 CAD 视口");
                var p = payload!.Value;
                var (w, s) = CadAffineSolver.CadToLngLat(transform, p.GetProperty("minX").GetDouble(), p.GetProperty("minY").GetDouble());
                var (e2, n) = CadAffineSolver.CadToLngLat(transform, p.GetProperty("maxX").GetDouble(), p.GetProperty("maxY").GetDouble());
                mapBounds = [Math.Min(w, e2), Math.Min(s, n), Math.Max(w, e2), Math.Max(s, n)];
                return MapViewport();
            case "settings.get":
                return settings;
            case "settings.set":
                settings = Read<CadBridgeSettingsDto>(payload);
                return settings;
            case "follow.set":
                settings.FollowMode = payload?.GetProperty("mode").GetString() ?? "none";
                return new { followMode = settings.FollowMode };
            case "basemap.apply":
                var mode = payload?.TryGetProperty("mode", out var m) == true ? m.GetString() ?? "online" : "online";
                if (mode != "online" && mode != "clear") throw new InvalidOperationException($"未知底图模式: {mode}");
                basemap = mode;
                return new { status = "ok", mode, bounds = mapBounds, providerId = settings.TileProviderId };
            case "dem.download":
                var bounds = ReadBounds(payload) ?? mapBounds ?? throw new InvalidOperationException("缺少下载范围");
                var interval = payload?.TryGetProperty("intervalM", out var iv) == true ? iv.GetDouble() : 10;
                return Contours(bounds, interval);
            case "section.attachBaseline":
                var baseline = JsonNode.Parse(payload?.GetRawText() ?? "{}")!;
                baselines[baseline["syncId"]?.ToString() ?? ""] = baseline;
                return new { attached = true, baselineCount = baselines.Count };
            default:
                return null;
        }
    }
}

app.MapPost("/rpc", async (HttpContext ctx) =>
{
    var req = await JsonSerializer.DeserializeAsync<CadBridgeRpcRequest>(ctx.Request.Body, json) ?? new CadBridgeRpcRequest();
    var resp = new CadBridgeRpcResponse { RequestId = req.RequestId, Op = req.Op };
    if (ctx.Request.Headers["X-Cad-Bridge-Token"] != token || req.Token != token)
        resp.Error = new CadBridgeError { Code = "UNAUTHORIZED", Message = "桥接令牌无效" };
    else
    {
        try
        {
            resp.Data = Handle(req.Op, req.SessionId, req.Payload is JsonElement pe ? pe : null);
            resp.Ok = resp.Data != null;
            if (!resp.Ok) resp.Error = new CadBridgeError { Code = "UNKNOWN_OP", Message = $"未知操作: {req.Op}" };
        }
        catch (Exception ex) when (ex is InvalidOperationException or JsonException or KeyNotFoundException)
        {
            resp.Error = new CadBridgeError { Code = "BAD_REQUEST", Message = ex.Message };
        }
    }
    return Results.Json(resp, json);
});

app.Start();
var url = new Uri(app.Urls.First());
var discoveryPath = CadBridgeClient.CandidateDiscoveryPaths()[0];
Directory.CreateDirectory(Path.GetDirectoryName(discoveryPath)!);
File.WriteAllText(discoveryPath, JsonSerializer.Serialize(new CadBridgeDiscoveryInfo
{
    ProtocolVersion = 1,
    Port = url.Port,
    Host = url.Host,
    Token = token,
    HttpBaseUrl = $"http://{url.Host}:{url.Port}",
    WsUrl = $"ws://{url.Host}:{url.Port}/ws",
    SseUrl = $"http://{url.Host}:{url.Port}/events",
    StartedAt = DateTime.UtcNow.ToString("O"),
    Pid = Environment.ProcessId
}, json));
app.Lifetime.ApplicationStopping.Register(() => File.Delete(discoveryPath));
Console.WriteLine($"Map bridge stand-in ready: {discoveryPath}");
app.WaitForShutdown();
