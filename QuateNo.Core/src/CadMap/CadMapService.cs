/*
 * Bridges the CAD side to a map service through one shared client. It manages the session, the
 * coordinate reference and the settings, and it can solve an affine transform from associated
 * points. Outgoing calls push CAD entities, viewports, basemap and DEM requests, and turn the
 * replies into drawOps objects that the CAD side draws. A background heartbeat loop starts only
 * after a successful connect. On each pass it retries a held map-to-CAD payload, sends a
 * heartbeat, and consumes any pendingMapToCad array in the reply. It then invokes the caller's
 * hooks. Most bridge calls need a prior connect, or they throw through EnsureConnected.
 */
using System.Text.Json;
using QuateNo.Core.Cad;

namespace QuateNo.Core.CadMap;

/// <summary>
/// 地图桥接应用服务：连接、握手、关联点校验、选择集推送、instance-pull、视口/底图/DEM、集成验算落地、
/// 心跳维持 + pendingMapToCad 拉取 + MapToCadReady 事件。
/// </summary>
public sealed class CadMapService : IDisposable
{
    /// <summary>
    /// One process-wide instance, so the session, coordinates, transform and any held map-to-CAD
    /// payload are shared by every caller that uses it.
    /// </summary>
    public static CadMapService Shared { get; } = new CadMapService();

    private readonly CadBridgeClient _client = new();
    private readonly CadSectionBridge _section = new();
    /// <summary>
    /// Replaced by ConnectForDwgAsync and SetAssocAsync. Its AssocPoints are the only input to
    /// _transform.
    /// </summary>
    private CadCoordRefDto _localCoord = new();
    private CadBridgeSettingsDto _settings = new();
    /// <summary>
    /// Generated once per instance and used as the DocumentId when a connect gets no DWG identity.
    /// </summary>
    private string _documentId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Stays null until at least two associated points solve. ContourToDrawOps needs it to map
    /// longitude/latitude to CAD.
    /// </summary>
    private CadAffineTransformDto? _transform;
    private CancellationTokenSource? _heartbeatCts;
    /// <summary>
    /// Holds at most one undelivered payload. A newer heartbeat payload overwrites an older one
    /// that was never delivered.
    /// </summary>
    private object? _pendingDelivery;

    public CadBridgeClient Client => _client;
    public CadCoordRefDto LocalCoord => _localCoord;
    public CadBridgeSettingsDto Settings => _settings;
    public CadSectionBridge Section => _section;

    /// <summary>登记断面基线（AutoCAD 上行）。</summary>
    public async Task<object> AttachSectionBaselineAsync(JsonElement p, CancellationToken ct = default)
    {
        EnsureConnected();
        var syncId = GetString(p, "syncId", "");
        var name = GetString(p, "name", "");
        var side = GetString(p, "side", "right");
        // Only a JSON literal true enables reversal. A string "true", false or a missing key all
        // give false.
        var reverse = p.TryGetProperty("reverseTrack", out var rv) && rv.ValueKind == JsonValueKind.True;
        // The local section bridge is updated first, so the returned result comes from it even
        // when the remote call below fails.
        var local = _section.AttachBaseline(syncId, name, side, reverse);
        try
        {
            // Any failure of the remote attach is swallowed. The caller still gets the local
            // result.
            await _client.RpcAsync<object>("section.attachBaseline", new { syncId, name, side, reverseTrack = reverse }, ct);
        }
        catch { }

        return local;
    }

    public Task<object> ConnectAsync(CancellationToken ct = default) =>
        ConnectForDwgAsync(null, ct);

