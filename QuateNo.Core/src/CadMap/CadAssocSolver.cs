/*
 * Solves a CAD-to-geographic transform from paired points and talks to the local bridge over JSON
 * RPC. CadAffineSolver moves longitude/latitude into metres around the points' centroid. It fits a
 * similarity for two points or a least-squares affine for three or more, then reports residuals.
 * The stored origin lets later conversions use the same local frame. CadBridgeClient finds the
 * bridge through a discovery file and keeps the connection and session id as state. Every
 * operation goes through RpcAsync, which connects lazily and sends the token and current session
 * id with each call.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuateNo.Core.Ipc;

namespace QuateNo.Core.CadMap;

/// <summary>
/// CAD 关联点求解：将 ≥2 个 CAD×CGCS2000 关联点解算为仿射/相似变换（最小二乘）。
/// </summary>
public static class CadAffineSolver
{
    /// <summary>
    /// Uses one constant for metres per degree of latitude; longitude is scaled by the cosine of
    /// the latitude in MetersPerDegLng.
    /// </summary>
    private const double MetersPerDegLat = 111320.0;

    // ------------- 求解入口 -------------

    /// <summary>将 N 个关联点解算为 CAD↔地理 仿射变换。
    /// 内部将 (lng,lat) 转为相对质心的局部米坐标，再求仿射，避免度↔米量纲差导致的病态矩阵。</summary>
    public static CadAffineTransformDto Solve(IReadOnlyList<CadAssocPointDto> points)
    {
        // Two points give four equations, enough only for a similarity; three or more allow a full
        // six-coefficient affine.
        if (points.Count < 2) throw new InvalidOperationException("至少需要 2 个关联点");

        // 用质心做原点，统一量纲
        double originLng = points.Average(p => p.Lng);
        double originLat = points.Average(p => p.Lat);

        var src = points.Select(p => (p.CadX, p.CadY)).ToArray();
        var dst = points.Select(p => ToLocal(p.Lng, p.Lat, originLng, originLat)).ToArray();

        // With exactly two points the similarity passes through both, so RMSE and max residual
        // come out at about zero and do not measure fit quality.
        double[] coeffs = points.Count == 2
            ? SolveSimilarity(src, dst)
            : SolveAffineLeastSquares(src, dst);

        // 计算 RMSE & 最大残差
        double sumSq = 0, maxRes = 0;
        // Residuals are measured in local metres. Example: errors of 3 m and 4 m give sumSq 25,
        // RMSE √(25/2) ≈ 3.54 m and max residual 4 m.
        for (int i = 0; i < src.Length; i++)
        {
            var (xp, yp) = Apply(coeffs, src[i].Item1, src[i].Item2);
            double ex = xp - dst[i].Item1, ey = yp - dst[i].Item2;
            double dist = Math.Sqrt(ex * ex + ey * ey);
            sumSq += dist * dist;
            if (dist > maxRes) maxRes = dist;
        }

        // The origin must travel with the coefficients, because CadToLngLat and LngLatToCad
        // rebuild the same local frame from it.
        return new CadAffineTransformDto
        {
            Coeffs = coeffs,
            RmseM = Math.Sqrt(sumSq / src.Length),
            MaxResidualM = maxRes,
            PointCount = points.Count,
            OriginLng = originLng,
            OriginLat = originLat,
        };
    }

    /// <summary>变换是否可接受（默认 RMSE ≤ 5m）</summary>
    public static bool IsAcceptable(CadAffineTransformDto t, double maxRmseM = 5.0)
        => double.IsFinite(t.RmseM) && t.RmseM <= maxRmseM;

    // ------------- 变换 CAD↔地理 -------------

    /// <summary>CAD(x,y) → 地理(lng,lat)</summary>
    public static (double Lng, double Lat) CadToLngLat(CadAffineTransformDto t, double cadX, double cadY)
    {
        // Goes CAD → local metres through the affine, then metres → degrees around the stored
        // origin; LngLatToCad runs the same two steps in reverse.
        var (mx, my) = Apply(t.Coeffs, cadX, cadY);
        return FromLocal(mx, my, t.OriginLng, t.OriginLat);
    }

    /// <summary>地理(lng,lat) → CAD(x,y)，仿射可逆</summary>
    public static (double X, double Y) LngLatToCad(CadAffineTransformDto t, double lng, double lat)
    {
        var (mx, my) = ToLocal(lng, lat, t.OriginLng, t.OriginLat);
        return Invert(t.Coeffs, mx, my);
    }

    // ------------- 经纬度↔局部米 -------------

    private static double MetersPerDegLng(double latDeg) =>
        MetersPerDegLat * Math.Cos(latDeg * Math.PI / 180.0);

    /// <summary>
    /// This is an equirectangular projection at the origin latitude. Example: at 60° the cosine is
    /// 0.5, so 0.01° of longitude becomes about 556.6 m east.
    /// </summary>
    private static (double mx, double my) ToLocal(double lng, double lat, double oLng, double oLat) =>
        ((lng - oLng) * MetersPerDegLng(oLat), (lat - oLat) * MetersPerDegLat);

    /// <summary>
    /// Exact inverse of ToLocal, using the same origin latitude for the longitude scale.
    /// </summary>
    private static (double lng, double lat) FromLocal(double mx, double my, double oLng, double oLat) =>
        (oLng + mx / MetersPerDegLng(oLat), oLat + my / MetersPerDegLat);

    // ------------- 仿射矩阵运算 -------------

    private static (double, double) Apply(double[] c, double x, double y) =>
        (c[0] * x + c[1] * y + c[2], c[3] * x + c[4] * y + c[5]);

    /// <summary>求仿射逆（a b c d 矩阵逆）</summary>
    private static (double, double) Invert(double[] c, double xp, double yp)
    {
        // detM = a*e - b*d
        double det = c[0] * c[4] - c[1] * c[3];
        // A determinant this close to zero means the linear part collapses the plane, so no
        // inverse point can be recovered.
        if (Math.Abs(det) < 1e-18) throw new InvalidOperationException("仿射变换不可逆");
        // xp = a*x + b*y + c, yp = d*x + e*y + f
        // M = [[a,b],[d,e]], inv = 1/det * [[e,-b],[-d,a]]
        double x =  (c[4] * (xp - c[2]) - c[1] * (yp - c[5])) / det;
        double y = (-c[3] * (xp - c[2]) + c[0] * (yp - c[5])) / det;
        return (x, y);
    }

    // ------------- 相似变换（2 点精确解） -------------

    private static double[] SolveSimilarity((double, double)[] src, (double, double)[] dst)
    {
        // Points and their offsets are treated as complex numbers: (dxp + i·dyp)/(dx + i·dy) = s +
        // i·r, giving scale-and-rotation terms s and r.
        var (ax, ay) = src[0];
        var (bx, by) = src[1];
        var (apx, apy) = dst[0];
        var (bpx, bpy) = dst[1];

        double dx = bx - ax, dy = by - ay;
        double dxp = bpx - apx, dyp = bpy - apy;

        double denom = dx * dx + dy * dy;
        // Identical CAD coordinates make the CAD offset zero, so no rotation or scale can be
        // derived.
        if (denom < 1e-12) throw new InvalidOperationException("关联点 CAD 坐标重合");

        // Example: a CAD offset of (1,0) mapped to a metre offset of (0,2) gives s = 0 and r = 2,
        // which is a 90° rotation with scale 2.
        double s = (dxp * dx + dyp * dy) / denom;
        double r = (dyp * dx - dxp * dy) / denom;

        // a = s, b = -r, d = r, e = s (旋转+缩放仿射形式)
        double a = s, b = -r, d = r, e = s;
        // The translation makes point A map exactly; because the offset A→B also maps exactly, B
        // lands exactly too.
        double c = apx - a * ax - b * ay;
        double f = apy - d * ax - e * ay;

        return [a, b, c, d, e, f];
    }

    // ------------- 仿射最小二乘（≥3 点） -------------

    private static double[] SolveAffineLeastSquares((double, double)[] src, (double, double)[] dst)
    {
        // Builds the normal equations of the least-squares fit from sums over all points; x' and
        // y' are fitted independently.
        int n = src.Length;
        double sxx = 0, sxy = 0, sx = 0, syy = 0, sy = 0;
        double sxXp = 0, syXp = 0, sXp = 0, sxYp = 0, syYp = 0, sYp = 0;
        for (int i = 0; i < n; i++)
        {
            var (x, y) = src[i];
            var (xp, yp) = dst[i];
            sxx += x * x; sxy += x * y; sx += x;
            syy += y * y; sy += y;
            sxXp += x * xp; syXp += y * xp; sXp += xp;
            sxYp += x * yp; syYp += y * yp; sYp += yp;
        }

        // 法方程：[sxx, sxy, sx; sxy, syy, sy; sx, sy, n] · [a, b, c]' = [Σx·x', Σy·x', Σx']'
        var M = new[] { new[] { sxx, sxy, sx }, new[] { sxy, syy, sy }, new[] { sx, sy, n } };
        var rhsX = new[] { sxXp, syXp, sXp };
        var row1 = Solve3(M, rhsX);

        // Y 行同系数矩阵 M，右侧向量 [Σx·y', Σy·y', Σy']
        var rhsY = new[] { sxYp, syYp, sYp };
        var row2 = Solve3(M, rhsY);

        return [row1[0], row1[1], row1[2], row2[0], row2[1], row2[2]];
    }

    /// <summary>3×3 线性求解（高斯消元法）</summary>
    private static double[] Solve3(double[][] M, double[] b)
    {
        // Works on an augmented copy, so M stays intact for the second call with rhsY.
        var a = new double[3][];
        for (int i = 0; i < 3; i++)
            a[i] = [M[i][0], M[i][1], M[i][2], b[i]];

        for (int col = 0; col < 3; col++)
        {
            // Partial pivoting picks the largest remaining entry in the column to limit rounding
            // error.
            int pivot = col;
            for (int row = col + 1; row < 3; row++)
                if (Math.Abs(a[row][col]) > Math.Abs(a[pivot][col])) pivot = row;
            // A pivot below 1e-18 means the system is treated as singular and the fit is rejected.
            if (Math.Abs(a[pivot][col]) < 1e-18) throw new InvalidOperationException("关联点退化");
            (a[col], a[pivot]) = (a[pivot], a[col]);

            var pv = a[col][col];
            // Gauss–Jordan elimination normalises the pivot row, then clears the column in every
            // other row; after the last column the fourth entry of each row holds the solution.
            for (int j = col; j <= 3; j++) a[col][j] /= pv;
            for (int row = 0; row < 3; row++)
            {
                if (row == col) continue;
                double fac = a[row][col];
                for (int j = col; j <= 3; j++) a[row][j] -= fac * a[col][j];
            }
        }
        return [a[0][3], a[1][3], a[2][3]];
    }
}

/// <summary>
/// CAD 进程内侧桥接客户端：读取 AppData/quateno/cad-bridge.json，连接 MibeVio 本机桥，
/// 按同一套 CadBridge* DTO 完成会话、坐标同步与视口联动。
/// </summary>
public sealed class CadBridgeClient : IDisposable
{
    /// <summary>
    /// Every RPC, including the health check, is limited to 30 seconds.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// A non-null value means connected; RpcAsync uses its token and base URL for every request.
    /// </summary>
    private CadBridgeDiscoveryInfo? _discovery;
    /// <summary>
    /// Sent as SessionId with each request; it stays null until session.start returns one.
    /// </summary>
    private string? _sessionId;

    /// <summary>
    /// Requests are written in camelCase and responses are read case-insensitively; the same
    /// options are used for the discovery file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    public bool IsConnected => _discovery != null;
    public string? SessionId => _sessionId;
    public CadBridgeDiscoveryInfo? Discovery => _discovery;

    /// <summary>发现文件搜索路径（优先 QuateNo，兼容 MibeVio）。</summary>
    public static string[] CandidateDiscoveryPaths()
    {
        // The QuateNo path is searched first, so if both files are valid the QuateNo file wins.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return
        [
            Path.Combine(appData, "quateno", "cad-bridge.json"),
            Path.Combine(appData, "mibevio", "cad-bridge.json"),
        ];
    }

    /// <summary>
    /// Skips a candidate that is missing, unreadable, not valid JSON, or lacks a token or positive
    /// port, and moves on to the next; HttpBaseUrl is checked only later, on connect.
    /// </summary>
    public bool TryLoadDiscovery(out CadBridgeDiscoveryInfo? info, out string? path)
    {
        foreach (var candidate in CandidateDiscoveryPaths())
        {
            if (!File.Exists(candidate)) continue;
            try
            {
                var json = File.ReadAllText(candidate);
                info = JsonSerializer.Deserialize<CadBridgeDiscoveryInfo>(json, JsonOpts);
                if (info is null || string.IsNullOrWhiteSpace(info.Token) || info.Port <= 0)
                    continue;

                path = candidate;
                return true;
            }
            catch { /* 尝试下一个候选路径 */ }
        }

        info = null;
        path = null;
        return false;
    }

    public async Task ConnectFromDiscoveryAsync(CancellationToken ct = default)
    {
        // Only the discovery file is needed here; the path found is discarded.
        if (!TryLoadDiscovery(out var info, out _) || info is null)
            throw new InvalidOperationException("未找到 CAD 桥接发现文件。请先启动星图测绘 PC 端。");

        await ConnectWithDiscoveryAsync(info, ct);
    }

    public async Task ConnectWithDiscoveryAsync(CadBridgeDiscoveryInfo info, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(info);
        // All three fields are required because RpcAsync builds the URL from HttpBaseUrl and
        // authenticates with Token.
        if (string.IsNullOrWhiteSpace(info.Token) || info.Port <= 0 || string.IsNullOrWhiteSpace(info.HttpBaseUrl))
            throw new InvalidOperationException("桥接发现信息不完整");

        // 兼容仅 WS 字段的 discovery（老版单机本机桥）
        if (string.IsNullOrWhiteSpace(info.SseUrl) && !string.IsNullOrWhiteSpace(info.WsUrl))
            info.SseUrl = info.WsUrl;

        // Set before the health check so RpcAsync sees a connection and does not re-enter
        // discovery. The SseUrl fallback above writes into the caller's object.
        _discovery = info;

        // 健康检查；失败时不保留发现信息
        try
        {
            // A null result, which includes a response with no data, counts as an unhealthy
            // bridge.
            if (await RpcAsync<object>("health", null, ct) == null)
                throw new InvalidOperationException("桥接健康检查失败");
        }
        catch
        {
            // Cleared so IsConnected is false again and the next RpcAsync retries discovery from
            // scratch.
            _discovery = null;
            throw;
        }
    }

    public async Task<object?> StartSessionAsync(CadDwgIdentityDto dwg, string cadClientId = "quateno", CancellationToken ct = default)
    {
        // The session id is taken only when the response is an object with sessionId; otherwise
        // the previous id is kept.
        var result = await RpcAsync<JsonElement>("session.start", new { cadClientId, dwg }, ct);
        if (result.ValueKind == JsonValueKind.Object && result.TryGetProperty("sessionId", out var sid))
            _sessionId = sid.GetString();
        return result;
    }

    public async Task EndSessionAsync(CancellationToken ct = default)
    {
        await RpcAsync<object>("session.end", null, ct);
        // Cleared only after session.end succeeds; if the call throws, the old id is still sent on
        // later requests.
        _sessionId = null;
    }

    public Task<JsonElement> HeartbeatAsync(CancellationToken ct = default)
        => RpcAsync<JsonElement>("session.heartbeat", null, ct);

    // ------------- 坐标（与 CAD Web 侧 coord.* 完全一致，统一走 /rpc） -------------

    public Task<CadCoordRefDto> GetCoordAsync(CancellationToken ct = default) =>
        RpcAsync<CadCoordRefDto>("coord.get", null, ct);
    public Task<CadCoordRefDto> SetCoordAsync(CadCoordRefDto coord, CancellationToken ct = default) =>
        RpcAsync<CadCoordRefDto>("coord.set", coord, ct);
    /// <summary>
    /// Passing null sends no payload, leaving the bridge to validate its own current coordinate
    /// reference.
    /// </summary>
    public Task<CadCoordRefDto> ValidateCoordAsync(CadCoordRefDto? coord = null, CancellationToken ct = default) =>
        RpcAsync<CadCoordRefDto>("coord.validate", coord, ct);

    // ------------- 批量同步 -------------

    public Task<object?> SyncCadToMapAsync(CadSyncBatchDto batch, CancellationToken ct = default) =>
        RpcAsync<object?>("sync.cadToMap", batch, ct);
    /// <summary>
    /// Sends an empty object rather than null as the payload.
    /// </summary>
    public Task<object?> PullMapToCadAsync(CancellationToken ct = default) =>
        RpcAsync<object?>("sync.mapToCad", new { }, ct);

    // ------------- 视口 -------------

    public Task<object?> SetCadViewportAsync(double minX, double minY, double maxX, double maxY, CancellationToken ct = default) =>
        RpcAsync<object?>("viewport.setCad", new { minX, minY, maxX, maxY }, ct);
    public Task<object?> GetMapViewportAsync(CancellationToken ct = default) =>
        RpcAsync<object?>("viewport.getMap", null, ct);
    public Task<object?> SetFollowAsync(string mode, CancellationToken ct = default) =>
        RpcAsync<object?>("follow.set", new { mode }, ct);

    // ------------- 设置 / 业务操作（与地图 IPC 设置页一致） -------------

    public Task<CadBridgeSettingsDto?> GetSettingsAsync(CancellationToken ct = default) =>
        RpcAsync<CadBridgeSettingsDto?>("settings.get", null, ct);

    public Task<object?> SetSettingsAsync(CadBridgeSettingsDto settings, CancellationToken ct = default) =>
        RpcAsync<object?>("settings.set", settings, ct);

    public Task<object?> ApplyBasemapAsync(object request, CancellationToken ct = default) =>
        RpcAsync<object?>("basemap.apply", request, ct);

    public Task<object?> DownloadDemAsync(object request, CancellationToken ct = default) =>
        RpcAsync<object?>("dem.download", request, ct);

    // ------------- 通用 /rpc 调用 -------------

    public async Task<T?> RpcAsync<T>(string op, object? payload, CancellationToken ct = default)
    {
        // Connects lazily on the first call; a failed connect propagates its exception from here.
        if (_discovery is null) await ConnectFromDiscoveryAsync(ct);
        var info = _discovery ?? throw new InvalidOperationException("未连接桥接");

        // A new request id is generated per call; the token goes both into the body and, below,
        // into a header.
        var request = new CadBridgeRpcRequest
        {
            Op = op,
            RequestId = Guid.NewGuid().ToString("N"),
            Token = info.Token,
            SessionId = _sessionId,
            Payload = payload,
        };

        using var msg = new HttpRequestMessage(HttpMethod.Post, info.HttpBaseUrl.TrimEnd('/') + "/rpc");
        msg.Headers.TryAddWithoutValidation("X-Cad-Bridge-Token", info.Token);
        msg.Content = JsonContent.Create(request, options: JsonOpts);
        // The HTTP status is not checked; success depends only on the body parsing as an RPC
        // response with Ok set, and a non-JSON body throws from the deserializer.
        using var resp = await _http.SendAsync(msg, ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        var rpcResp = JsonSerializer.Deserialize<CadBridgeRpcResponse>(text, JsonOpts)
            ?? throw new InvalidOperationException("桥接响应无效");

        if (!rpcResp.Ok)
            throw new InvalidOperationException(rpcResp.Error?.Message ?? $"桥接操作失败: {op}");
        // Missing data yields default(T); for JsonElement that is an Undefined element, which
        // StartSessionAsync treats as having no session id.
        if (rpcResp.Data is null)
            return default;

        // Data 反序列化为 object 时是 JsonElement，直接反序列化
        if (rpcResp.Data is JsonElement je)
            return JsonSerializer.Deserialize<T>(je, JsonOpts);

        // 否则转字符串再反序列化（兜底）
        var json = JsonSerializer.Serialize(rpcResp.Data, JsonOpts);
        return JsonSerializer.Deserialize<T>(json, JsonOpts);
    }

    /// <summary>
    /// Disposing the client disposes its HttpClient.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
