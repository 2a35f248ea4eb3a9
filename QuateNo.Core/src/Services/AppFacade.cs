/*
 * Acts as the single entry point that creates and holds one instance of each repository, client
 * and calculation service for the application. The constructor wires the sync, license, update and
 * type-library services onto the shared Api and repositories, then injects three callbacks into
 * the process-shared CAD map service. Calls to CAD go through the single Ipc client by command
 * name, and cloud login refreshes the license before opening a WebSocket whose messages trigger
 * pulls or license refreshes. Viewport following keeps the last seen CAD and map view signatures
 * in two fields, so each tick pushes only the side that changed. DisposeAsync clears the injected
 * callbacks before it disposes the WebSocket, the Api and Ipc.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using QuateNo.Core.CadMap;
using QuateNo.Core.Cloud;
using QuateNo.Core.Ipc;
using QuateNo.Core.Models;
using QuateNo.Core.Repositories;
using QuateNo.Core.Services.Aqueduct;
using QuateNo.Core.Services.Canal;
using QuateNo.Core.Services.Culvert;
using QuateNo.Core.Services.Excel;
using QuateNo.Core.Services.Gate;
using QuateNo.Core.Services.Calc;
using QuateNo.Core.Services.Gbnt;
using QuateNo.Core.Services.Pipeline;
using QuateNo.Core.Services.Common;
using QuateNo.Core.Services.Geo;
using QuateNo.Core.Services.Rc;
using QuateNo.Core.Services.Struct;

namespace QuateNo.Core.Services;

/// <summary>
/// 应用门面：统一服务入口
/// </summary>
public sealed class AppFacade : IAsyncDisposable
{
    /// <summary>
    /// The repositories, Ipc and Api are created by property initializers, which run before the
    /// constructor body, so they already exist when the constructor hands them to SyncService and
    /// the other dependent services.
    /// </summary>
    public TemplateRepository Templates { get; } = new();
    public ProjectRepository Projects { get; } = new();
    public SectionRowRepository Sections { get; } = new();
    public DynamicDrawRepository DynamicDraws { get; } = new();
    public GbntPlotRepository GbntPlots { get; } = new();
    public SavedataRepository Savedata { get; } = new();
    public LsIpcClient Ipc { get; } = new();
    public QualabexApiClient Api { get; } = new();
    /// <summary>
    /// These four have no initializer and are assigned only in the constructor, because each needs
    /// Api or a repository created above.
    /// </summary>
    public SyncService Sync { get; }
    public LicenseCache License { get; }
    public UpdateService Updates { get; }
    public GbntTypeLibraryService GbntTypes { get; }

    /// <summary>可视化核算模块。</summary>
    public IReadOnlyList<CalcCatalog.Entry> CalcModules => CalcCatalog.All;
    public CanalExcelImportService ExcelImport { get; } = new();
    public CanalVerticalSectionService VerticalSection { get; } = new();
    public CanalVerticalSlopeService VerticalSlope { get; } = new();
    public CanalAlignService CanalAlign { get; } = new();
    public CanalBatchSectionService CanalBatch { get; } = new();
    public GbntPlotSplitService GbntSplit { get; } = new();
    public GbntEarthworkService GbntEarthwork { get; } = new();
    public GbntCenterlineService GbntCenter { get; } = new();
    public GbntMonomerService GbntMonomer { get; } = new();
    public AqueductDesignService Aqueduct { get; } = new();
    public GateDesignService Gate { get; } = new();
    public RetainingWallCalcService RetainingWallCalc { get; } = new();

    /// <summary>CAD 地图服务（进程级共享实例）。</summary>
    public CadMapService CadMap => CadMapService.Shared;
    public CanalHydraulicsService CanalHydraulics { get; } = new CanalHydraulicsService();
    public SlopeStabilityService SlopeStability { get; } = new SlopeStabilityService();
    public SeepageService Seepage { get; } = new SeepageService();
    public GateStructureService GateStructure { get; } = new GateStructureService();
    public CulvertStructureService CulvertStructure { get; } = new CulvertStructureService();
    public AqueductStructureService AqueductStructure { get; } = new AqueductStructureService();
    public AntiSlidePileService AntiSlidePile { get; } = new AntiSlidePileService();
    public GravityDamService GravityDam { get; } = new GravityDamService();
    public FoundationBeamService FoundationBeam { get; } = new FoundationBeamService();
    public TunnelLiningService TunnelLining { get; } = new TunnelLiningService();
    public PipeNetworkService PipeNetwork { get; } = new PipeNetworkService();
    public RebarScheduleService RebarSchedule { get; } = new RebarScheduleService();
    public EnergyDissipationService EnergyDissipation { get; } = new EnergyDissipationService();
    public ReservoirCapacityService ReservoirCapacity { get; } = new ReservoirCapacityService();
    public FloodRoutingService FloodRouting { get; } = new FloodRoutingService();
    public SoilNailWallService SoilNailWall { get; } = new SoilNailWallService();
    public WaveForceService WaveForce { get; } = new WaveForceService();
    public CaissonService Caisson { get; } = new CaissonService();
    public PlaneTrussService PlaneTruss { get; } = new PlaneTrussService();
    public SoftSoilConsolidationService SoftSoil { get; } = new SoftSoilConsolidationService();
    public DewateringService Dewatering { get; } = new DewateringService();
    public RockSlopeService RockSlope { get; } = new RockSlopeService();
    public PileFoundationService PileFoundation { get; } = new PileFoundationService();
    public SteelSectionCatalogService SteelCatalog { get; } = new SteelSectionCatalogService();
    public PortalFrameService PortalFrame { get; } = new PortalFrameService();
    public MomentDistributionService MomentDistribution { get; } = new MomentDistributionService();
    public WaterSurfaceProfileService WaterSurface { get; } = new WaterSurfaceProfileService();
    public GroundTreatmentService GroundTreatment { get; } = new GroundTreatmentService();
    public MunicipalPipeService MunicipalPipe { get; } = new MunicipalPipeService();
    public PrismoidalVolumeService Prismoid { get; } = new PrismoidalVolumeService();
    public StripMapMaskService StripMask { get; } = new StripMapMaskService();
    public VacuumPreloadService VacuumPreload { get; } = new VacuumPreloadService();
    public SolidExcavationService SolidExcavation { get; } = new SolidExcavationService();
    public FrameFemService FrameFem { get; } = new FrameFemService();
    public TrussFemService TrussFem { get; } = new TrussFemService();
    public LandslideService Landslide { get; } = new LandslideService();
    public WeirFlowService WeirFlow { get; } = new WeirFlowService();
    public HydraulicRcService HydraulicRc { get; } = new HydraulicRcService();

    /// <summary>
    /// Stays null until ConnectWebSocketAsync runs with an authenticated Api, and is replaced on
    /// each successful call.
    /// </summary>
    public QualabexWebSocketClient? WebSocket { get; private set; }

    public AppFacade()
    {
        Sync = new SyncService(Api, Templates, Projects, Sections, DynamicDraws, GbntPlots);
        License = new LicenseCache(Api);
        Updates = new UpdateService(Api);
        GbntTypes = new GbntTypeLibraryService(Savedata);
        // CadMapService.Shared lives for the whole process, so these delegates capture this facade
        // instance; DisposeAsync sets all three back to null.
        CadMap.CanReceiveMapToCad = () => Ipc.IsConnected;
        CadMap.FollowViewportAsync = FollowCadMapViewportAsync;
        CadMap.ApplyMapToCadAsync = ForwardCadMapDrawOpsAsync;
    }

    // ── CAD 计算成果可视化 ──

    public object ComputeGeoYst(string commandName, JsonElement? paramsEl = null)
        => CalcCatalog.Dispatch(commandName, paramsEl);

    /// <summary>
    /// Builds the CAD payload from the parameters with CadSend and sends it under the same command
    /// name, returning CAD's reply document.
    /// </summary>
    public async Task<JsonDocument> SendGeoYstToCadAsync(string commandName, JsonElement paramsEl, CancellationToken ct = default)
    {
        var payload = CadSend.BuildCadSendPayload(commandName, paramsEl);
        return await Ipc.SendCommandAsync(commandName, payload, ct);
    }

    /// <summary>等同于 <see cref="SendGeoYstToCadAsync"/>，语义名便于调用方区分"已计算成果→CAD"。</summary>
    public Task<JsonDocument> SendComputedToCadAsync(string commandName, JsonElement paramsEl, CancellationToken ct = default)
        => SendGeoYstToCadAsync(commandName, paramsEl, ct);

    /// <summary>
    /// Reuses a result that is already computed by merging it with the original parameters, instead
    /// of dispatching the calculation again.
    /// </summary>
    public async Task<JsonDocument> SendComputedPayloadToCadAsync(
        string commandName, object computed, JsonElement originalParams, CancellationToken ct = default)
    {
        var payload = CadSend.MergeParamsWithComputed(originalParams, computed);
        return await Ipc.SendCommandAsync(commandName, payload, ct);
    }

    // ── CAD 地图 ──

    // 联动方向取自 CAD 桥接设置，未设置时为 none。
    private string? _lastCadViewport;
    /// <summary>
    /// Both fields hold a ViewSignature string of the last seen view; null means there is no
    /// baseline, so the next comparison counts that side as moved.
    /// </summary>
    private string? _lastMapViewport;

    /// <summary>
    /// 读取当前联动方向；仅当一侧视口相对于上一次记录发生变化时才推另一侧。
    /// </summary>
    private async Task FollowCadMapViewportAsync(CancellationToken ct)
    {
        // Without a CAD connection the method returns and leaves both baselines unchanged.
        if (!Ipc.IsConnected) return;
        var pref = await CadMap.Client.GetSettingsAsync(ct);
        var mode = pref?.FollowMode ?? "none";
        // Clearing both baselines when following is off means that, once it is turned on again,
        // the first tick treats the CAD view as moved, and the map view too if it has a signature.
        if (mode == "none") { _lastCadViewport = _lastMapViewport = null; return; }

        // CAD replies with its current view as minX, minY, maxX and maxY under data; a reply
        // without data ends the tick below without updating baselines.
        using var cadResp = await Ipc.SendCommandAsync("LS_CADMAP_SYNC_VIEWPORT", new { }, ct);
        double[]? cadView = null;
        if (cadResp?.RootElement.TryGetProperty("data", out var d) == true)
        {
            cadView = new[]
            {
                d.GetProperty("minX").GetDouble(), d.GetProperty("minY").GetDouble(),
                d.GetProperty("maxX").GetDouble(), d.GetProperty("maxY").GetDouble()
            };
        }
        if (cadView is null) return;

        var cadSig = cadView is null ? null : ViewSignature(cadView);
        // TryViewportZoom can yield null, and in that case mapSig stays null and mapMoved is
        // false.
        var mapView = CadMapService.TryViewportZoom(await CadMap.MatchViewAsync(ct));
        var mapSig = mapView is null ? null : ViewSignature(mapView);

        // The map counts as moved only with a non-null signature that differs from its baseline,
        // while the CAD signature is compared directly.
        var mapMoved = mapSig != null && mapSig != _lastMapViewport;
        var cadMoved = cadSig != _lastCadViewport;

        // Because the next branch is an else-if, map movement wins in mutual mode: when both sides
        // moved, CAD is moved to the map and the map is not pushed back.
        if ((mode is "cadFollowsMap" or "mutual") && mapMoved && mapView is not null)
        {
            (await Ipc.SendCommandAsync("LS_CADMAP_MATCH_VIEW",
                new { minX = mapView[0], minY = mapView[1], maxX = mapView[2], maxY = mapView[3] }, ct)).Dispose();
            // CAD is read again after the match so the CAD baseline records the view CAD actually
            // settled on; keeping the old signature would make the next mutual tick see CAD as
            // moved and push it back to the map.
            using var movedResp = await Ipc.SendCommandAsync("LS_CADMAP_SYNC_VIEWPORT", new { }, ct);
            if (movedResp?.RootElement.TryGetProperty("data", out var movedView) == true)
            {
                cadView = new[] { movedView.GetProperty("minX").GetDouble(), movedView.GetProperty("minY").GetDouble(),
                    movedView.GetProperty("maxX").GetDouble(), movedView.GetProperty("maxY").GetDouble() };
            }
            cadSig = cadView is null ? cadSig : ViewSignature(cadView);
        }
        else if ((mode is "mapFollowsCad" or "mutual") && cadMoved && cadView is not null)
        {
            await CadMap.SyncViewportFromCadAsync(cadView[0], cadView[1], cadView[2], cadView[3], ct);
        }
        // Both baselines are updated whichever branch ran, so a view that does not change later
        // causes no further pushes.
        _lastCadViewport = cadSig;
        _lastMapViewport = mapSig;
    }

    public async Task<object> ConnectCadMapAsync(CancellationToken ct = default)
    {
        // 先向 CAD 读取图纸身份，再建立地图会话；读取不到时以空身份连接。
        CadDwgIdentityDto? identity = null;
        if (Ipc.IsConnected)
        {
            // The reply must have a data object with documentId before it is deserialized, and
            // property names are matched case-insensitively.
            using var idResp = await Ipc.SendCommandAsync("LS_CADMAP_CONNECT", new { }, ct);
            if (idResp?.RootElement.TryGetProperty("data", out var d) == true
                && d.TryGetProperty("documentId", out _))
            {
                identity = JsonSerializer.Deserialize<CadDwgIdentityDto>(d,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
        }
        // The map session is still opened with a null identity when CAD is not connected or the
        // reply lacks documentId.
        return await CadMap.ConnectForDwgAsync(identity, ct);
    }

    /// <summary>
    /// 设置 CAD/地图关联点，返回摘要。
    /// </summary>
    public Task<object> CadMapSetAssocAsync(IEnumerable<CadAssocPointDto> points, int? epsg = null, CancellationToken ct = default)
        => CadMap.SetAssocAsync(points, epsg, ct);

    /// <summary>
    /// 地图 → CAD：提取绘图操作发送给 CAD；CAD 断开或未确认落图时抛 InvalidOperationException。
    /// </summary>
    public async Task ForwardCadMapDrawOpsAsync(object received, CancellationToken ct = default)
    {
        // Throwing before any extraction lets the caller keep the received objects for a later
        // retry while CAD is disconnected.
        if (!Ipc.IsConnected)
            throw new InvalidOperationException("CAD 已断开，保留待落图对象");

        var ops = CadSend.TryExtractDrawOps(received);
        // When no draw operations can be extracted, nothing is sent and the method returns without
        // an exception.
        if (ops is not null)
        {
            using var resp = await Ipc.SendCommandAsync("LS_CADMAP_RECEIVE", new { drawOps = ops }, ct);
            // A null reply, a missing ok property or ok set to false all raise the exception, and
            // its message carries the raw reply text.
            if (resp?.RootElement.TryGetProperty("ok", out var okEl) != true || !okEl.GetBoolean())
                throw new InvalidOperationException($"CAD 未确认落图，等待重试：{resp?.RootElement.GetRawText()}");
        }
    }

    // ── 模板管理 ──

    public IReadOnlyList<LsTemplate> GetTemplates(string? module = null) => Templates.GetAll(module);

    /// <summary>
    /// An existing connection is reused, so timeoutMs only matters when a new connection has to be
    /// made.
    /// </summary>
    public async Task<bool> ConnectCadAsync(int timeoutMs = 3000)
    {
        var ok = Ipc.IsConnected;
        if (!ok) ok = await Ipc.ConnectAsync(timeoutMs);
        return ok;
    }

    /// <summary>上位把一份模板下发给 CAD 绘制渠道断面。</summary>
    public async Task<JsonDocument?> SendToCadAsync(LsTemplate template, CancellationToken ct = default)
    {
        // The license check runs before any parsing, so an unlicensed module fails without
        // contacting CAD.
        if (!License.IsModuleLicensed(template.Module))
            throw new InvalidOperationException($"模块 {template.Module} 未授权");

        // ParameterJson must be valid JSON or Parse throws; the parsed element is wrapped with the
        // template id and an insert point at the origin, then serialized and reparsed to get a
        // single JsonElement to send.
        using var paramsDoc = JsonDocument.Parse(template.ParameterJson);
        var paramsEl = paramsDoc.RootElement;
        using var wrap = JsonDocument.Parse(JsonSerializer.Serialize(
            new { templateId = template.Id, parameterJson = paramsEl, insertPoint = new[] { 0.0, 0.0, 0.0 } }));
        return await SendComputedToCadAsync("LS_CANAL_SECTION", wrap.RootElement, ct);
    }

    // ── 登录与云 ──

    public async Task LoginAndConnectAsync(string username, string password, CancellationToken ct = default)
    {
        // A failed login throws before the license refresh, and the WebSocket opens only after the
        // license has been refreshed.
        if (!await Api.LoginAsync(username, password, ct))
            throw new InvalidOperationException("登录失败");
        await License.RefreshAsync(ct);
        await ConnectWebSocketAsync(ct);
    }

    public async Task ConnectWebSocketAsync(CancellationToken ct = default)
    {
        // Any earlier client is disposed first; with no authentication or an empty token the
        // method returns without creating a new one.
        WebSocket?.Dispose();
        if (!Api.IsAuthenticated || string.IsNullOrEmpty(Api.AccessToken)) return;
        WebSocket = new QualabexWebSocketClient(Api);
        WebSocket.OnMessage += HandleWsMessage;
        await WebSocket.ConnectAsync(ct);
    }

    /// <summary>
    /// Handlers are fire-and-forget: the returned tasks are discarded and awaited nowhere, so their
    /// exceptions do not reach this method. update_available and unknown types do nothing.
    /// </summary>
    private void HandleWsMessage(string type, JsonElement payload)
    {
        switch (type)
        {
            case "sync_notify":
                _ = PullAllFromCloudAsync();
                break;
            case "license_changed":
                _ = License.RefreshAsync();
                break;
            case "update_available":
                break;
        }
    }

    /// <summary>
    /// The initial and maximum count of 1 allow one pull at a time.
    /// </summary>
    private readonly SemaphoreSlim _pullGate = new(1, 1);

    public async Task PullAllFromCloudAsync(CancellationToken ct = default)
    {
        // Without authentication the method returns before waiting on the gate.
        if (!Api.IsAuthenticated) return;
        // Pulls run one at a time, so notifications arriving together cannot insert one remote row twice.
        await _pullGate.WaitAsync(ct);
        try
        {
            await Sync.PullAllAsync(ct: ct);
        }
        finally
        {
            // Releasing in finally keeps a failed pull from blocking every later one.
            _pullGate.Release();
        }
    }

    /// <summary>
    /// Conflicts are resolved one at a time by awaiting the caller's callback, and only then are
    /// templates pulled; the return value is PullTemplatesAsync's count.
    /// </summary>
    public async Task<int> PullWithConflictUiAsync(
        Func<LsTemplate, LsTemplate, Task<SyncConflictResolution>> resolve,
        CancellationToken ct = default)
    {
        var remote = await Api.GetTemplatesAsync(ct: ct);
        var conflicts = Sync.DetectTemplateConflicts(remote);
        foreach (var (local, conflictRemote) in conflicts)
        {
            var res = await resolve(local, conflictRemote);
            Sync.ResolveTemplateConflict(local, conflictRemote, res);
        }
        return await Sync.PullTemplatesAsync(ct: ct);
    }

    public async Task<int> PullProjectsWithConflictUiAsync(
        Func<LsProject, LsProject, Task<SyncConflictResolution>> resolve,
        CancellationToken ct = default)
    {
        var remote = await Api.GetProjectsAsync(ct: ct);
        var conflicts = Sync.DetectProjectConflicts(remote);
        foreach (var (local, conflictRemote) in conflicts)
        {
            var res = await resolve(local, conflictRemote);
            Sync.ResolveProjectConflict(local, conflictRemote, res);
        }
        // Unlike the template version, this performs no pull after resolving and returns the
        // number of conflicts found.
        return conflicts.Count;
    }

    // ── 批量渠道断面（对路批量出图）──

    public async Task<int> SendCanalJobsAsync(
        IReadOnlyList<CanalBatchSectionService.SectionJob> jobs,
        CancellationToken ct = default)
    {
        // Jobs are sent one after another, and an exception stops the loop, so the count reaches
        // jobs.Count only when every send completes; for example, three jobs return 3.
        var sent = 0;
        foreach (var job in jobs)
        {
            var chainage = job.Chainage;
            // The dimensions go in the job's own template parameters (parameterJson).
            var payloadObj = new { templateId = 1, sectionType = job.SectionType, parameterJson = job.ParameterJson, chainage };
            var json = JsonSerializer.Serialize(payloadObj);
            using var doc = JsonDocument.Parse(json);
            await SendComputedToCadAsync("LS_CANAL_SECTION", doc.RootElement, ct);
            sent++;
        }
        return sent;
    }

    /// <summary>
    /// Values are rounded to three decimals in invariant culture, so [1.23456, 2, 3.0004, 4] gives
    /// "1.235,2,3,4" and changes smaller than half a thousandth do not count as movement.
    /// </summary>
    private static string ViewSignature(double[] values)
        => string.Join(",", values.Select(v => Math.Round(v, 3).ToString(System.Globalization.CultureInfo.InvariantCulture)));

    public async ValueTask DisposeAsync()
    {
        // CadMapService.Shared 是进程级单例，释放时清除本实例注入的落图、联动与接收判断回调。
        CadMap.ApplyMapToCadAsync = null;
        CadMap.FollowViewportAsync = null;
        CadMap.CanReceiveMapToCad = null;
        // The WebSocket is disposed before Api, which it was built with, and the Ipc connection is
        // closed last.
        WebSocket?.Dispose();
        Api.Dispose();
        await Ipc.DisposeAsync();
    }
}