    /// <summary>发现、握手、按当前 DWG 标识建会话、读取坐标/设置（有合约依据）。</summary>
    public async Task<object> ConnectForDwgAsync(CadDwgIdentityDto? dwg, CancellationToken ct = default)
    {
        // Every failure in discovery, session start or the reads is turned into an error object
        // below. The method never throws, and the heartbeat loop is not started on failure.
        try
        {
            await _client.ConnectFromDiscoveryAsync(ct);
            var identity = dwg ?? new CadDwgIdentityDto { DwgName = "quateno", DocumentId = _documentId, DwgPath = null };
            var session = await _client.StartSessionAsync(identity, "quateno", ct);
            var settings = await _client.GetSettingsAsync(ct);
            // A null reply from the bridge falls back to default settings or coordinates instead
            // of keeping the previous ones.
            _settings = settings ?? new CadBridgeSettingsDto();
            var coord = await _client.GetCoordAsync(ct);
            _localCoord = coord ?? new CadCoordRefDto();
            // Rebuilt after the coordinate read, so a transform left from an earlier connect never
            // survives one.
            TryRebuildTransform();

            StartHeartbeatLoop();

            return new
            {
                status = "ok",
                connected = true,
                bridgeAvailable = true,
                session,
                // The identity of the drawing this session was opened for.
                documentId = identity.DocumentId,
                dwgName = identity.DwgName,
                dwgPath = identity.DwgPath,
                discovery = new { httpBaseUrl = _client.Discovery?.HttpBaseUrl },
                coordValidated = _localCoord.Validated,
                rmseM = _localCoord.RmseM
            };
        }
        catch (Exception ex)
        {
            return new { status = "error", connected = false, bridgeAvailable = false, message = ex.Message };
        }
    }

    // ---------- 心跳与拉取 ----------

    /// <summary>地图侧推送新的 <c>pendingMapToCad</c> 时通知 ARX 服务端拉取并落图。</summary>
    public event Action<object>? MapToCadReady;

    /// <summary>是否允许处理地图下行；返回 false 时跳过本轮心跳。</summary>
    public Func<bool>? CanReceiveMapToCad { get; set; }

    /// <summary>下行落图回调；失败时保留待投递负载，下轮心跳重试。</summary>
    public Func<object, CancellationToken, Task>? ApplyMapToCadAsync { get; set; }

    /// <summary>每轮心跳后调用，用于 CAD 跟随地图视口。</summary>
    public Func<CancellationToken, Task>? FollowViewportAsync { get; set; }

    /// <summary>在后台维持会话：定期发送 heartbeat，并在收到 pendingMapToCad 时拉取落图。受 CAD 侧焦点守卫约束。</summary>
    private void StartHeartbeatLoop()
    {
        // Cancels the loop of any earlier connect, so a reconnect replaces the loop instead of
        // running two.
        _heartbeatCts?.Cancel();
        _heartbeatCts = new CancellationTokenSource();
        var token = _heartbeatCts.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // The delay comes first, so the first heartbeat goes out about 2 s after
                    // connect. Cancelling during the wait throws OperationCanceledException and
                    // ends the loop.
                    await Task.Delay(2000, token);
                    // Passes are skipped, not ended, while there is no connection or session, so
                    // the loop resumes once a session exists.
                    if (!_client.IsConnected || string.IsNullOrEmpty(_client.SessionId))
                        continue;
                    if (CanReceiveMapToCad?.Invoke() == false)
                        continue;
                    // A payload whose earlier delivery threw is retried before asking for new
                    // work.
                    await RetryPendingDeliveryAsync(token);
                    var hb = await _client.HeartbeatAsync(token);
                    await ConsumeHeartbeatPendingAsync(hb, token);
                    if (FollowViewportAsync != null)
                        await FollowViewportAsync(token);
                }
                catch (OperationCanceledException) { break; }
                catch
                {
                    // 心跳失败忽略
                }
            }
        }, token);
    }

    /// <summary>判断心跳响应是否带有待 CAD 落图的 <c>pendingMapToCad</c>。</summary>
    public static bool HeartbeatHasPendingMapToCad(object? hb)
    {
        if (hb == null) return false;
        if (hb is JsonElement el)
            return HeartbeatHasPendingMapToCad(el);
        try
        {
            // Objects other than JsonElement go through a serialize-and-parse round trip. Any
            // failure in it counts as no pending work.
            var doc = JsonDocument.Parse(JsonSerializer.Serialize(hb));
            try { return HeartbeatHasPendingMapToCad(doc.RootElement); }
            finally { doc.Dispose(); }
        }
        catch { return false; }
    }

    /// <summary>刷新协议：根级 <c>data.pendingMapToCad</c> 或 <c>pendingMapToCad</c>。</summary>
    public static bool HeartbeatHasPendingMapToCad(JsonElement hb)
    {
        if (hb.ValueKind != JsonValueKind.Object) return false;
        // A non-empty root array wins. For example, {pendingMapToCad:[],
        // data:{pendingMapToCad:[x]}} is still true through the data branch.
        if (TryPendingArray(hb, out var n) && n > 0) return true;
        if (hb.TryGetProperty("data", out var data) && TryPendingArray(data, out var n2) && n2 > 0)
            return true;
        return false;
    }

    private static bool TryPendingArray(JsonElement el, out int count)
    {
        count = 0;
        // Only a JSON array counts. A missing key or any other kind returns false with count 0.
        if (!el.TryGetProperty("pendingMapToCad", out var pending) || pending.ValueKind != JsonValueKind.Array)
            return false;
        count = pending.GetArrayLength();
        return true;
    }

    /// <summary>拉取 pendingMapToCad，转平面 drawOps 并触发 MapToCadReady。</summary>
    public async Task<object?> ConsumeHeartbeatPendingAsync(object? hb, CancellationToken ct = default)
    {
        if (!HeartbeatHasPendingMapToCad(hb)) return null;
        ct.ThrowIfCancellationRequested();
        // Clone makes the element independent of the caller's document. A non-JsonElement
        // heartbeat is serialized to an element instead.
        JsonElement root = hb is JsonElement je ? je.Clone() : JsonSerializer.SerializeToElement(hb);
        // The root array is read first and the data object only without one, in the order that
        // HeartbeatHasPendingMapToCad accepts them.
        if (!(TryPendingArray(root, out var rootCount) && rootCount > 0) && root.TryGetProperty("data", out var d)) root = d;
        // Wrapping the array under "entities" gives the same shape BuildDrawOpsFromPull reads from
        // a direct pull.
        var pulled = new
        {
            entities = root.GetProperty("pendingMapToCad").Clone()
        };
        var drawOps = BuildDrawOpsFromPull(pulled);
        var received = new
        {
            status = "ok",
            pulled,
            drawOps,
            entityCount = drawOps.Length
        };
        // The payload is stored before delivery. If the callback throws, the exception propagates,
        // the payload stays for the next heartbeat, and MapToCadReady is not raised. Without a
        // callback nothing is stored and only the event fires.
        if (ApplyMapToCadAsync != null)
        {
            _pendingDelivery = received;
            await RetryPendingDeliveryAsync(ct);
        }
        MapToCadReady?.Invoke(received);
        return received;
    }

    /// <summary>
    /// Returns false when nothing is held or no callback is set. The payload is cleared only after
    /// the callback completes without throwing.
    /// </summary>
    public async Task<bool> RetryPendingDeliveryAsync(CancellationToken ct = default)
    {
        if (_pendingDelivery == null || ApplyMapToCadAsync == null)
            return false;
        await ApplyMapToCadAsync(_pendingDelivery, ct);
        _pendingDelivery = null;
        return true;
    }

    /// <summary>
    /// Builds the same error shape as a failed connect, without bridgeAvailable.
    /// </summary>
    public object BuildConnectOfflineResult(string message) =>
        new { status = "error", connected = false, message };

    /// <summary>提交并校验关联点（集成验算质量门禁）。</summary>
    public async Task<object> SetAssocAsync(IEnumerable<CadAssocPointDto> points, int? epsg = null, CancellationToken ct = default)
    {
        // A fresh, unvalidated reference replaces the old one, with the point list copied, before
        // the bridge validates it.
        _localCoord = new CadCoordRefDto
        {
            Epsg = epsg,
            AxisOrder = "xy",
            Units = "m",
            AssocPoints = points.ToList(),
            Validated = false
        };
        // If the bridge returns null, the unvalidated local copy is kept, so the result reports
        // "invalid".
        var validated = await _client.ValidateCoordAsync(_localCoord, ct) ?? _localCoord;
        _localCoord = validated;
        // The transform is re-solved from the submitted points whether or not validation passed.
        TryRebuildTransform();
        return new
        {
            status = validated.Validated ? "ok" : "invalid",
            validated = validated.Validated,
            rmseM = validated.RmseM,
            maxResidualM = validated.MaxResidualM,
            pointCount = validated.AssocPoints.Count,
            epsg = validated.Epsg
        };
    }

    /// <summary>本地对验算（离线可测）：CAD→地图一致性。</summary>
    public object ValidateLocal(IReadOnlyList<CadAssocPointDto> points)
    {
        // Solves and checks against the configured maximum RMSE locally. It neither calls the
        // bridge nor changes _localCoord or _transform.
        var result = CadAffineSolver.Solve(points);
        var ok = CadAffineSolver.IsAcceptable(result, _settings.AssocMaxRmseM);
        return new
        {
            status = ok ? "ok" : "invalid",
            validated = ok,
            rmseM = result.RmseM,
            maxResidualM = result.MaxResidualM,
            pointCount = result.PointCount
        };
    }

    /// <summary>推送 CAD 选择集到 PC 图层（MapManager 单写）。</summary>
    public async Task<object> SendSelectionAsync(IReadOnlyList<CadBridgeEntityDto> entities, CancellationToken ct = default)
    {
        EnsureConnected();
        // Sending is allowed when the coordinates are validated or when an EPSG code is set. Only
        // when neither holds does it throw.
        if (!_localCoord.Validated && !_localCoord.Epsg.HasValue)
            throw new InvalidOperationException("坐标系未校验，拒绝发送");

        var batch = new CadSyncBatchDto
        {
            SessionId = _client.SessionId ?? "",
            Direction = "cadToMap",
            Entities = entities.ToList(),
            ConflictPolicy = _settings.ConflictPolicy
        };
        var result = await _client.SyncCadToMapAsync(batch, ct);
        return new { status = "ok", result, count = entities.Count };
    }

    /// <summary>
    /// 按参数发送选择集：优先使用 <c>entities[]</c>；仅在 <c>demo=true</c> 时使用联调样例几何；
    /// 二者皆无则返回 NO_SELECTION。
    /// </summary>
    public async Task<object> SendSelectionFromParamsAsync(JsonElement p, CancellationToken ct = default)
    {
        var fromParams = TryParseEntities(p);
        var wantDemo = IsDemoFlag(p);
        // The no-selection reply is returned before EnsureConnected, so it also comes back while
        // offline. An empty entities array counts as no selection.
        if (fromParams == null && !wantDemo)
            return new
            {
                status = "ok",
                sent = false,
                usedSampleFallback = false,
                code = "NO_SELECTION",
                message = "无选择集且未提供 entities。请在 CAD 中框选后执行，或传入 entities / demo=true。",
                count = 0
            };

        // Sample geometry is reached only when demo was requested and no entities parsed.
        var entities = fromParams ?? BuildSampleEntities(p);
        EnsureConnected();
        if (!_localCoord.Validated && !_localCoord.Epsg.HasValue)
            throw new InvalidOperationException("坐标系未校验，拒绝发送");

        var batch = new CadSyncBatchDto
        {
            SessionId = _client.SessionId ?? "",
            Direction = "cadToMap",
            Entities = entities,
            ConflictPolicy = _settings.ConflictPolicy
        };
        var r = await _client.SyncCadToMapAsync(batch, ct);
        return new
        {
            status = "ok",
            sent = true,
            usedSampleFallback = fromParams == null,
            note = fromParams == null ? "demo=true：已使用联调样例几何（非 ARX 真选中）" : "已发送选择集/参数实体",
            count = entities.Count,
            result = r
        };
    }

    [Obsolete("Use SendSelectionFromParamsAsync")]
    public Task<object> SendSampleSelectionAsync(JsonElement p, CancellationToken ct = default) =>
        SendSelectionFromParamsAsync(p, ct);

    private static bool IsDemoFlag(JsonElement p)
    {
        if (p.ValueKind != JsonValueKind.Object) return false;
        // A demo key whose value is false or any other kind falls through to the mode check below.
        if (p.TryGetProperty("demo", out var d))
        {
            if (d.ValueKind == JsonValueKind.True) return true;
            if (d.ValueKind == JsonValueKind.String)
            {
                var s = d.GetString() ?? "";
                // Accepts "true" in any letter case, or the exact string "/demo".
                return s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "/demo";
            }
        }

        return GetString(p, "mode", "") == "demo";
    }

    /// <summary>解析 LS_CADMAP_SEND_ENTITIES 的 entities[]。</summary>
    private static List<CadBridgeEntityDto>? TryParseEntities(JsonElement p)
    {
        if (!p.TryGetProperty("entities", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return null;

        var list = new List<CadBridgeEntityDto>();
        foreach (var e in arr.EnumerateArray())
        {
            list.Add(new CadBridgeEntityDto
            {
                SyncId = GetString(e, "syncId", "cad-" + Guid.NewGuid().ToString("N")[..8]),
                Handle = e.TryGetProperty("handle", out var h) && h.ValueKind == JsonValueKind.String ? h.GetString() : null,
                Version = e.TryGetProperty("version", out var v) && v.TryGetInt32(out var iv) ? iv : 1,
                Kind = GetString(e, "kind", "point"),
                Layer = GetString(e, "layer", "LS_MAP"),
                Name = GetString(e, "name", "entity"),
                Remark = GetString(e, "remark", ""),
                GeometryCad = e.TryGetProperty("geometryCad", out var g) ? JsonSerializer.Deserialize<object>(g.GetRawText()) : null,
                UpdatedAt = DateTime.UtcNow.ToString("O")
            });
        }

        // Returning null for an empty array makes the caller treat it the same as a missing key.
        return list.Count > 0 ? list : null;
    }

    public async Task<object> ReceiveFromMapAsync(CancellationToken ct = default)
    {
        EnsureConnected();
        // The pull result is passed as-is to BuildDrawOpsFromPull, which reads its entities
        // property.
        var pulled = await _client.PullMapToCadAsync(ct);
        var drawOps = BuildDrawOpsFromPull(pulled);
        return new
        {
            status = "ok",
            pulled,
            drawOps,
            entityCount = drawOps.Length
        };
    }

    /// <summary>与地图匹配视区（读视口 + 请 CAD 缩放到同一窗）。</summary>
    public async Task<object> MatchViewAsync(CancellationToken ct = default)
    {
        EnsureConnected();
        var mapVp = await _client.GetMapViewportAsync(ct);
        return new
        {
            status = "ok",
            mapViewport = mapVp,
            zoomWindow = TryViewportZoom(mapVp),
            message = "已获取地图视口；CAD 侧 ZoomWindow"
        };
    }

    public async Task<object> SyncViewportFromCadAsync(double minX, double minY, double maxX, double maxY, CancellationToken ct = default)
    {
        EnsureConnected();
        var r = await _client.SetCadViewportAsync(minX, minY, maxX, maxY, ct);
        // The synced CAD viewport is echoed so callers of LS_CADMAP_SYNC_VIEWPORT can read it.
        return new { status = "ok", minX, minY, maxX, maxY, mapViewport = r };
    }

    public async Task<object> LoadBasemapAsync(string mode = "online", int? zoom = null, CancellationToken ct = default)
    {
        EnsureConnected();
        var r = await _client.ApplyBasemapAsync(new
        {
            mode,
            zoom,
            providerId = _settings.TileProviderId
        }, ct);

        // Only the first string among imagePath, path and filePath is used.
        var path = TryGetImagePath(r);
        object[] drawOps = Array.Empty<object>();
        // drawOps supplied by the bridge take precedence over building an image op from the path.
        if (r is JsonElement je && je.TryGetProperty("drawOps", out var ops) && ops.ValueKind == JsonValueKind.Array)
        {
            // Clone keeps each op readable after the response's JSON document is gone.
            drawOps = ops.EnumerateArray().Select(op => (object)op.Clone()).ToArray();
        }
        else if (!string.IsNullOrEmpty(path))
        {
            drawOps = new object[]
            {
                new
                {
                    // A single raster placed at the origin with a fixed 1000×1000 size, tagged
                    // syncId "basemap" so it can be cleared later.
                    op = "image",
                    layer = "LS_CADMAP_BASEMAP",
                    imagePath = path,
                    insertPoint = new[] { 0.0, 0.0, 0.0 },
                    width = 1000.0,
                    height = 1000.0,
                    syncId = "basemap",
                    xdataApp = "LSCADMAP"
                }
            };
        }

        return new
        {
            status = "ok",
            result = r,
            drawOps,
            imagePath = path,
            message = string.IsNullOrEmpty(path)
                ? "底图请求已发送；待桥接返回 imagePath 后 ARX 落 RasterImage"
                : "已组装 RasterImage drawOps"
        };
    }

    public async Task<object> ClearBasemapAsync(CancellationToken ct = default)
    {
        EnsureConnected();
        // Returns only the bridge reply. Removing the raster is left to the CAD side, which
        // matches on the XData this result names.
        var r = await _client.ApplyBasemapAsync(new { mode = "clear" }, ct);
        return new
        {
            status = "ok",
            result = r,
            clearBasemap = true,
            xdataApp = "LSCADMAP",
            message = "按 LSCADMAP XData syncId=basemap 清除栅格底图"
        };
    }

    public static double[]? TryViewportZoom(object mapVp)
    {
        try
        {
            // The viewport is serialized and reparsed, so both JsonElement and plain objects work.
            // Any parse or non-number failure yields null.
            using var doc = JsonDocument.Parse(JsonSerializer.Serialize(mapVp));
            var root = doc.RootElement;
            // Named bounds win over zoomWindow. The order is always minX, minY, maxX, maxY.
            if (root.TryGetProperty("minX", out var minX) && root.TryGetProperty("minY", out var minY) &&
                root.TryGetProperty("maxX", out var maxX) && root.TryGetProperty("maxY", out var maxY))
            {
                return new[] { minX.GetDouble(), minY.GetDouble(), maxX.GetDouble(), maxY.GetDouble() };
            }

            // Only the first four items of zoomWindow are read. Extra items are ignored.
            if (root.TryGetProperty("zoomWindow", out var zw) && zw.ValueKind == JsonValueKind.Array &&
                zw.GetArrayLength() >= 4)
            {
                return new[] { zw[0].GetDouble(), zw[1].GetDouble(), zw[2].GetDouble(), zw[3].GetDouble() };
            }
        }
        catch { }

        return null;
    }

    private static string? TryGetImagePath(object? result)
    {
        try
        {
            // A null result serializes to JSON null. Reading a property from it throws, and the
            // catch turns that into null.
            using var doc = JsonDocument.Parse(JsonSerializer.Serialize(result));
            foreach (var key in new[] { "imagePath", "path", "filePath" })
            {
                if (doc.RootElement.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.String)
                    return el.GetString();
            }
        }
        catch { }

        return null;
    }

    public async Task<object> DownloadDemAsync(JsonElement p, CancellationToken ct = default)
    {
        EnsureConnected();
        // The defaults apply per key. For example, {"west":1} keeps west as 1 and fills the other
        // three edges from these defaults.
        var west = GetDouble(p, "west", 113.98);
        var south = GetDouble(p, "south", 30.98);
        var east = GetDouble(p, "east", 114.02);
        var north = GetDouble(p, "north", 31.02);

        // Without a west key, the map viewport replaces all four edges. Its bounds array is read
        // as west, south, east, north.
        if (p.ValueKind != JsonValueKind.Object || !p.TryGetProperty("west", out _))
        {
            var vp = await _client.GetMapViewportAsync(ct);
            if (vp is JsonElement v && v.TryGetProperty("bounds", out var b))
            {
                west = b[0].GetDouble();
                south = b[1].GetDouble();
                east = b[2].GetDouble();
                north = b[3].GetDouble();
            }
            else
                throw new InvalidOperationException("请先在 PC 地图中定位下载范围");
        }

        var interval = GetDouble(p, "intervalM", 10);
        var provider = GetString(p, "providerId", _settings.DemProviderId);
        var result = await _client.DownloadDemAsync(new
        {
            bounds = new[] { west, south, east, north },
            intervalM = interval,
            providerId = provider
        }, ct);

        object[] ops = Array.Empty<object>();
        if (result is JsonElement je)
        {
            // Bridge-supplied drawOps win. Contours are converted locally only when the reply has
            // status "ok" and contoursGeoJson.
            if (je.TryGetProperty("drawOps", out var dops) && dops.ValueKind == JsonValueKind.Array)
            {
                ops = dops.EnumerateArray().Select(op => (object)op.Clone()).ToArray();
            }
            else if (je.TryGetProperty("status", out var st) && st.GetString() == "ok" &&
                     je.TryGetProperty("contoursGeoJson", out var geo))
            {
                ops = ContourToDrawOps(geo);
            }
        }

        return new
        {
            status = result is JsonElement rj && rj.TryGetProperty("status", out var s) ? s.GetString() : "error",
            dem = result,
            drawOps = ops,
            message = ops.Length > 0 ? "等高线已转为 drawOps" : "DEM 结果未含可绘等高线"
        };
    }

    public async Task<object> GetOrSetSettingsAsync(JsonElement p, CancellationToken ct = default)
    {
        EnsureConnected();
        // A non-empty object updates settings. An empty object or any other kind reads them from
        // the bridge instead.
        if (p.ValueKind == JsonValueKind.Object && p.EnumerateObject().Any())
        {
            // Only these three keys are applied. Others in the object are ignored. A non-string
            // followMode or non-boolean autoSync throws before anything is sent.
            if (p.TryGetProperty("followMode", out var fm))
                _settings.FollowMode = fm.GetString() ?? _settings.FollowMode;
            if (p.TryGetProperty("autoSync", out var auto))
                _settings.AutoSync = auto.GetBoolean();
            if (p.TryGetProperty("demProviderId", out var dem))
                _settings.DemProviderId = dem.GetString() ?? _settings.DemProviderId;

            // The full settings object is pushed first. The follow mode is sent separately, and
            // only when it is non-empty.
            await _client.SetSettingsAsync(_settings, ct);
            if (!string.IsNullOrEmpty(_settings.FollowMode))
                await _client.SetFollowAsync(_settings.FollowMode, ct);
        }
        else
        {
            var s = await _client.GetSettingsAsync(ct);
            // A null reply keeps the current settings.
            _settings = s ?? _settings;
        }

        return new { status = "ok", settings = _settings };
    }

    /// <summary>等高线 GeoJSON → CAD drawOps（用变换 s→CAD）。</summary>
    public object[] ContourToDrawOps(JsonElement contoursGeoJson)
    {
        // Returns nothing when there is neither a transform nor an EPSG code.
        if (_transform == null && !_localCoord.Epsg.HasValue)
            return Array.Empty<object>();
        var ops = new List<object>();
        if (!contoursGeoJson.TryGetProperty("features", out var features)) return Array.Empty<object>();
        foreach (var f in features.EnumerateArray())
        {
            if (!f.TryGetProperty("geometry", out var geom)) continue;
            // Only LineString features are converted. Other geometry types and features without
            // geometry or coordinates are skipped.
            if (!geom.TryGetProperty("type", out var gt) || gt.GetString() != "LineString") continue;
            if (!geom.TryGetProperty("coordinates", out var coords)) continue;
            var pts = new List<double[]>();
            foreach (var c in coords.EnumerateArray())
            {
                var lng = c[0].GetDouble();
                var lat = c[1].GetDouble();
                if (_transform == null) return Array.Empty<object>();
                // Each longitude/latitude pair is mapped to CAD x/y through the solved affine
                // transform.
                var (cx, cy) = CadAffineSolver.LngLatToCad(_transform, lng, lat);
                pts.Add(new[] { cx, cy });
            }

            // Lines that end with fewer than two points are dropped. Kept points get z = 0 and go
            // on the contour pen layer.
            if (pts.Count >= 2)
                ops.Add(new
                {
                    op = "polyline",
                    layer = PenLayerPalette.Contours,
                    penId = PenLayerPalette.Contours,
                    points = pts.Select(p => new[] { p[0], p[1], 0.0 }).ToArray(),
                    name = "contour"
                });
        }

        return ops.ToArray();
    }

    private void TryRebuildTransform()
    {
        // Cleared first, so too few points or a failed solve leaves no transform.
        _transform = null;
        // The associated points give the transform with or without an EPSG code. At least two
        // associated points are needed before solving.
        if (_localCoord.AssocPoints.Count < 2) return;
        try
        {
            // Solver exceptions are swallowed, and the transform then stays null.
            _transform = CadAffineSolver.Solve(_localCoord.AssocPoints);
        }
        catch { }
    }

    private void EnsureConnected()
    {
        // Checks only the client's connection flag, not whether a session was started.
        if (!_client.IsConnected)
            throw new InvalidOperationException("未连接地图桥接，请先执行 LS_CADMAP_CONNECT");
    }

    private static List<CadBridgeEntityDto> BuildSampleEntities(JsonElement p)
    {
        // Each coordinate can be overridden by the parameters. For example, with no parameters, x2
        // = 500000 + 100 = 500100 and y2 = 3500000 + 50 = 3500050.
        var x = GetDouble(p, "x", 500000);
        var y = GetDouble(p, "y", 3500000);
        var x2 = GetDouble(p, "x2", x + 100);
        var y2 = GetDouble(p, "y2", y + 50);
        var now = DateTime.UtcNow.ToString("O");
        return new List<CadBridgeEntityDto>
        {
            new()
            {
                // The point's syncId, layer and name can come from the parameters. The line always
                // gets a fresh syncId and a fixed name.
                SyncId = GetString(p, "syncId", "cad-sample-pt-" + Guid.NewGuid().ToString("N")[..8]),
                Version = 1,
                Kind = "point",
                Layer = GetString(p, "layer", "LS_MAP"),
                Name = GetString(p, "name", "CAD点"),
                GeometryCad = new { type = "Point", coordinates = new[] { x, y } },
                UpdatedAt = now
            },
            new()
            {
                SyncId = "cad-sample-ln-" + Guid.NewGuid().ToString("N")[..8],
                Version = 1,
                Kind = "polyline",
                Layer = GetString(p, "layer", "LS_MAP"),
                Name = "CAD线",
                GeometryCad = new
                {
                    type = "LineString",
                    coordinates = new[] { new[] { x, y }, new[] { x2, y2 } }
                },
                UpdatedAt = now
            }
        };
    }

    private static object[] BuildDrawOpsFromPull(object pulled)
    {
        try
        {
            // The pulled object may be an anonymous object or a JsonElement. Serializing and
            // reparsing gives one JSON shape to read.
            using var doc = JsonDocument.Parse(JsonSerializer.Serialize(pulled));
            if (!doc.RootElement.TryGetProperty("entities", out var entities))
                return Array.Empty<object>();
            var ops = new List<object>();
            foreach (var e in entities.EnumerateArray())
            {
                if (!e.TryGetProperty("geometryCad", out var geom)) continue;
                string? geomType =
                    geom.TryGetProperty("type", out var t) ? t.GetString() : null;
                // Entities without a syncId get an empty string, so their ops are still emitted
                // but carry no id.
                string eid = e.TryGetProperty("syncId", out var sid) ? sid.GetString() ?? "" : "";
                // A map point is drawn as a 2.5-high text label at its position. The text is its
                // name, or "map" when there is none.
                if (geomType == "Point" && geom.TryGetProperty("coordinates", out var pc))
                {
                    var px = pc[0].GetDouble();
                    var py = pc[1].GetDouble();
                    var label = e.TryGetProperty("name", out var nm) ? nm.GetString() ?? "map" : "map";
                    ops.Add(new
                    {
                        op = "text",
                        layer = "LS_MAP",
                        pos = new[] { px, py, 0.0 },
                        height = 2.5,
                        text = label,
                        syncId = eid,
                        xdataApp = "LSCADMAP"
                    });
                }
                else if (geomType == "LineString" && geom.TryGetProperty("coordinates", out var lc))
                {
                    // Only x and y of each position are read, with z fixed at 0. A line needs at
                    // least two points to be drawn.
                    var pts = lc.EnumerateArray().Select(pt => new[] { pt[0].GetDouble(), pt[1].GetDouble(), 0.0 })
                        .ToArray();
                    if (pts.Length >= 2)
                        ops.Add(new
                        {
                            op = "polyline",
                            layer = "LS_MAP",
                            points = pts,
                            syncId = eid,
                            xdataApp = "LSCADMAP"
                        });
                }
                else if (geomType == "Polygon" && geom.TryGetProperty("coordinates", out var rings))
                {
                    // Only the outer ring is drawn, and any holes are ignored. For example,
                    // [[0,0],[1,0],[1,1]] gets [0,0] appended, which gives four points.
                    var ring = rings[0];
                    var pts = ring.EnumerateArray().Select(pt => new[] { pt[0].GetDouble(), pt[1].GetDouble(), 0.0 })
                        .ToList();
                    if (pts.Count >= 2)
                    {
                        // 闭合 polyline 以确保首尾闭合
                        if (pts[0][0] != pts[^1][0] || pts[0][1] != pts[^1][1])
                            pts.Add(pts[0]);
                        ops.Add(new
                        {
                            op = "polyline",
                            layer = "LS_MAP",
                            points = pts.ToArray(),
                            syncId = eid,
                            xdataApp = "LSCADMAP"
                        });
                    }
                }
            }

            return ops.ToArray();
        }
        catch { return Array.Empty<object>(); }
    }

    private static double GetDouble(JsonElement p, string name, double def)
    {
        // A non-object parameter, a missing key or a non-number value all return the default.
        if (p.ValueKind != JsonValueKind.Object || !p.TryGetProperty(name, out var el) ||
            !el.TryGetDouble(out var v)) return def;
        return v;
    }

    private static string GetString(JsonElement p, string name, string def)
    {
        // Only JSON strings are read. A number or boolean under the key returns the default.
        if (p.ValueKind != JsonValueKind.Object || !p.TryGetProperty(name, out var el) ||
            el.ValueKind != JsonValueKind.String) return def;
        return el.GetString() ?? def;
    }

    public void Dispose()
    {
        // Stops the heartbeat loop before the client it uses is disposed.
        _heartbeatCts?.Cancel();
        _heartbeatCts?.Dispose();
        _client.Dispose();
    }
}
