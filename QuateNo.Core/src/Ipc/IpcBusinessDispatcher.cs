/*
 * Routes IPC commands, identified by a catalog entry and an optional JSON parameter object, to the
 * calculation and drawing services and returns one anonymous object or dictionary per command,
 * which the IPC layer serialises. TryDispatch checks exact names, then name prefixes and
 * substrings, then a final switch, and returns null when nothing matches. AttachDrawOpsIfNeeded
 * runs on a result afterwards and adds a drawOps array for commands that can draw. All service
 * instances are static and shared by every call, and the CAD viewport remembered by the CADMAP
 * commands is process-wide state. Missing or mistyped parameters fall back to per-command defaults
 * through the Get* helpers at the end.
 */
using System.Text.Json;
using QuateNo.Core.Commands;
using QuateNo.Core.Drawing;
using QuateNo.Core.Models;
using QuateNo.Core.Services;
using QuateNo.Core.Services.Canal;
using QuateNo.Core.Services.Common;
using QuateNo.Core.Services.Excel;
using QuateNo.Core.Services.Gbnt;
using QuateNo.Core.Services.Latex;
using QuateNo.Core.Services.Pond;
using QuateNo.Core.Services.River;
using QuateNo.Core.Services.Pipeline;
using QuateNo.Core.Services.Drain;
using QuateNo.Core.Services.Aqueduct;
using QuateNo.Core.Services.Gate;
using QuateNo.Core.Services.Geo;
using QuateNo.Core.Services.Struct;
using QuateNo.Core.Services.Culvert;
using QuateNo.Core.Services.Rc;
using QuateNo.Core.Services.Calc;

namespace QuateNo.Core.Ipc;

/// <summary>
/// Stateless apart from the shared service fields and _cadView, so calls can come in any order;
/// only the CADMAP view commands depend on an earlier call having stored a viewport.
/// </summary>
public static class IpcBusinessDispatcher
{
    /// <summary>
    /// Parsed once and never disposed, so the RootElement handed out by EmptyParams stays valid for
    /// the life of the process. It is an empty object rather than a default JsonElement because the
    /// Get* helpers call TryGetProperty, which needs an Object value.
    /// </summary>
    private static readonly JsonDocument EmptyParamsDoc = JsonDocument.Parse("{}");
    private static JsonElement EmptyParams => EmptyParamsDoc.RootElement;
    /// <summary>
    /// Each access returns CadMapService.Shared, so every CADMAP command in this class works
    /// against the same bridge instance.
    /// </summary>
    private static QuateNo.Core.CadMap.CadMapService CadMap => QuateNo.Core.CadMap.CadMapService.Shared;
    /// <summary>
    /// One instance per service, created when the class is first used and reused by every dispatch;
    /// services with per-call inputs receive them as arguments instead of holding them.
    /// </summary>
    static readonly CanalVerticalSectionService Vertical = new();
    static readonly CanalQuantityService Quantity = new();
    static readonly CanalDimensionService Dimension = new();
    static readonly PlanFramingService PlanFraming = new();
    static readonly EntityEraseService Erase = new();
    static readonly BaseInfoService BaseInfo = new();
    static readonly GbntPlotSplitService GbntSplit = new();
    static readonly GbntEarthworkService GbntEarth = new();
    static readonly GbntPlaneService GbntPlane = new();
    static readonly AqueductDesignService Aqueduct = new();
    static readonly GateDesignService Gate = new();
    static readonly DrainPlanService DrainPlan = new();
    static readonly PondSectionService Pond = new();
    static readonly PipelineSectionService Pipeline = new();
    static readonly RiverSectionService River = new();
    static readonly DwgFrameServiceImpl Frame = new();
    static readonly LayerManageServiceImpl Layer = new();
    static readonly PileNumberServiceImpl Pile = new();
    static readonly CrossFramingService CrossFraming = new();
    static readonly CrossSectionInterpService Interp = new();
    static readonly SectionQuickEditService QuickEdit = new();
    static readonly GroundSurfaceService Ground = new();
    static readonly AssistLineService Assist = new();
    static readonly HdmExportService Hdm = new();
    static readonly CanalExcelImportService ExcelImport = new();
    static readonly CanalAlignService CanalAlign = new();
    static readonly CanalVerticalSlopeService VerticalSlope = new();
    static readonly CanalBatchSectionService CanalBatch = new();
    static readonly GbntCenterlineService GbntCenter = new();
    static readonly GbntMonomerService GbntMonomer = new();
    static readonly LatexRenderService Latex = new();
    static readonly RetainingWallCalcService WallCalc = new();
    static readonly CanalHydraulicsService CanalHydro = new();
    static readonly GateStructureService GateStruct = new();
    static readonly CulvertStructureService CulvertStruct = new();
    static readonly AqueductStructureService AqueductStruct = new();
    static readonly InvertedSiphonService SiphonCalc = new();
    static readonly PipeNetworkService PipeNet = new();
    static readonly RebarScheduleService RebarSched = new();
    static readonly EnergyDissipationService Dissipation = new();
    static readonly ReservoirCapacityService Reservoir = new();
    static readonly FloodRoutingService Flood = new();
    static readonly WaterSurfaceProfileService WaterSurf = new();
    static readonly SteelSectionCatalogService SteelCat = new();
    static readonly GroundTreatmentService GroundTreat = new();
    static readonly MunicipalPipeService MuniPipe = new();
    static readonly PrismoidalVolumeService Prismoid = new();
    static readonly StripMapMaskService StripMask = new();
    static readonly BatchPrintService BatchPrint = new();
    static readonly MomentDistributionService MomentDist = new();
    static readonly VacuumPreloadService Vacuum = new();
    static readonly SolidExcavationService SolidEx = new();
    static readonly FrameFemService FrameFem = new();
    static readonly TrussFemService TrussFem = new();
    static readonly WeirFlowService Weir = new();
    static readonly HydraulicRcService HydRc = new();

    /// <summary>
    /// 为 PDF 出图类 IPC 命令补充或修正 drawOps。
    /// </summary>
    public static object AttachDrawOpsIfNeeded(string commandName, object result, JsonElement? paramsEl = null)
    {
        // A result that already carries drawOps, such as the contents table or an echoed CADMAP
        // receive, is returned untouched, so a builder never overwrites ops a service produced
        // itself.
        if (HasDrawOps(result))
        {
            return result;
        }

        // Commands the builder does not list as draw-capable pass through unchanged even when a
        // fallback below could build ops for them.
        if (!DrawOpsBuilder.IsDrawCapableCommand(commandName))
        {
            return result;
        }

        // A null paramsEl is replaced by the shared empty object so the builders can read keys
        // without null checks and get their defaults.
        var p = paramsEl ?? EmptyParams;
        var ops = DrawOpsBuilder.BuildForCommand(commandName, p, result);
        // Builder output is tried first; the name-based fallback is used only when the builder
        // yields null or an empty array.
        if (ops == null || ops.Length == 0)
        {
            ops = BuildDrawOpsFromResult(commandName, p, result);
        }
        if (ops == null || ops.Length == 0)
        {
            return result;
        }

        // The returned object is always a new dictionary, so the caller gets a different object
        // from the one it passed in whenever ops were added.
        return MergeDrawOps(result, ops);
    }

    /// <summary>
    /// Fallback draw ops chosen from the command name alone; only dimension commands are covered,
    /// everything else yields null and leaves the result without drawOps.
    /// </summary>
    private static object[]? BuildDrawOpsFromResult(string name, JsonElement p, object result)
    {
        if (name.Contains("DIMENSION", StringComparison.Ordinal) || name.Contains("_DIM", StringComparison.Ordinal))
        {
            // With no parameters this draws the label "K0+000" at chainage 0 on the dimension
            // layer, the same defaults BuildDimensionResult uses.
            var ch = GetDouble(p, "chainage", 0);
            var label = GetString(p, "label", "K0+000");
            return DrawOpsBuilder.DimensionLabel(ch, label, "HDG-标注");
        }

        return null;
    }

    /// <summary>
    /// Only RealCad commands with an entity type get the CAD metadata; any other result, including
    /// a null-free anonymous object, is returned as it came.
    /// </summary>
    private static object AttachRealCadMeta(QuateNo.Core.Commands.CommandCatalog.CommandDef def, object result)
    {
        if (def.Maturity != Commands.CommandCatalog.CommandMaturity.RealCad || string.IsNullOrEmpty(def.EntityType))
        {
            return result;
        }

        Dictionary<string, object?> d;
        // The result is copied into a fresh ordinal dictionary in all three cases so the four keys
        // below can be set without touching the service's own object.
        if (result is System.Collections.Generic.IDictionary<string, object?> gd)
        {
            d = new Dictionary<string, object?>(gd, StringComparer.Ordinal);
        }
        else if (result is System.Collections.IDictionary nd)
        {
            d = new Dictionary<string, object?>();
            foreach (System.Collections.DictionaryEntry kv in nd)
            {
                d[kv.Key.ToString()!] = kv.Value;
            }
        }
        else
        {
            d = new Dictionary<string, object?>();
            // Anonymous result objects land here: each public property becomes a key with its
            // current value, keeping the property names as written, such as status or reportText.
            foreach (var pr in result.GetType().GetProperties())
            {
                d[pr.Name] = pr.GetValue(result);
            }
        }

        // These four keys overwrite any same-named values from the service, so a calculation
        // result that said "ok" reports "realcad" instead. For an entity type "Road" the handle
        // becomes "CADRoad".
        d["status"] = "realcad";
        d["entityType"] = def.EntityType;
        d["entityHandle"] = "CAD" + def.EntityType;
        d["handleKind"] = "precompute";
        return d;
    }

    /// <summary>
    /// The lookup is by the exact name drawOps in all three checks; the reflection check is
    /// case-sensitive, so a property named DrawOps is not seen and would receive a second,
    /// lower-case key on merge.
    /// </summary>
    private static bool HasDrawOps(object result)
    {
        if (result is JsonElement je && je.TryGetProperty("drawOps", out _))
        {
            return true;
        }

        if (result is System.Collections.IDictionary d && d.Contains("drawOps"))
        {
            return true;
        }

        return result.GetType().GetProperty("drawOps") != null;
    }

    /// <summary>
    /// Turns any result into a Dictionary&lt;string, object?&gt; with drawOps set last, replacing
    /// an existing entry. Callers such as BuildDimensionResult and BuildGbntMonomerResult rely on
    /// getting that dictionary type back so they can add more keys.
    /// </summary>
    private static object MergeDrawOps(object result, object[] drawOps)
    {
        if (result is JsonElement je && je.ValueKind == JsonValueKind.Object)
        {
            var dict = new Dictionary<string, object?>();
            foreach (var prop in je.EnumerateObject())
            {
                // Property values stay JsonElement instances, so nested objects are passed on as
                // JSON rather than converted.
                dict[prop.Name] = prop.Value;
            }

            dict["drawOps"] = drawOps;
            return dict;
        }

        if (result is System.Collections.IDictionary d)
        {
            var dictObj = new Dictionary<string, object?>();
            foreach (System.Collections.DictionaryEntry kv in d)
            {
                dictObj[kv.Key.ToString()!] = kv.Value;
            }

            dictObj["drawOps"] = drawOps;
            return dictObj;
        }

        // Objects that are neither a JSON object nor an IDictionary are flattened through their
        // public properties, which is the path every anonymous result from this class takes.
        var dict3 = new Dictionary<string, object?>();
        foreach (var prop in result.GetType().GetProperties())
        {
            dict3[prop.Name] = prop.GetValue(result);
        }

        dict3["drawOps"] = drawOps;
        return dict3;
    }

    /// <summary>
    /// Order of checks matters: exact names first, then the CADMAP prefix, the Geo-Yst catalog, any
    /// command with an entity type, then substring tests, and the switch last. A name that matches
    /// an earlier test never reaches a later one, even if it has its own case further down.
    /// Returning null means the command is not handled here.
    /// </summary>
    public static object? TryDispatch(Commands.CommandCatalog.CommandDef def, JsonElement? paramsEl)
    {
        var name = def.Name;
        var p = paramsEl ?? EmptyParams;

        if (name == "LS_HELLO")
        {
            return new
            {
                message = "Hello quateno",
                status = "ok"
            };
        }

        if (name == "LS_CANAL_ALIGN")
        {
            return BuildCanalAlign(p);
        }

        if (name == "LS_GBNT_CENTERLINE")
        {
            return BuildGbntCenterline(p);
        }

        if (name == "LS_GBNT_HEIGHT_SET" || name == "LS_GBNT_ADJUST_HEIGHT")
        {
            return BuildGbntHeight(def, p);
        }

        // All LS_CADMAP_* names go to DispatchCadMap, including unknown ones, which get an error
        // object instead of null.
        if (name.StartsWith("LS_CADMAP_", StringComparison.Ordinal))
        {
            return DispatchCadMap(name, p);
        }

        // Geo-Yst 计算
        if (CalcCatalog.IsGeoYstCommand(name))
        {
            // Geo-Yst results get the RealCad metadata merged in when the catalog entry qualifies;
            // other entity commands below build their own status and handle.
            return AttachRealCadMeta(def, CalcCatalog.Dispatch(name, p));
        }

        // 实体图元命令 → 返回业务结果（截取坐标/业务属性/模拟图元句柄）
        if (def.EntityType != null)
        {
            return BuildEntityResult(def, p);
        }

        // 导入 / 纵断 / 工程量计算
        if (name.Contains("IMPORT", StringComparison.Ordinal) && (name != "LS_CANAL_IMPORT_PLANE_LEVEL" || HasCanalBatchHint(p)))
        {
            return BuildImportResult(name, p);
        }
        if (name.Contains("VERTICAL", StringComparison.Ordinal))
        {
            return BuildVerticalResult(p);
        }
        if (name.Contains("QUANTITY", StringComparison.Ordinal) || name.Contains("EXPORT_QTY", StringComparison.Ordinal))
        {
            return BuildQuantityResult(def.Module, p);
        }
        if (name.Contains("DIMENSION", StringComparison.Ordinal) || name.Contains("_DIM", StringComparison.Ordinal))
        {
            return BuildDimensionResult(def, p);
        }
        if (name.Contains("PLAN_FRAMING", StringComparison.Ordinal))
        {
            return BuildPlanFramingResult(def.Module, p);
        }
        if (name.Contains("CROSS_FRAMING", StringComparison.Ordinal))
        {
            return BuildCrossFramingResult(def.Module, p);
        }
        if (name.Contains("CROSS_INTERP", StringComparison.Ordinal))
        {
            // With no parameters this interpolates between chainage 0 at elevation 100 and
            // chainage 1000 at 98, at target chainage 500, midway between the two.
            return Interp.BuildInterpResult(def.Module,
                GetDouble(p, "chainageA", 0), GetDouble(p, "elevA", 100),
                GetDouble(p, "chainageB", 1000), GetDouble(p, "elevB", 98),
                GetDouble(p, "targetChainage", 500));
        }
        if (name.Contains("SECTION_QUICK", StringComparison.Ordinal))
        {
            // All three deltas default to 0, so an empty request asks for the module's section
            // with no change.
            return QuickEdit.ApplyDelta(def.Module,
                GetDouble(p, "bottomWidthDelta", 0),
                GetDouble(p, "depthDelta", 0),
                GetDouble(p, "sideSlopeDelta", 0));
        }
        if (name.Contains("ERASE", StringComparison.Ordinal))
        {
            return Erase.BuildEraseResult(def.Module, GetInt(p, "affectedCount", 1));
        }
        if (name.Contains("BASE_INFO", StringComparison.Ordinal))
        {
            // Defaults: project "default", grade 0.001, station interval 20 and no control points.
            return BaseInfo.BuildBaseInfo(def.Module, GetString(p, "projectName", "default"),
                GetDouble(p, "defaultGrade", 0.001), GetDouble(p, "stationInterval", 20),
                GetInt(p, "controlCount", 0));
        }

        // Names that survived every earlier test are matched exactly here; reaching the end of the
        // switch returns null.
        switch (name)
        {
            case "LS_LAYER_MANAGE":
                return BuildLayerManage(p);
            case "LS_LAYER_OP":
                return Layer.BuildLayerOp(
                    GetString(p, "operation", "merge"),
                    GetInt(p, "affectedCount", 1));
            case "LS_PRINTER_SET":
                // A new PdfPrintService is created on each call rather than being held in a static
                // field like the other services.
                return new QuateNo.Core.Pdf.PdfPrintService().BuildIpcParams();
            case "LS_DWG_FRAME_QUICK_EDIT":
                return Frame.BuildQuickEdit(
                    GetString(p, "frameType", "A3"),
                    GetString(p, "drawingName", null!));
            case "LS_DWG_FRAME_SORT":
                return Frame.BuildSort(GetString(p, "frameType", "A3"));
            case "LS_DWG_BLOCK_COPY":
                return Frame.BuildBlockCopy(
                    GetString(p, "frameType", "A3"),
                    GetInt(p, "copyCount", 1));
            // GBNT 数据导出 / HDM（桩级）
            case "LS_HDM_EXPORT":
                return BuildHdmResult(p, planeMode: false);
            case "LS_HDM_EXPORT_PLANE":
                return BuildHdmResult(p, planeMode: true);

            // 地面线 / 辅助线
            case "LS_GROUND_LINE_EXPORT":
                // Ground lines always start at chainage 0; the COM variant defaults to 20 points
                // while the module variants below default to 15.
                return Ground.BuildGroundSurface("COM", 0, GetDouble(p, "length", 1000),
                    GetInt(p, "pointCount", 20));
            case "LS_CROSS_ASSIST_LINE":
                // Every assist-line variant passes the same fixed 5.0 and differs only in the
                // module code.
                return Assist.BuildAssistLines("COM", GetInt(p, "lineCount", 2), 5.0);
            case "LS_CANAL_ASSIST_LINE":
                return Assist.BuildAssistLines("GQ", GetInt(p, "lineCount", 2), 5.0);
            case "LS_CANAL_ASSIST_GPQ":
                return Assist.BuildAssistLines("GPQ", GetInt(p, "lineCount", 2), 5.0);
            case "LS_RIVER_ASSIST_LINE":
                return Assist.BuildAssistLines("HD", GetInt(p, "lineCount", 2), 5.0);
            case "LS_PIPELINE_ASSIST_LINE":
                return Assist.BuildAssistLines("GD", GetInt(p, "lineCount", 2), 5.0);
            case "LS_CANAL_GROUND_SURFACE":
                return Ground.BuildGroundSurface("GQ", 0, GetDouble(p, "length", 1000),
                    GetInt(p, "pointCount", 15));
            case "LS_CANAL_GROUND_GPQ":
                return Ground.BuildGroundSurface("GPQ", 0, GetDouble(p, "length", 1000),
                    GetInt(p, "pointCount", 15));
            case "LS_RIVER_GROUND_SURFACE":
                return Ground.BuildGroundSurface("HD", 0, GetDouble(p, "length", 1000),
                    GetInt(p, "pointCount", 15));
            case "LS_CANAL_CULVERT_STAT":
                return BuildCulvertStat(p);
            case "LS_CANAL_IMPORT_PLANE_LEVEL":
            case "LS_CANAL_PLANE_LEVEL_GPQ":
                // These shortcut cases do no calculation: they echo the request count, or a fixed
                // default such as 5 levels, 1200 length, 4 adjusted or 2 updated, inside an ok
                // status.
                return new { status = "ok", importedLevels = GetInt(p, "importedLevels", 5) };
            case "LS_CANAL_BOUNDARY_GPQ":
            case "LS_CANAL_ORIG_BOUNDARY":
                return new { status = "ok", boundaryLength = GetDouble(p, "boundaryLength", 1200) };
            case "LS_CANAL_AUTO_ADJUST_SPN_GQ":
            case "LS_DRAIN_AUTO_ADJUST_SPN":
                return new { status = "ok", adjustedCount = GetInt(p, "adjustedCount", 4) };
            case "LS_RIVER_UPDATE_RL_RE":
            case "LS_POND_UPDATE_RL_RE":
            case "LS_CANAL_UPDATE_RL_RE_GPQ":
                return new { status = "ok", updatedCount = GetInt(p, "updatedCount", 2) };
            case "LS_CANAL_PARAM_QUICK_EDIT":
                return QuickEdit.ApplyDelta("GQ",
                    GetDouble(p, "bottomWidthDelta", 0),
                    GetDouble(p, "depthDelta", 0),
                    GetDouble(p, "sideSlopeDelta", 0));
            case "LS_CANAL_PLANE_DETAIL_GPQ":
                return GbntPlane.PlaneDetail(GetInt(p, "detailCount", 4));
            case "LS_GBNT_BOUNDARY_ADJUST":
                return GbntPlane.AdjustBoundary(GetDouble(p, "areaDelta", 100));
            case "LS_GBNT_EARTHWORK_CALC":
                return BuildGbntEarthworkCalc(p);
            case "LS_GBNT_EARTHWORK_BALANCE":
                // Balance, export, recalculation and result all go through ResolveEarthwork, so
                // each accepts either a cells grid or the area-and-depth shorthand.
                return GbntEarth.BuildBalanceParams(ResolveEarthwork(p));
            case "LS_GBNT_EARTHWORK_COST":
                // This case calls Compute directly rather than ResolveEarthwork, so a cells array
                // is ignored and only the area form is costed; only the Cost figure is returned.
                return new
                {
                    status = "ok",
                    cost = GbntEarth.Compute(
                        GetDouble(p, "area", 10000), GetDouble(p, "cutDepth", 0.3),
                        GetDouble(p, "fillDepth", 0.2), GetDouble(p, "unitCost", 15)).Cost
                };
            case "LS_GBNT_EXPORT_QTY":
                return GbntEarth.BuildExportParams(ResolveEarthwork(p));
            case "LS_GBNT_DESIGN_CHANNEL_PLOT":
                return GbntPlane.LinkChannelPlot(
                    GetInt(p, "linkedCount", 5), ReadChannelPlotLinks(p));
            case "LS_GBNT_PLOT_SORT":
                return GbntPlane.SortPlots(GetInt(p, "sortedCount", 10));
            case "LS_GBNT_CHANNEL_SORT":
                return GbntPlane.SortChannels(GetInt(p, "sortedCount", 10));
            case "LS_GBNT_DATA_SORT":
                return GbntPlane.SortData(GetInt(p, "sortedCount", 10));
            case "LS_GBNT_CHANNEL_NUMBER":
                return GbntPlane.NumberChannels(GetInt(p, "numberedCount", 6));
            case "LS_GBNT_PLANE_TS_SET":
                return GbntPlane.SetPlaneTs(GetDouble(p, "height", 102.5));
            case "LS_GBNT_RECALC_QTY":
                return GbntEarth.BuildExportParams(ResolveEarthwork(p));
            case "LS_GBNT_PLANE_ALIAS":
                return GbntPlane.SetAlias(GetInt(p, "aliasCount", 3));
            case "LS_GBNT_SHOW_TYPE":
                return GbntPlane.SetShowType(GetString(p, "showType", "plot"));
            case "LS_GBNT_EARTHWORK_RESULT":
                return GbntEarth.BuildCalcParams(ResolveEarthwork(p));
            case "LS_GBNT_SLOPE_LINE":
                return GbntPlane.CreateSlopeLine(GetInt(p, "slopeLineCount", 4));
            case "LS_AQUEDUCT_TS_SET":
                return Aqueduct.BuildTsSet(GetString(p, "frameType", "A3"));
            case "LS_AQUEDUCT_BENT_TS":
                return Aqueduct.BuildTsSet(GetString(p, "frameType", "A3"));
            case "LS_AQUEDUCT_PREVIEW":
                return Aqueduct.BuildPreview(
                    GetDouble(p, "span", 20),
                    GetDouble(p, "width", 3),
                    GetDouble(p, "height", 2.5));
            case "LS_GATE_CHAMBER_DIM":
                return Gate.BuildDimensionParams("chamber",
                    GetDouble(p, "width", 4), GetDouble(p, "height", 3));
            case "LS_GATE_INLET_DIM":
                return Gate.BuildDimensionParams("inlet",
                    GetDouble(p, "width", 3), GetDouble(p, "height", 2.5));
            case "LS_GATE_OUTLET_DIM":
                return Gate.BuildDimensionParams("outlet",
                    GetDouble(p, "width", 3), GetDouble(p, "height", 2.5));
            case "LS_POND_IMPORT":
                return BuildImportResult(name, p);
            case "LS_PIPELINE_BASE_INFO":
                return BaseInfo.BuildBaseInfo("GD");
            case "LS_SELECT_WALL_POS":
                return new { status = "ok", anchorX = GetDouble(p, "x", 0), anchorY = GetDouble(p, "y", 0) };
            case "LS_FIT_CONTOUR":
                return new { status = "ok", pointCount = GetInt(p, "pointCount", 3), simplified = true };
            case "LS_PLANE_BUILDING":
                return new { status = "ok", width = GetDouble(p, "width", 15), height = GetDouble(p, "height", 10) };
            case "LS_PLANE_DETAIL":
                return new { status = "ok", width = GetDouble(p, "width", 8), height = GetDouble(p, "height", 6) };
            case "LS_TOOLBOX":
                return BuildToolbox(p);
            case "LS_SAMPLE_REBAR":
                return BuildSampleRebar(p);
            case "LS_SECTION_QUICK_FZ":
                return QuickEdit.ApplyDelta("COM",
                    GetDouble(p, "bottomWidthDelta", 0),
                    GetDouble(p, "depthDelta", 0),
                    GetDouble(p, "sideSlopeDelta", 0));
            // Entity commands already returned before the switch, so these two reach
            // BuildEntityResult only when their catalog entry has no entity type; the handle is
            // then just "CAD" or "SIM" and entityType is null.
            case "LS_ROAD_CENTER":
                return BuildEntityResult(def, p);
            case "LS_ELEVATION_GRADUATION":
                return BuildEntityResult(def, p);
        }

        return null;
    }

    /// <summary>
    /// The module value is passed as the request's Action, and only string entries of layerNames
    /// are kept; a missing or non-array layerNames sends null.
    /// </summary>
    static object BuildLayerManage(JsonElement p)
    {
        var module = GetString(p, "module", "COM");
        var names = p.TryGetProperty("layerNames", out var ln) && ln.ValueKind == JsonValueKind.Array
            ? ln.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.String).Select(v => v.GetString()!).ToList()
            : null;
        // The async layer call is awaited synchronously because TryDispatch is synchronous; the
        // calling thread blocks until it completes.
        var lr = Layer.ManageLayersAsync(new LayerManageRequest { Action = module, LayerNames = names }).GetAwaiter().GetResult();
        var baseResult = new
        {
            status = lr.Status,
            layers = lr.LayerCount,
            layerNames = lr.Layers
        };
        // A null layer list from the service still produces draw ops, built from an empty array,
        // so the merge always adds drawOps.
        var layers = lr.Layers ?? Array.Empty<string>();
        return MergeDrawOps(baseResult, DrawOpsBuilder.LayerEnsure(layers));
    }

    /// <summary>
    /// The sheet width used for the count is read from the key sheetWidth, and at least one sheet
    /// is always drawn. Defaults give 2000 / 200 = 10 sheets; a total of 450 with sheet width 200
    /// gives ceil(2.25) = 3.
    /// </summary>
    static object BuildCrossFramingResult(string module, JsonElement p)
    {
        var total = GetDouble(p, "totalLength", 2000);
        var width = GetDouble(p, "sectionWidth", 200);
        var sheetLength = GetDouble(p, "sheetWidth", 200);
        var sheetCount = Math.Max(1, (int)Math.Ceiling(total / sheetLength));
        var baseResult = CrossFraming.BuildCrossFraming(module, width, total, sheetLength);
        var ops = DrawOpsBuilder.CrossFraming(sheetCount, width, "HDG-横断");
        return MergeDrawOps(baseResult, ops);
    }

    static object BuildEntityResult(Commands.CommandCatalog.CommandDef def, JsonElement p)
    {
        // Canal, river and pipeline sections need a templateId that is a number or string; its
        // value is not read, but its absence throws before anything is built.
        if ((def.EntityType == "CanalSection" || def.EntityType == "RiverSection" || def.EntityType == "PipelineSection") && !HasTemplateId(p))
        {
            throw new InvalidOperationException("templateId is required");
        }

        // GBNT 一体式 / 分体式
        if (def.Name == "LS_GBNT_CROSS_SECTION" && GetBool(p, "monomer", false))
        {
            return BuildGbntMonomerResult(def, p);
        }

        if (def.EntityType == "DrainSection")
        {
            // Drain and pond sections take their starting dimensions from the quick-edit service
            // with the requested deltas applied, and explicit absolute keys such as bottomWidth
            // then override those computed values.
            var drainD = QuickEdit.ComputeDimensions(def.Module, def.EntityType,
                GetDouble(p, "bottomWidthDelta", 0),
                GetDouble(p, "depthDelta", 0),
                GetDouble(p, "sideSlopeDelta", 0));
            return BuildTrapezoidEntity(def,
                GetDouble(p, "bottomWidth", drainD.BottomWidth),
                GetDouble(p, "depth", drainD.Depth),
                GetDouble(p, "sideSlope", drainD.SideSlope),
                GetDouble(p, "bermWidth", drainD.BermWidth));
        }

        if (def.EntityType == "MountainPondSection")
        {
            var pondD = QuickEdit.ComputeDimensions(def.Module, def.EntityType,
                GetDouble(p, "bottomWidthDelta", 0),
                GetDouble(p, "depthDelta", 0),
                GetDouble(p, "sideSlopeDelta", 0));
            var dam = GetDouble(p, "damWidth", pondD.DamWidth);
            var damH = GetDouble(p, "damHeight", pondD.DamHeight);
            var radius = GetDouble(p, "pondRadius", pondD.PondRadius);
            var depth = GetDouble(p, "pondDepth", pondD.PondDepth);
            return BuildMountainPondEntity(def, dam, damH, radius, depth);
        }

        // 模板尺寸：请求带 parameterJson（对象或 JSON 文本）时从中读取
        var tp = TemplateParams(p);
        var bottomWidth = GetDouble(tp, "bottomWidth", GetDouble(p, "bottomWidth", 2.0));
        var depth2 = GetDouble(tp, "depth", GetDouble(p, "depth", 1.5));
        var sideSlope = GetDouble(tp, "sideSlope", GetDouble(p, "sideSlope", 1.5));
        var bermWidth = GetDouble(tp, "bermWidth", GetDouble(p, "bermWidth", 0.0));
        var half = bottomWidth * 0.5;
        var halfTop = half + depth2 * sideSlope;
        var status = def.Maturity == Commands.CommandCatalog.CommandMaturity.RealCad ? "realcad" : "simulated";

        // Here the order is reversed: a top-level sectionType wins over the one inside
        // parameterJson.
        var sectionType = GetString(p, "sectionType", GetString(tp, "sectionType", "trapezoid"));
        // The profile is built before the name-specific branches even though only the canal
        // polyline and the generic fallback use its points.
        var profile = CanalSectionGeometry.BuildProfile(sectionType, bottomWidth, depth2, sideSlope, bermWidth, 0.2, 0.2, 0, 0.1, 1);
        if (def.Name is "LS_GATE_CHAMBER_DIM" or "LS_GATE_INLET_DIM" or "LS_GATE_OUTLET_DIM")
        {
            var kind = def.Name switch
            {
                "LS_GATE_INLET_DIM" => "inlet",
                "LS_GATE_OUTLET_DIM" => "outlet",
                _ => "chamber"
            };
            var gateBase = Gate.BuildDimensionParams(kind,
                GetDouble(p, "width", 4), GetDouble(p, "height", 3));
            var gateStatus = def.Maturity == Commands.CommandCatalog.CommandMaturity.RealCad ? "realcad" : "simulated";
            return WrapEntity(def, gateStatus, gateBase);
        }
        if (def.Name == "LS_GBNT_PLOT_SPLIT")
        {
            // The default savedata is a JSON text, not an object; targetCount defaults to 2 parts.
            var savedata = GetString(p, "savedata", "{\"area\":10000}");
            var target = GetInt(p, "targetCount", 2);
            var parts = GbntSplit.SplitPlot(savedata, target);
            var result2 = new
            {
                entityType = def.EntityType,
                entityHandle = (status == "realcad" ? "CAD" : "SIM") + def.EntityType,
                status,
                partCount = parts.Count,
                parts = parts.Select(x => new { x.Index, x.Area, ring = x.Ring?.Select(pt => new[] { pt.x, pt.y }) })
            };
            return result2;
        }
        if (def.Name == "LS_AQUEDUCT_DRAW")
        {
            var span = GetDouble(p, "span", 20);
            var width = GetDouble(p, "width", 3);
            var height = GetDouble(p, "height", 2.5);
            var structure = AqueductStruct.ComputeFromParams(span, width, height);
            // Siphon defaults follow the aqueduct size: with width 3 the diameter is max(0.8, 1.5)
            // = 1.5, with span 20 the length is 80, and the drop equals the height of 2.5. The
            // remaining arguments are fixed.
            var siphon = SiphonCalc.Compute(new InvertedSiphonService.Input(
                GetDouble(p, "discharge", 8),
                GetDouble(p, "diameter", Math.Max(0.8, width * 0.5)),
                GetDouble(p, "siphonLength", span * 4),
                GetDouble(p, "drop", height),
                0.014, 0.5, 1, 2, 0.3, 2, 0.18));
            return new
            {
                entityType = def.EntityType,
                entityHandle = (status == "realcad" ? "CAD" : "SIM") + def.EntityType,
                status,
                payload = Aqueduct.BuildDrawParams(span, width, height),
                structure = AqueductStruct.ToIpc(structure),
                bent = AqueductStruct.ToIpcBent(AqueductStruct.ComputeBent(span, width, height, GetDouble(p, "columnHeight", 6))),
                siphon = SiphonCalc.ToIpc(siphon),
                reportText = structure.ReportText
            };
        }
        if (def.Name == "LS_AQUEDUCT_BENT_DESIGN")
        {
            return WrapEntity(def, status, Aqueduct.BuildBentParams(
                GetDouble(p, "columnHeight", 5), GetDouble(p, "footingWidth", 2)));
        }
        // The same structure result feeds a bored-pile check and a settlement check whose loaded
        // width defaults to the chamber width; both services are created per call.
        if (def.Name is "LS_GATE_DRAW" or "LS_POND_POOL_GATE")
        {
            var cw = GetDouble(p, "chamberWidth", 4);
            var ch = GetDouble(p, "chamberHeight", 3);
            var go = GetDouble(p, "gateOpening", 2);
            var gs = GateStruct.ComputeFromParams(cw, ch, go);
            return new
            {
                entityType = def.EntityType,
                entityHandle = (status == "realcad" ? "CAD" : "SIM") + def.EntityType,
                status,
                payload = Gate.BuildDrawParams(cw, ch, go),
                structure = GateStruct.ToIpc(gs),
                boredPile = new BoredPileService().ToIpc(new BoredPileService().Compute(new BoredPileService.Input(
                    GetDouble(p, "pileDiameter", 0.8), GetDouble(p, "pileLength", 18),
                    40, 1800, 80, 8000, "slurry"))),
                foundationSettlement = new FoundationSettlementService().ToIpc(new FoundationSettlementService().Compute(
                    new FoundationSettlementService.Input(
                        GetDouble(p, "settleLoadKPa", 180), GetDouble(p, "settleWidth", cw), 16, 4, 12, 6, 18, 8, 30))),
                reportText = gs.ReportText
            };
        }
        // The top width defaults to the thickness. The bottom width comes from wallBottomWidth,
        // else from the larger of thickness and bottomWidth, and the input then uses the larger of
        // top and bottom, so the base is never narrower than the top. For thickness 0.5 and
        // bottomWidth 1.2 the base is 1.2.
        if (def.Name == "LS_RETAINING_WALL")
        {
            var wallHeight = GetDouble(p, "height", 3);
            var wt = GetDouble(p, "thickness", 0.5);
            var topW = GetDouble(p, "topWidth", wt);
            var botW = GetDouble(p, "wallBottomWidth", Math.Max(wt, GetDouble(p, "bottomWidth", wt)));
            var trafficCode = GetString(p, "loadCode", "");
            // A recognised loadCode supplies the surcharge; otherwise the plain surcharge value,
            // default 0, is used. The same figure goes to every wall variant below.
            var surcharge = TrafficLoadCatalog.ResolveSurcharge(trafficCode, GetDouble(p, "surcharge", 0));
            var loadSet = new RetainingWallCalcService.Input(wallHeight, topW, Math.Max(topW, botW),
                GetDouble(p, "wallUnitWeight", 24), GetDouble(p, "soilUnitWeight", 18),
                GetDouble(p, "frictionAngle", 30), surcharge,
                GetDouble(p, "baseFriction", 0.4), GetDouble(p, "cohesion", 0));
            var wallCalc = WallCalc.Compute(loadSet);
            // Wall results always use a "CAD" handle prefix, whatever the status says.
            return new
            {
                entityType = def.EntityType,
                entityHandle = "CAD" + def.EntityType,
                status,
                height = wallHeight,
                thickness = wt,
                topWidth = wallCalc.TopWidth,
                bottomWidth = wallCalc.BottomWidth,
                calc = WallCalc.ToIpc(wallCalc),
                counterweight = WallCalc.ToIpcExtra(WallCalc.ComputeCounterweight(loadSet,
                    GetDouble(p, "cwWidth", 1), GetDouble(p, "cwHeight", 1.5))),
                cantilever = WallCalc.ToIpcExtra(WallCalc.ComputeCantilever(wallHeight,
                    GetDouble(p, "stem", 0.3), GetDouble(p, "toe", 0.8), GetDouble(p, "heel", 1.8), GetDouble(p, "baseT", 0.4),
                    GetDouble(p, "soilUnitWeight", 18), GetDouble(p, "frictionAngle", 30),
                    GetDouble(p, "wallUnitWeight", 24), surcharge)),
                semiGravity = WallCalc.ToIpcExtra(WallCalc.ComputeSemiGravity(loadSet)),
                counterfort = WallCalc.ToIpcExtra(WallCalc.ComputeCounterfort(wallHeight,
                    GetDouble(p, "stem", 0.3), GetDouble(p, "toe", 0.6), GetDouble(p, "heel", 2.4), GetDouble(p, "baseT", 0.4),
                    GetDouble(p, "spacing", 3), GetDouble(p, "counterfortT", 0.4),
                    GetDouble(p, "soilUnitWeight", 18), GetDouble(p, "frictionAngle", 30),
                    GetDouble(p, "wallUnitWeight", 24), surcharge)),
                trafficLoad = TrafficLoadCatalog.ToIpc(TrafficLoadCatalog.Find(trafficCode)),
                reportText = wallCalc.ReportText
            };
        }
        if (def.Name == "LS_DWG_FRAME_INFO")
        {
            // The frame size comes from the frame service and is then fed into the strip-mask
            // calculation, so the mask always matches the reported frame.
            var frameInfo = Frame.GetFrameInfoAsync(new DwgFrameInfoRequest
            {
                FrameType = GetString(p, "frameType", "A3"),
                DrawingName = GetString(p, "drawingName", null!)
            }).GetAwaiter().GetResult();
            return new
            {
                entityType = def.EntityType,
                entityHandle = "CAD" + def.EntityType,
                status,
                frameWidth = frameInfo.FrameWidth,
                frameHeight = frameInfo.FrameHeight,
                frameType = frameInfo.FrameType,
                stripMask = StripMask.ToIpc(StripMask.Compute(
                    new StripMapMaskService.Input(
                        frameInfo.FrameWidth,
                        frameInfo.FrameHeight,
                        GetDouble(p, "stripWidth", 180),
                        GetDouble(p, "marginLeft", 25),
                        GetDouble(p, "marginOther", 10),
                        GetDouble(p, "alignmentLength", 2000),
                        GetDouble(p, "overlap", 40))))
            };
        }

        if (def.Name == "LS_DWG_CONTENTS")
        {
            // Sheet size 420 × 297 and the layout figures are fixed. Only the row count comes from
            // the request, taken from rowCount, then sheetCount, then 5.
            var cont = BatchPrint.Compute(new BatchPrintService.Input(
                GetString(p, "frameType", "A3"), 420, 297, 180, 25, 10, 2000, 40,
                GetInt(p, "rowCount", GetInt(p, "sheetCount", 5)),
                GetString(p, "projectName", "示例工程"),
                GetString(p, "drawingName", "平面图"),
                GetString(p, "scale", "1:1000"),
                GetString(p, "designer", "LS"),
                ""));
            return new
            {
                entityType = def.EntityType,
                entityHandle = "CAD" + def.EntityType,
                status,
                rowCount = cont.Sheets.Count,
                colCount = 4,
                projectName = cont.ProjectName,
                contents = BatchPrint.ToIpc(cont),
                drawOps = cont.ContentsDrawOps
            };
        }
        if (def.Name == "LS_PILE_NUMBER")
        {
            // The label falls back to "K0+000" when the service returns no labels, while the
            // labels field itself may be null.
            var pn = Pile.ComputePileNumbersAsync(new PileNumberRequest
            {
                StartChainage = GetDouble(p, "chainage", 0),
                Interval = GetDouble(p, "interval", 20),
                Prefix = GetString(p, "prefix", "K")
            }).GetAwaiter().GetResult();
            return new
            {
                entityType = def.EntityType,
                entityHandle = "CAD" + def.EntityType,
                status,
                chainage = GetDouble(p, "chainage", 0),
                label = pn.Labels?.FirstOrDefault() ?? "K0+000",
                labels = pn.Labels
            };
        }
        // River and pipeline sections reshape the trapezoid before the polyline is built. A river
        // widens the top by 20%: 1 + 1.5 × 1.5 × 1.2 = 3.7. A pipeline becomes a rectangle one
        // diameter wide and deep, the diameter defaulting to the bottom width.
        if (def.EntityType == "RiverSection")
        {
            halfTop = half + depth2 * sideSlope * 1.2;
        }
        else if (def.EntityType == "PipelineSection")
        {
            half = GetDouble(p, "diameter", bottomWidth) * 0.5;
            halfTop = half;
            depth2 = GetDouble(p, "diameter", bottomWidth);
        }

        // Canal sections use the generated profile; all other types get a closed five-point
        // outline whose first point is repeated, with the berm width added on both sides of bottom
        // and top.
        var polyline = new
        {
            points = def.EntityType == "CanalSection"
                ? profile.Select(pt => new double[] { pt.X, pt.Y, 0 }).ToArray()
                : new[]
                {
                    new double[] { -half - bermWidth, 0, 0 },
                    new[] { half + bermWidth, 0, 0 },
                    new[] { halfTop + bermWidth, depth2, 0 },
                    new[] { -halfTop - bermWidth, depth2, 0 },
                    new double[] { -half - bermWidth, 0, 0 }
                }
        };

        if (def.EntityType == "CanalSection")
        {
            // designDischarge is passed only when it is a positive number; missing, zero or
            // negative values become null for the service.
            var hydro = CanalHydro.Compute(new CanalHydraulicsService.Input(
                bottomWidth, sideSlope, depth2,
                GetDouble(p, "manningN", 0.025),
                GetDouble(p, "bedSlope", 0.001),
                GetOptionalPositive(p, "designDischarge"),
                bermWidth,
                GetDouble(p, "bermHeight", 0),
                GetDouble(p, "floodSideSlope", 0)));
            // Velocity is floored at 0.5 for the dissipation check. The steep-slope default is the
            // bed slope when Froude is positive, else 0.05, and at least 0.01; with bed slope
            // 0.001 that gives 0.01.
            var dissipation = Dissipation.Compute(
                hydro.Depth,
                Math.Max(hydro.Velocity, 0.5),
                GetDouble(p, "dropHeight", 4),
                GetDouble(p, "skiAngle", 30),
                GetDouble(p, "steepSlope", Math.Max(hydro.Froude > 0 ? GetDouble(p, "bedSlope", 0.001) : 0.05, 0.01)));
            return new
            {
                entityType = def.EntityType,
                entityHandle = (status == "realcad" ? "CAD" : "SIM") + def.EntityType,
                status,
                bottomWidth,
                depth = depth2,
                sideSlope,
                polyline,
                hydraulics = CanalHydro.ToIpc(hydro),
                dissipation = Dissipation.ToIpc(dissipation),
                weir = Weir.ToIpc(Weir.Compute(new WeirFlowService.Input(
                    GetDouble(p, "weirBreadth", Math.Max(bottomWidth, 4)),
                    GetDouble(p, "weirHead", Math.Max(depth2 * 0.5, 0.6)),
                    GetDouble(p, "weirCoeff", 0.42),
                    GetDouble(p, "gateOpening", Math.Max(depth2 * 0.4, 0.5)),
                    GetDouble(p, "orificeHead", Math.Max(depth2, 1.2)),
                    0.6))),
                reportText = hydro.ReportText
            };
        }

        if (def.EntityType == "RiverSection")
        {
            // Three water-surface profiles share the discharge, manningN, bedSlope and
            // controlDepth keys, but each has its own defaults, so an empty request gives three
            // differently loaded runs.
            var surface = WaterSurf.Compute(
                new WaterSurfaceProfileService.Input(
                    GetDouble(p, "discharge", 20),
                    bottomWidth,
                    sideSlope,
                    GetDouble(p, "manningN", 0.025),
                    GetDouble(p, "bedSlope", 0.0005),
                    GetDouble(p, "controlDepth", depth2),
                    GetDouble(p, "length", 200),
                    5));
            return new
            {
                entityType = def.EntityType,
                entityHandle = (status == "realcad" ? "CAD" : "SIM") + def.EntityType,
                status,
                bottomWidth,
                depth = depth2,
                sideSlope,
                polyline,
                waterSurface = WaterSurf.ToIpc(surface, "gvf-standard-step"),
                irregularWaterSurface = WaterSurf.ToIpc(WaterSurf.ComputeIrregular(
                    GetDouble(p, "discharge", 20),
                    GetDouble(p, "manningN", 0.03),
                    GetDouble(p, "bedSlope", 0.0004),
                    GetDouble(p, "controlDepth", depth2),
                    6), "gvf-irregular-step"),
                naturalWaterSurface = WaterSurf.ToIpc(WaterSurf.ComputeNatural(
                    GetDouble(p, "discharge", 30),
                    GetDouble(p, "bedSlope", 0.0003),
                    GetDouble(p, "controlDepth", Math.Max(depth2, 2.2)),
                    8), "gvf-natural-horton")
            };
        }

        // The pipe diameter falls back to bottomWidth and then 0.8, and the cover to depth and
        // then 1.5. The same input is built twice, once for each method.
        if (def.EntityType == "CablePipe")
        {
            var municipal = MuniPipe.Compute(new MunicipalPipeService.Input(
                GetDouble(p, "diameter", GetDouble(p, "bottomWidth", 0.8)),
                GetDouble(p, "cover", GetDouble(p, "depth", 1.5)),
                GetDouble(p, "unitWeight", 18),
                GetDouble(p, "sideClearance", 0.3),
                "ditch",
                0));
            var iowa = MuniPipe.ComputeIowa(new MunicipalPipeService.Input(
                GetDouble(p, "diameter", GetDouble(p, "bottomWidth", 0.8)),
                GetDouble(p, "cover", GetDouble(p, "depth", 1.5)),
                GetDouble(p, "unitWeight", 18),
                GetDouble(p, "sideClearance", 0.3),
                "ditch",
                0), 0.02, 800000, 5000, 0.083);
            return new
            {
                entityType = def.EntityType,
                entityHandle = (status == "realcad" ? "CAD" : "SIM") + def.EntityType,
                status,
                polyline,
                municipal = MuniPipe.ToIpc(municipal),
                iowa = MuniPipe.ToIpcIowa(iowa)
            };
        }

        if (def.Name == "LS_GBNT_SLOPE_LINE")
        {
            var slope = GbntPlane.CreateSlopeLine(GetInt(p, "slopeLineCount", 4));
            return new
            {
                entityType = def.EntityType,
                entityHandle = (status == "realcad" ? "CAD" : "SIM") + def.EntityType,
                status,
                polyline,
                slopeLineCount = GetInt(p, "slopeLineCount", 4),
                slope
            };
        }

        // Generic result for the remaining entity types; the pipeline block is filled only for
        // PipelineSection, using the diameter or, failing that, the bottom width.
        return new
        {
            entityType = def.EntityType,
            entityHandle = (status == "realcad" ? "CAD" : "SIM") + def.EntityType,
            status,
            sectionType,
            profileCount = profile.Count,
            polyline,
            // PQ/HD/GD 仪表器只读
            river = def.EntityType == "RiverSection" ? River.BuildSectionParams(bottomWidth, depth2, sideSlope) : null,
            pipeline = def.EntityType == "PipelineSection" ? Pipeline.BuildSectionParams(GetDouble(p, "diameter", bottomWidth), depth2) : null
        };
    }

    /// <summary>
    /// Same closed trapezoid as the generic entity path, but built from already-resolved dimensions
    /// and with no profile or calculation attached.
    /// </summary>
    static object BuildTrapezoidEntity(Commands.CommandCatalog.CommandDef def, double bottomWidth, double depth, double sideSlope, double bermWidth)
    {
        var half = bottomWidth * 0.5;
        var halfTop = half + depth * sideSlope;
        var status = def.Maturity == Commands.CommandCatalog.CommandMaturity.RealCad ? "realcad" : "simulated";
        return new
        {
            entityType = def.EntityType,
            entityHandle = (status == "realcad" ? "CAD" : "SIM") + def.EntityType,
            status,
            bottomWidth,
            depth,
            sideSlope,
            polyline = new
            {
                points = new[]
                {
                    new double[] { -half - bermWidth, 0, 0 },
                    new[] { half + bermWidth, 0, 0 },
                    new[] { halfTop + bermWidth, depth, 0 },
                    new[] { -halfTop - bermWidth, depth, 0 },
                    new double[] { -half - bermWidth, 0, 0 }
                }
            }
        };
    }

    /// <summary>
    /// Outline of a dam rectangle followed by a half ellipse for the pond. The loop makes 9 points
    /// from angle 0 to π around centerX = damWidth + pondRadius at height pondDepth, with the
    /// vertical half-axis halved. Dam 4 and radius 3 give points from (10, depth) through (7, depth
    /// + 1.5) to (4, depth).
    /// </summary>
    static object BuildMountainPondEntity(Commands.CommandCatalog.CommandDef def, double damWidth, double damHeight, double pondRadius, double pondDepth)
    {
        var status = def.Maturity == Commands.CommandCatalog.CommandMaturity.RealCad ? "realcad" : "simulated";
        var profile = new System.Collections.Generic.List<double[]>
        {
            new double[] { 0, 0, 0 },
            new[] { damWidth, 0, 0 },
            new[] { damWidth, damHeight, 0 },
            new[] { 0, damHeight, 0 },
            new double[] { 0, 0, 0 }
        };
        var centerX = damWidth + pondRadius;
        var baseY = pondDepth;
        for (var i = 0; i <= 8; i++)
        {
            var angle = Math.PI * i / 8.0;
            profile.Add(new[]
            {
                centerX + pondRadius * Math.Cos(angle),
                baseY + pondRadius * Math.Sin(angle) * 0.5,
                0
            });
        }

        // The closing point returns to the dam's foot so the ellipse joins the rectangle.
        profile.Add(new[] { damWidth, 0, 0 });
        // Reservoir and flood figures are the services' typical cases and do not depend on the
        // request; only the pond parameters use the plan area π r².
        var reservoir = Reservoir.ComputeTypical();
        var floodR = Flood.ComputeTypical();
        return new
        {
            entityType = def.EntityType,
            entityHandle = (status == "realcad" ? "CAD" : "SIM") + def.EntityType,
            status,
            damWidth,
            damHeight,
            pondRadius,
            pondDepth,
            polyline = new { points = profile },
            reservoir = Reservoir.ToIpc(reservoir),
            floodRouting = Flood.ToIpc(floodR),
            pond = Pond.BuildPondParams(Math.PI * pondRadius * pondRadius, pondDepth)
        };
    }

    /// <summary>
    /// Row count sources in priority order: canal batch data, a rows array, tab-delimited content,
    /// a file path, then importedRows or rowCount. A missing file falls back to the counts, default
    /// 3.
    /// </summary>
    static object BuildImportResult(string commandName, JsonElement p)
    {
        if (commandName.Contains("CANAL", StringComparison.Ordinal) && HasCanalBatchHint(p))
        {
            return BuildCanalBatchImport(p);
        }

        int rows;
        if (p.TryGetProperty("rows", out var rowsEl) && rowsEl.ValueKind == JsonValueKind.Array)
        {
            rows = rowsEl.GetArrayLength();
        }
        else if (p.TryGetProperty("content", out var contentEl) && contentEl.ValueKind == JsonValueKind.String)
        {
            var projectId = GetInt(p, "projectId", 1);
            rows = ExcelImport.ParseTabDelimited(contentEl.GetString() ?? "", projectId).Count;
        }
        else if (p.TryGetProperty("filePath", out var filePathEl) && filePathEl.ValueKind == JsonValueKind.String)
        {
            var path = filePathEl.GetString();
            if (File.Exists(path))
            {
                var projectId = GetInt(p, "projectId", 1);
                rows = ExcelImport.ImportFileAsync(path!, projectId).GetAwaiter().GetResult().Count;
            }
            else
            {
                rows = GetInt(p, "importedRows", GetInt(p, "rowCount", 3));
            }
        }
        else
        {
            rows = GetInt(p, "importedRows", 0);
            // An importedRows of zero or below counts as not given and switches to rowCount.
            if (rows <= 0)
            {
                rows = GetInt(p, "rowCount", 3);
            }
        }

        var importResult = new
        {
            status = "ok",
            importedRows = rows,
            rows
        };

        // Only canal imports with at least one row get a follow-up command and a drawn profile;
        // content that parses to zero rows returns the plain count.
        if (!commandName.Contains("CANAL", StringComparison.Ordinal) || rows <= 0)
        {
            return importResult;
        }

        var spacing = 100.0;
        // At most 20 points are drawn, 100 apart, with the invert falling 0.1 and the ground 0.05
        // per point. A single row would make one point, so a second is added at (100, 99.9,
        // 101.9), the same values index 1 would give.
        var pts = Enumerable.Range(0, Math.Min(rows, 20))
            .Select(i => (x: i * spacing, invert: 100.0 - i * 0.1, ground: 102.0 - i * 0.05))
            .ToList();
        if (pts.Count < 2)
        {
            pts.Add((spacing, 99.9, 101.9));
        }
        var ops = DrawOpsBuilder.VerticalSection(pts, "HDG-纵断");
        return new { status = "ok", importedRows = rows, rows, followUpCommands = new[] { "LS_CANAL_SECTION" }, drawOps = ops };
    }

    static object BuildVerticalResult(JsonElement p)
    {
        // Explicit chainagePoints win; otherwise a straight two-point line from chainage 0 to
        // length is computed, with 100/102 at the start and 99/101 at the end by default.
        IReadOnlyList<CanalVerticalSectionService.VerticalPoint> pts;
        if (p.TryGetProperty("chainagePoints", out var chainageEl)
            && chainageEl.ValueKind == JsonValueKind.Array
            && chainageEl.GetArrayLength() > 0)
        {
            var points = new List<(double Chainage, double Invert, double Ground)>();
            foreach (var point in chainageEl.EnumerateArray())
            {
                // Each point accepts either name for each value. A point with no chainage or x
                // takes its list position × 100, so unnamed points sit at 0, 100, 200 and so on.
                points.Add((
                    GetDouble(point, "chainage", GetDouble(point, "x", points.Count * 100)),
                    GetDouble(point, "invert", GetDouble(point, "invertElev", 100)),
                    GetDouble(point, "ground", GetDouble(point, "groundElev", 102))));
            }

            pts = Vertical.Compute(points);
        }
        else
        {
            pts = Vertical.Compute(new[]
            {
                (Chainage: 0.0, Invert: GetDouble(p, "startInvert", 100), Ground: GetDouble(p, "startGround", 102)),
                (Chainage: GetDouble(p, "length", 200), Invert: GetDouble(p, "endInvert", 99), Ground: GetDouble(p, "endGround", 101))
            });
        }

        var baseResult = Vertical.BuildIpcParams(GetInt(p, "projectId", 1), pts);
        var tuples = pts.Select(pt => (pt.Chainage, pt.InvertElev, pt.GroundElev)).ToList();

        if (GetString(p, "action", "") == "export")
        {
            // Chainage is passed twice and the flag and text arguments are fixed, so every
            // exported node carries the same values in those slots.
            var nodes = pts.Select(pt => new CanalVerticalSlopeService.SlopeNode(
                    pt.Chainage,
                    pt.Chainage,
                    pt.GroundElev,
                    pt.InvertElev,
                    false,
                    ""))
                .ToList();
            var csv = VerticalSlope.ExportToCsv(nodes);
            var path = GetString(p, "outputPath", null);
            if (string.IsNullOrWhiteSpace(path))
            {
                // Without an outputPath the CSV goes to a uniquely named file in the temp folder,
                // and the path is returned so the caller can find it; an existing file at a given
                // path is overwritten.
                path = Path.Combine(Path.GetTempPath(), $"quateno-slope-{Guid.NewGuid():N}.csv");
            }

            File.WriteAllText(path, csv);
            return MergeDrawOps(new
            {
                status = "ok",
                exported = true,
                filePath = path,
                pointCount = pts.Count
            }, DrawOpsBuilder.VerticalSection(tuples, "HDG-纵断"));
        }

        return MergeDrawOps(baseResult, DrawOpsBuilder.VerticalSection(tuples, "HDG-纵断"));
    }

    static object BuildQuantityResult(string module, JsonElement p)
    {
        // GBNT quantities are earthwork volumes over a plot rather than channel volumes, so they
        // skip the length-based calculation.
        if (module == "GBNT")
        {
            return GbntEarth.BuildExportParams(
                ResolveEarthwork(p),
                GetDouble(p, "area", 10000));
        }

        var length = GetDouble(p, "length", 1000);
        var qty = Quantity.Compute(
            length,
            GetDouble(p, "bottomWidth", 2),
            GetDouble(p, "depth", 1.5),
            GetDouble(p, "sideSlope", 1.5));

        // Each end area defaults to the average volume per metre, with length floored at 1 to
        // avoid dividing by zero and the area floored at 0.1. A length of 1000 with 3000 of cut
        // gives 3. prismLength defaults to min(length, 50).
        var prism = Prismoid.Compute(new PrismoidalVolumeService.Input(
            GetDouble(p, "area1", Math.Max(0.1, qty.CutVolume / Math.Max(length, 1))),
            GetDouble(p, "area2", Math.Max(0.1, qty.FillVolume / Math.Max(length, 1))),
            GetDouble(p, "prismLength", Math.Min(length, 50))));

        // GD modules report the pipe network in place of the prismoid and solid-excavation
        // figures.
        if (module == "GD")
        {
            var pipe = PipeNet.ComputeTypical(GetDouble(p, "inflow", 0.04));
            return new
            {
                status = "ok",
                totalVolume = qty.CutVolume + qty.FillVolume,
                cutVolume = qty.CutVolume,
                fillVolume = qty.FillVolume,
                liningArea = qty.LiningArea,
                network = PipeNet.ToIpc(pipe),
                reportText = pipe.ReportText
            };
        }

        return new
        {
            status = "ok",
            totalVolume = qty.CutVolume + qty.FillVolume,
            cutVolume = qty.CutVolume,
            fillVolume = qty.FillVolume,
            liningArea = qty.LiningArea,
            prismoid = Prismoid.ToIpc(prism),
            solidExcavation = SolidEx.ToIpc(SolidEx.Compute(
                new SolidExcavationService.Input(
                    GetInt(p, "nx", 8), GetInt(p, "ny", 4),
                    GetDouble(p, "dx", 5), GetDouble(p, "dy", 4),
                    GetDouble(p, "groundZ", 102), GetDouble(p, "designZ", 100),
                    0.002, 0, 0, 0))),
        };
    }

    /// <summary>
    /// The bar grade is fixed text and not passed to the schedule; the hydraulic RC pack is
    /// computed from the same request as the toolbox command.
    /// </summary>
    static object BuildSampleRebar(JsonElement p)
    {
        var barCount = GetInt(p, "barCount", 2);
        var sched = RebarSched.FromSample(barCount,
            GetDouble(p, "barLength", 6), GetInt(p, "diaMm", 16));
        var hydRc = ResolveHydraulicRc(p);
        return new
        {
            status = "ok",
            barCount,
            grade = "HRB400",
            schedule = RebarSched.ToIpc(sched),
            hydraulicRc = HydRc.ToIpc(hydRc),
            reportText = sched.ReportText
        };
    }

    static object BuildToolbox(JsonElement p)
    {
        // The span key is shared: moment distribution defaults it to 8 and the frame analysis to
        // 10, so one request value drives both.
        var steel = SteelCat.Lookup(GetString(p, "sectionName", "I20a"));
        var mom = MomentDist.Compute(new MomentDistributionService.Input(
            GetDouble(p, "span", 8), GetDouble(p, "udl", 20)));
        var fem = FrameFem.Compute(
            GetDouble(p, "span", 10),
            GetDouble(p, "height", 5),
            GetDouble(p, "udl", 20),
            3e7, 0.3, 0.5);
        var truss = TrussFem.Compute(
            GetDouble(p, "trussSpan", 24),
            GetDouble(p, "trussHeight", 3),
            GetDouble(p, "panelLoad", 40),
            2.06e8, 0.004);
        var hydRc = ResolveHydraulicRc(p);
        return new
        {
            status = "ok",
            tools = new[] { "Layer", "Frame", "Pile", "Export", "Steel", "Moment", "Fem", "HydraulicRc" },
            steelCatalog = SteelCat.ToIpc(steel),
            momentDistribution = MomentDist.ToIpc(mom),
            frameFem = FrameFem.ToIpc(fem),
            trussFem = TrussFem.ToIpc(truss),
            hydraulicRc = HydRc.ToIpc(hydRc)
        };
    }

    /// <summary>
    /// Bundles nine member checks into one pack. The beam and BST inputs share beamWidth, beamDepth
    /// and beamSpan, so changing one key changes both checks.
    /// </summary>
    static HydraulicRcService.PackResult ResolveHydraulicRc(JsonElement p)
    {
        return HydRc.ComputePack(
            new HydraulicRcService.TankInput(
                GetDouble(p, "tankHeight", 4),
                GetDouble(p, "tankThickness", 0.3),
                GetDouble(p, "tankLength", 10)),
            new HydraulicRcService.BeamInput(
                GetDouble(p, "beamSpan", 6),
                GetDouble(p, "beamUdl", 25),
                GetDouble(p, "beamWidth", 0.3),
                GetDouble(p, "beamDepth", 0.6)),
            new HydraulicRcService.ArchInput(
                GetDouble(p, "archSpan", 20),
                GetDouble(p, "archRise", 4),
                GetDouble(p, "archUdl", 30),
                GetDouble(p, "archWidth", 0.4),
                GetDouble(p, "archDepth", 0.8)),
            new HydraulicRcService.SlabInput(
                GetDouble(p, "slabLx", 4),
                GetDouble(p, "slabLy", 5),
                GetDouble(p, "slabLoad", 8),
                GetDouble(p, "slabThickness", 0.12)),
            new HydraulicRcService.FootingInput(
                GetDouble(p, "footingAxial", 800),
                GetDouble(p, "footingBearing", 200),
                GetDouble(p, "columnWidth", 0.5),
                GetDouble(p, "footingThickness", 0.5)),
            new HydraulicRcService.ThrustInput(
                GetDouble(p, "pipeDiameter", 1.2),
                GetDouble(p, "pipePressure", 400),
                GetDouble(p, "allowBearing", 150),
                GetDouble(p, "friction", 0.4)),
            new HydraulicRcService.BstInput(
                GetDouble(p, "bstMoment", 180),
                GetDouble(p, "bstShear", 120),
                GetDouble(p, "bstTorsion", 25),
                GetDouble(p, "beamWidth", 0.3),
                GetDouble(p, "beamDepth", 0.6),
                GetDouble(p, "beamSpan", 6)),
            new HydraulicRcService.ChuteInput(
                GetDouble(p, "chuteSpan", 4),
                GetDouble(p, "chuteDepth", 1.2),
                GetDouble(p, "chuteThickness", 0.35),
                GetDouble(p, "chuteWidth", 6)),
            new HydraulicRcService.SpillwayInput(
                GetDouble(p, "spillwaySpan", 5),
                GetDouble(p, "spillwayHead", 3),
                GetDouble(p, "spillwayThickness", 0.5),
                GetDouble(p, "spillwayWidth", 8)));
    }

    /// <summary>
    /// A non-empty cells array switches to the grid method, where each cell defaults to design
    /// 100.3 over ground 100.0, a 0.3 cut, with 25 per cell. Otherwise the area form uses 10000
    /// area, 0.3 cut, 0.2 fill and a unit cost of 15.
    /// </summary>
    static GbntEarthworkService.EarthworkResult ResolveEarthwork(JsonElement p)
    {
        if (p.TryGetProperty("cells", out var cellsEl) && cellsEl.ValueKind == JsonValueKind.Array && cellsEl.GetArrayLength() > 0)
        {
            var cells = new List<(double Design, double Existing)>();
            foreach (var cell in cellsEl.EnumerateArray())
            {
                cells.Add((GetDouble(cell, "design", 100.3), GetDouble(cell, "ground", 100.0)));
            }

            return GbntEarth.ComputeGrid(
                cells,
                GetDouble(p, "cellArea", 25.0),
                GetDouble(p, "unitCost", 15.0));
        }

        return GbntEarth.Compute(
            GetDouble(p, "area", 10000),
            GetDouble(p, "cutDepth", 0.3),
            GetDouble(p, "fillDepth", 0.2),
            GetDouble(p, "unitCost", 15));
    }

    static object BuildDimensionResult(Commands.CommandCatalog.CommandDef def, JsonElement p)
    {
        var n = def.Name;
        // Gate dimension names return the gate parameters directly, with no label, LaTeX or draw
        // ops.
        if (n is "LS_GATE_CHAMBER_DIM" or "LS_GATE_INLET_DIM" or "LS_GATE_OUTLET_DIM")
        {
            var kind = n switch
            {
                "LS_GATE_INLET_DIM" => "inlet",
                "LS_GATE_OUTLET_DIM" => "outlet",
                _ => "chamber"
            };
            var w = GetDouble(p, "width", 4);
            var h = GetDouble(p, "height", 3);
            return Gate.BuildDimensionParams(kind, w, h);
        }
        var label = GetString(p, "label", "K0+000");
        var chainage = GetDouble(p, "chainage", 0);
        var baseResult = Dimension.BuildDimensionParams(chainage, label);
        // The LaTeX text defaults to the label. The same rendered placeholder is stored under
        // three keys so readers of any of them get a value.
        var latex = GetString(p, "latex", label);
        var rendered = Latex.RenderToPlaceholder(latex);
        // MergeDrawOps returns a dictionary, so the LaTeX keys are added to the merged result
        // alongside drawOps.
        if (MergeDrawOps(baseResult, DrawOpsBuilder.DimensionLabel(chainage, label, "HDG-标注")) is Dictionary<string, object?> ld)
        {
            ld["latexSvg"] = rendered;
            ld["latexImage"] = rendered;
            ld["imagePath"] = rendered;
            return ld;
        }

        return new Dictionary<string, object?>
        {
            ["status"] = "ok",
            ["chainage"] = chainage,
            ["label"] = label,
            ["latexSvg"] = rendered,
            ["latexImage"] = rendered,
            ["imagePath"] = rendered,
            ["drawOps"] = DrawOpsBuilder.DimensionLabel(chainage, label, "HDG-标注")
        };
    }

    /// <summary>
    /// An explicit sheetCount overrides the computed one. Otherwise it is ceil(total / sheet) with
    /// a minimum of 1: defaults give 2000 / 500 = 4.
    /// </summary>
    static object BuildPlanFramingResult(string module, JsonElement p)
    {
        var total = GetDouble(p, "totalLength", 2000);
        var sheet = GetDouble(p, "sheetLength", 500);
        var count = GetInt(p, "sheetCount", Math.Max(1, (int)Math.Ceiling(total / sheet)));
        // PQ modules are framed by the drain plan service; every other module uses the general
        // plan framing.
        var baseResult = module == "PQ"
            ? DrainPlan.BuildPlanFramingParams(count, sheet, total)
            : PlanFraming.BuildPlanFraming(module, total, sheet);
        // Draw ops start at startX, default 0, and use the same count and sheet length as the
        // framing result.
        var ops = DrawOpsBuilder.PlanFraming(count, sheet, GetDouble(p, "startX", 0), "HDG-平面");
        return MergeDrawOps(baseResult, ops);
    }

    /// <summary>CAD 当前视口：最近一次按窗口缩放（LS_CADMAP_MATCH_VIEW）的范围。</summary>
    static double[]? _cadView;

    /// <summary>
    /// Receive, basemap and DEM commands that already carry drawOps are echoed back; the view
    /// commands use _cadView; everything else goes to the bridge. Bridge exceptions become an error
    /// object, but a missing viewport throws, because that check runs before the try.
    /// </summary>
    static object DispatchCadMap(string name, JsonElement p)
    {
        // 上位下发的 drawOps（接收、底图、DEM）：CAD 落图并确认所画的操作
        if (name is "LS_CADMAP_RECEIVE" or "LS_CADMAP_LOAD_BASEMAP" or "LS_CADMAP_DOWNLOAD_DEM"
            && p.TryGetProperty("drawOps", out var given) && given.ValueKind == JsonValueKind.Array)
            return new { status = "ok", drawnCount = given.GetArrayLength(), drawOps = given.Clone() };

        // 带窗口的 MATCH_VIEW 把 CAD 缩放到该窗口；不带窗口的 SYNC_VIEWPORT 只读 CAD 当前视口，不推动地图
        var zoomTo = name == "LS_CADMAP_MATCH_VIEW" && p.TryGetProperty("minX", out _);
        // MATCH_VIEW without minX and SYNC_VIEWPORT with minX skip this block and go to the bridge
        // below.
        if (zoomTo || (name == "LS_CADMAP_SYNC_VIEWPORT" && !p.TryGetProperty("minX", out _)))
        {
            if (zoomTo)
                _cadView = [GetDouble(p, "minX", 0), GetDouble(p, "minY", 0), GetDouble(p, "maxX", 0), GetDouble(p, "maxY", 0)];
            var view = _cadView ?? throw new InvalidOperationException("CAD 尚无视口，请先匹配视图");
            return new { status = "ok", minX = view[0], minY = view[1], maxX = view[2], maxY = view[3] };
        }

        try
        {
            return name switch
            {
                "LS_CADMAP_CONNECT" => CadMap.ConnectAsync().GetAwaiter().GetResult(),
                "LS_CADMAP_SET_ASSOC" => DispatchCadMapSetAssoc(p),
                "LS_CADMAP_SEND_SELECTION" => CadMap.SendSelectionFromParamsAsync(p).GetAwaiter().GetResult(),
                "LS_CADMAP_RECEIVE" => CadMap.ReceiveFromMapAsync().GetAwaiter().GetResult(),
                "LS_CADMAP_MATCH_VIEW" => CadMap.MatchViewAsync().GetAwaiter().GetResult(),
                "LS_CADMAP_LOAD_BASEMAP" => CadMap.LoadBasemapAsync(
                    GetString(p, "mode", "online"),
                    p.TryGetProperty("zoom", out var zEl) && zEl.TryGetInt32(out var z) ? z : null).GetAwaiter().GetResult(),
                "LS_CADMAP_CLEAR_BASEMAP" => CadMap.ClearBasemapAsync().GetAwaiter().GetResult(),
                "LS_CADMAP_DOWNLOAD_DEM" => CadMap.DownloadDemAsync(p).GetAwaiter().GetResult(),
                "LS_CADMAP_SETTINGS" => CadMap.GetOrSetSettingsAsync(p).GetAwaiter().GetResult(),
                "LS_CADMAP_SYNC_VIEWPORT" => CadMap.SyncViewportFromCadAsync(
                    GetDouble(p, "minX", 0), GetDouble(p, "minY", 0),
                    GetDouble(p, "maxX", 1000), GetDouble(p, "maxY", 1000)).GetAwaiter().GetResult(),
                _ => new { status = "error", message = $"未知 CADMAP 命令: {name}", bridgeAvailable = false, code = "ERR_NOT_FOUND" }
            };
        }
        catch (Exception ex)
        {
            return new { status = "error", bridgeAvailable = false, connected = false, message = ex.Message, command = name };
        }
    }

    /// <summary>
    /// Points come from an assocPoints array or from one top-level cadX/cadY/lng/lat set. An EPSG
    /// code or two or more points calls the bridge; one point or none returns guidance without
    /// calling it.
    /// </summary>
    static object DispatchCadMapSetAssoc(JsonElement p)
    {
        // epsg counts only when it is an Int32 number; a string code is ignored.
        var epsg = p.TryGetProperty("epsg", out var e) && e.TryGetInt32(out var ei) ? ei : (int?)null;
        var points = new List<QuateNo.Core.CadMap.CadAssocPointDto>();

        if (p.TryGetProperty("assocPoints", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in arr.EnumerateArray())
            {
                points.Add(new QuateNo.Core.CadMap.CadAssocPointDto
                {
                    Id = GetString(item, "id", Guid.NewGuid().ToString("N")),
                    CadX = GetDouble(item, "cadX", 0),
                    CadY = GetDouble(item, "cadY", 0),
                    Lng = GetDouble(item, "lng", 0),
                    Lat = GetDouble(item, "lat", 0),
                    Label = GetString(item, "label", null!)
                });
            }
        }
        else if (p.TryGetProperty("cadX", out _))
        {
            points.Add(new QuateNo.Core.CadMap.CadAssocPointDto
            {
                CadX = GetDouble(p, "cadX", 0),
                CadY = GetDouble(p, "cadY", 0),
                Lng = GetDouble(p, "lng", 0),
                Lat = GetDouble(p, "lat", 0),
                Label = "P1"
            });
        }

        if (epsg.HasValue || points.Count >= 2)
        {
            try
            {
                return CadMap.SetAssocAsync(points, epsg).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // When the bridge fails and two or more points exist, they are validated locally
                // instead; an EPSG-only request has nothing to validate and returns the error.
                if (points.Count >= 2)
                {
                    return CadMap.ValidateLocal(points);
                }
                return new { status = "error", bridgeAvailable = false, message = ex.Message, validated = false };
            }
        }

        if (points.Count == 1)
        {
            return new { status = "ok", message = "已记录单点，请继续添加关联点至至少 2 个", point = points[0], validated = false };
        }

        return new { status = "ok", validated = false, message = "请提供 epsg 或至少 2 个关联点", rmseM = (double?)null, pointCount = 0 };
    }

    /// <summary>
    /// Inner dimensions fall back to width and height and then 2 × 2; the last four inputs are
    /// fixed. The culvert count only scales the multi-cell figures.
    /// </summary>
    static object BuildCulvertStat(JsonElement p)
    {
        var count = GetInt(p, "culvertCount", 3);
        var s = CulvertStruct.Compute(new CulvertStructureService.Input(
            GetDouble(p, "innerWidth", GetDouble(p, "width", 2)),
            GetDouble(p, "innerHeight", GetDouble(p, "height", 2)),
            GetDouble(p, "cover", 3),
            GetDouble(p, "thickness", 0.3),
            18, 10, 24, 30));
        return new
        {
            status = "ok",
            culvertCount = count,
            structure = CulvertStruct.ToIpc(s),
            multiCell = CulvertStruct.ToIpcMulti(s, count),
            reportText = s.ReportText
        };
    }

    /// <summary>
    /// The earthwork volumes are combined with ground-treatment and vacuum-preload checks.
    /// layerThickness defaults to 8 for the treatment and 10 for the preload when absent, but one
    /// request value drives both.
    /// </summary>
    static object BuildGbntEarthworkCalc(JsonElement p)
    {
        var earth = ResolveEarthwork(p);
        var treat = GroundTreat.Compute(new GroundTreatmentService.Input(
            GetDouble(p, "pileDiameter", 0.5),
            GetDouble(p, "spacing", 1.5),
            GetDouble(p, "pileBearing", 800),
            GetDouble(p, "soilBearing", 120),
            GetDouble(p, "pileModulus", 8000),
            GetDouble(p, "soilModulus", 8),
            GetDouble(p, "layerThickness", 8),
            GetDouble(p, "additionalStress", 120)));
        return new
        {
            status = "ok",
            cutVolume = earth.CutVolume,
            fillVolume = earth.FillVolume,
            balance = earth.Balance,
            totalVolume = earth.CutVolume + earth.FillVolume,
            groundTreatment = GroundTreat.ToIpc(treat),
            vacuumPreload = Vacuum.ToIpc(Vacuum.Compute(new VacuumPreloadService.Input(
                GetDouble(p, "layerThickness", 10),
                GetDouble(p, "vacuumKPa", 80),
                GetDouble(p, "timeDays", 90),
                GetDouble(p, "mv", 0.25),
                GetDouble(p, "ch", 0.02),
                GetDouble(p, "drainSpacing", 1.2))))
        };
    }

    /// <summary>
    /// Shared envelope for entity branches whose result is a single payload; the handle prefix
    /// follows the given status, not the catalog maturity.
    /// </summary>
    static object WrapEntity(Commands.CommandCatalog.CommandDef def, string status, object payload)
    {
        return new
        {
            entityType = def.EntityType,
            entityHandle = (status == "realcad" ? "CAD" : "SIM") + def.EntityType,
            status,
            payload
        };
    }

    static object BuildCanalAlign(JsonElement p)
    {
        var sections = new List<CanalAlignService.SectionRef>();
        // Sections without centerX are spaced 50 apart from 0 in array order; with no sections at
        // all, a single S0 at 0 with invert 100 is used.
        if (p.TryGetProperty("sections", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            var i = 0;
            foreach (var item in arr.EnumerateArray())
            {
                sections.Add(new CanalAlignService.SectionRef(
                    GetString(item, "id", $"S{i++}"),
                    GetDouble(item, "centerX", (i - 1) * 50), // i was counted up for the id, so the first section sits at 0
                    GetDouble(item, "invertY", 100)));
            }
        }

        if (sections.Count == 0)
        {
            sections.Add(new CanalAlignService.SectionRef("S0", 0, 100));
        }

        var mode = GetString(p, "mode", "batch");
        CanalAlignService.AlignResult result;
        if (mode == "sequential")
        {
            var target = GetDouble(p, "targetX", sections[0].CenterX);
            // targetXs must hold numbers only, since GetDouble throws on any other JSON kind.
            // Without the array, the single targetX, which defaults to the first section's centre,
            // is used.
            if (p.TryGetProperty("targetXs", out var txs) && txs.ValueKind == JsonValueKind.Array)
            {
                var targets = txs.EnumerateArray().Select(v => v.GetDouble()).ToList();
                result = CanalAlign.AlignSequential(sections, targets);
            }
            else
            {
                result = CanalAlign.AlignSequential(sections, new List<double> { target });
            }
        }
        else
        {
            // In batch mode targetX defaults to baseX, so without either key everything is aligned
            // to 0.
            result = CanalAlign.AlignBatch(sections,
                GetDouble(p, "baseX", 0),
                GetDouble(p, "targetX", GetDouble(p, "baseX", 0)));
        }

        return CanalAlign.ToIpc(result);
    }

    static object BuildGbntCenterline(JsonElement p)
    {
        var lines = new List<GbntCenterlineService.Centerline>();
        if (p.TryGetProperty("lines", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in arr.EnumerateArray())
            {
                var pts = new List<(double X, double Y)>();
                if (item.TryGetProperty("points", out var ptsEl) && ptsEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var pt in ptsEl.EnumerateArray())
                    {
                        // Only array entries with at least two elements count as points, and any
                        // elements after the first two are ignored.
                        if (pt.ValueKind == JsonValueKind.Array && pt.GetArrayLength() >= 2)
                        {
                            pts.Add((pt[0].GetDouble(), pt[1].GetDouble()));
                        }
                    }
                }

                // The default points are appended, not substituted: a line with one point (5, 5)
                // becomes (5, 5), (0, 0), (100, 0).
                if (pts.Count < 2)
                {
                    pts.AddRange(new[] { (0.0, 0.0), (100.0, 0.0) });
                }

                lines.Add(new GbntCenterlineService.Centerline(
                    GetString(item, "kind", "irrigation"),
                    GetString(item, "layer", "HDG_GBNT_CHANNEL"),
                    pts,
                    GetString(item, "typeName", "")));
            }
        }

        if (lines.Count == 0)
        {
            lines.Add(new GbntCenterlineService.Centerline("irrigation", "L-IRR", new[] { (0.0, 0.0), (80.0, 0.0) }, "一体式"));
        }

        var converted = GbntCenter.Convert(lines);
        // Stakes are placed only on the first line, at 0, 20 and 40 along it.
        var stakes = GbntCenter.StakeAlong(lines[0].Points, new[] { 0.0, 20.0, 40.0 });
        // Unlike the entity paths, the non-RealCad status here is "ok", while the handle still
        // takes the "SIM" prefix; the entity type defaults to "Road" when the catalog has none.
        var status = CommandCatalog.Find("LS_GBNT_CENTERLINE")?.Maturity == CommandCatalog.CommandMaturity.RealCad
            ? "realcad"
            : "ok";
        return new
        {
            status,
            entityType = CommandCatalog.Find("LS_GBNT_CENTERLINE")?.EntityType ?? "Road",
            entityHandle = (status == "realcad" ? "CAD" : "SIM") + (CommandCatalog.Find("LS_GBNT_CENTERLINE")?.EntityType ?? "Road"),
            convertedCount = converted.Count,
            stakeCount = stakes.Count,
            kind = lines[0].Kind,
            layer = lines[0].Layer,
            entities = converted.Select(e => new { e.Kind, e.Layer, e.TypeName, e.PointCount, e.Length })
        };
    }

    static object BuildGbntHeight(Commands.CommandCatalog.CommandDef def, JsonElement p)
    {
        // SET uses the height as given (default 102.5). ADJUST reports height + delta: 102.5 + 0.5
        // = 103.0 with defaults, and only the delta is passed to the plane service.
        var naturalHeight = def.Name == "LS_GBNT_HEIGHT_SET"
            ? GetDouble(p, "height", 102.5)
            : GetDouble(p, "height", 102.5) + GetDouble(p, "heightDelta", 0.5);
        var ipc = def.Name == "LS_GBNT_HEIGHT_SET"
            ? GbntPlane.SetHeight(naturalHeight)
            : GbntPlane.AdjustHeight(GetDouble(p, "heightDelta", 0.5));
        var status = def.Maturity == CommandCatalog.CommandMaturity.RealCad ? "realcad" : "ok";
        return new
        {
            status,
            entityType = def.EntityType ?? "Elevation",
            entityHandle = (status == "realcad" ? "CAD" : "SIM") + (def.EntityType ?? "Elevation"),
            height = naturalHeight,
            heightDelta = def.Name == "LS_GBNT_HEIGHT_SET" ? GetDouble(p, "heightDelta", 0) : GetDouble(p, "heightDelta", 0.5),
            x = GetDouble(p, "x", 0),
            y = GetDouble(p, "y", 0),
            payload = ipc
        };
    }

    /// <summary>
    /// Any one of these marks a canal import as a batch job; batch must be a JSON true, while the
    /// other three only need to be arrays, even empty ones.
    /// </summary>
    static bool HasCanalBatchHint(JsonElement p)
    {
        return GetBool(p, "batch", false)
               || (p.TryGetProperty("modifiedRowIndexes", out var mod) && mod.ValueKind == JsonValueKind.Array)
               || (p.TryGetProperty("canalRows", out var rows) && rows.ValueKind == JsonValueKind.Array)
               || (p.TryGetProperty("templates", out var tpl) && tpl.ValueKind == JsonValueKind.Array);
    }

    static object BuildCanalBatchImport(JsonElement p)
    {
        var canalRows = new List<CanalSectionRow>();
        // canalRows wins over content; a row without rowIndex takes its list position, so the
        // default indexes are 0, 1, 2 and so on.
        if (p.TryGetProperty("canalRows", out var rowsEl) && rowsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in rowsEl.EnumerateArray())
            {
                canalRows.Add(new CanalSectionRow
                {
                    RowIndex = GetInt(row, "rowIndex", canalRows.Count),
                    TemplateName = GetString(row, "templateName", ""),
                    DesignChainage = GetDouble(row, "designChainage", 0),
                    DesignInvert = GetDouble(row, "designInvert", 100),
                    OriginalInvert = GetDouble(row, "originalInvert", 102)
                });
            }
        }
        else if (p.TryGetProperty("content", out var contentEl) && contentEl.ValueKind == JsonValueKind.String)
        {
            canalRows.AddRange(ExcelImport.ParseContent(contentEl.GetString() ?? "", GetInt(p, "projectId", 1)));
        }

        var templates = new List<LsTemplate>();
        if (p.TryGetProperty("templates", out var tplEl) && tplEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var tpl in tplEl.EnumerateArray())
            {
                templates.Add(new LsTemplate
                {
                    TemplateName = GetString(tpl, "templateName", GetString(tpl, "name", "")),
                    ParameterType = GetString(tpl, "parameterType", "CanalTrapezoid"),
                    ParameterJson = GetString(tpl, "parameterJson", "{\"sectionType\":\"trapezoid\"}")
                });
            }
        }

        HashSet<int>? modified = null;
        if (p.TryGetProperty("modifiedRowIndexes", out var modEl) && modEl.ValueKind == JsonValueKind.Array)
        {
            // Non-integer entries become 0, so they all mark row 0 as modified; duplicates
            // collapse in the set. Without the array every row is treated by the batch service's
            // own rule, with null passed.
            modified = modEl.EnumerateArray().Select(x => x.TryGetInt32(out var i) ? i : 0).ToHashSet();
        }

        IReadOnlyList<HdmExportService.HdmStation>? stations = null;
        // Stations are read only when present as an array, so an absent key passes null rather
        // than the default station that ReadHdmStations would build.
        if (p.TryGetProperty("stations", out var stEl) && stEl.ValueKind == JsonValueKind.Array)
        {
            stations = ReadHdmStations(p);
        }

        // crossScale defaults to 100 and is read twice, once for building the jobs and once for
        // the reply.
        var jobs = CanalBatch.Build(canalRows, templates, stations, modified, GetDouble(p, "crossScale", 100.0));
        return CanalBatch.ToIpc(jobs, GetDouble(p, "crossScale", 100.0));
    }

    static object BuildGbntMonomerResult(Commands.CommandCatalog.CommandDef def, JsonElement p)
    {
        // kind "road" builds a road type with fixed wall dimensions and material; any other kind
        // builds a canal type with two fixed invert rows and fixed scale figures.
        object monomer = GetString(p, "kind", "canal") == "road"
            ? GbntMonomer.BuildRoadMonomer(new GbntTypeLibraryService.RoadType(
                GetString(p, "typeName", "道路"),
                GetDouble(p, "pavementWidth", 3000),
                GetDouble(p, "pavementSlope", 0.1),
                GetString(p, "leftWallType", "挡墙"), 250, 20, "碎石",
                GetString(p, "rightWallType", "挡墙"), 250, 20, "碎石"))
            : GbntMonomer.BuildCanalMonomer(new GbntTypeLibraryService.CanalType(
                GetString(p, "typeName", "渠"),
                GetString(p, "jointMaterial", "聚乙烯闭孔泡沫板"),
                10, 4000, "", "",
                GetString(p, "existingStyle", "土沟"),
                new[]
                {
                    new GbntTypeLibraryService.InvertRow("0", 100, "", ""),
                    new GbntTypeLibraryService.InvertRow("J", 99.5, "", "")
                }), 100, 1.2, 0.8);

        var status = def.Maturity == CommandCatalog.CommandMaturity.RealCad ? "realcad" : "simulated";
        var chained = MergeDrawOps(monomer, DrawOpsBuilder.GbntChannelLines(GetInt(p, "convertedCount", 2), "HDG-渠系"));
        // The merged result is a dictionary, so the entity fields and the monomer flag are written
        // into it after the draw ops.
        if (chained is Dictionary<string, object?> d)
        {
            d["entityType"] = def.EntityType;
            d["entityHandle"] = (status == "realcad" ? "CAD" : "SIM") + def.EntityType;
            d["status"] = status;
            d["monomer"] = true;
        }

        return chained;
    }

    /// <summary>
    /// The mode is required: plane export defaults to fromPlane, while cross export without a mode
    /// throws. fromCross needs a non-empty stations array, fromPlane needs samples, and synthetic
    /// must be asked for by name.
    /// </summary>
    static object BuildHdmResult(JsonElement p, bool planeMode)
    {
        var outputPath = GetString(p, "outputPath", null);
        var mode = GetString(p, "mode", "");
        if (string.IsNullOrEmpty(mode))
        {
            mode = planeMode ? "fromPlane" : "";
        }

        if (string.IsNullOrEmpty(mode))
        {
            throw new InvalidOperationException("mode 必填：fromCross 或 fromPlane（synthetic 仅测试显式传入）");
        }

        if (mode == "fromCross")
        {
            if (!p.TryGetProperty("stations", out var stEl) || stEl.ValueKind != JsonValueKind.Array || stEl.GetArrayLength() == 0)
            {
                throw new InvalidOperationException("fromCross 需要 stations 数组");
            }

            var stations = ReadHdmStations(p);
            return Hdm.FromCrossSections(
                stations,
                GetBool(p, "hasZeroOffset", true),
                GetString(p, "scaleText", "比例尺: 横向 1:100 纵向 1:100"),
                GetBool(p, "groundOnOwnLayer", true),
                outputPath);
        }

        if (mode == "fromPlane")
        {
            var planSamples = new List<(double Chainage, double Offset, double Elev, double Design)>();
            if (p.TryGetProperty("samples", out var sEl) && sEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var sample in sEl.EnumerateArray())
                {
                    // Elevation comes from elev, then z, then 100; design defaults to that
                    // elevation. A sample without a chainage takes its position × 20.
                    var elev = GetDouble(sample, "elev", GetDouble(sample, "z", 100));
                    planSamples.Add(new(
                        GetDouble(sample, "chainage", planSamples.Count * 20),
                        GetDouble(sample, "offset", 0),
                        elev,
                        GetDouble(sample, "design", elev)));
                }
            }

            if (planSamples.Count == 0)
            {
                throw new InvalidOperationException("fromPlane 需要 samples 数组");
            }

            return Hdm.FromPlane(planSamples, outputPath);
        }

        if (mode != "synthetic")
        {
            throw new InvalidOperationException($"未知 HDM mode: {mode}（允许 fromCross / fromPlane / synthetic）");
        }

        // synthetic 桩级保留，显式传入
        return Hdm.ExportHdm("hdm", GetInt(p, "exportedRows", 10), planeMode, outputPath);
    }

    /// <summary>
    /// Without a stations array a single default station is returned at chainage 0 with a ground
    /// profile of 102/101/102 and design 101.
    /// </summary>
    static List<HdmExportService.HdmStation> ReadHdmStations(JsonElement p)
    {
        var result = new List<HdmExportService.HdmStation>();
        if (!p.TryGetProperty("stations", out var arr) || arr.ValueKind != JsonValueKind.Array)
        {
            result.Add(new HdmExportService.HdmStation(0, new[]
            {
                new HdmExportService.HdmOffset(-5, 102),
                new HdmExportService.HdmOffset(0, 101),
                new HdmExportService.HdmOffset(5, 102)
            }, 101));
            return result;
        }

        foreach (var item in arr.EnumerateArray())
        {
            var offsets = new List<HdmExportService.HdmOffset>();
            if (item.TryGetProperty("offsets", out var offEl) && offEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var o in offEl.EnumerateArray())
                {
                    offsets.Add(new HdmExportService.HdmOffset(GetDouble(o, "offset", 0), GetDouble(o, "elev", 100)));
                }
            }

            // A station with no offsets gets one point at offset 0 and elevation 100, so the First
            // call below always has an element.
            if (offsets.Count == 0)
            {
                offsets.Add(new HdmExportService.HdmOffset(0, 100));
            }

            // The chainage defaults to the station's position × 20, so unnamed stations sit at 0,
            // 20, 40.
            var ch = GetDouble(item, "chainage", result.Count * 20);
            // The design elevation is the elevation of the offset nearest the centreline. For
            // -5/102, 0/101, 5/102 that is 101; OrderBy is stable, so on a tie such as -2/100 and
            // 2/101 the earlier one, 100, wins.
            var design = offsets.OrderBy(o => Math.Abs(o.Offset)).First().Elev;
            result.Add(new HdmExportService.HdmStation(ch, offsets, design));
        }

        return result;
    }

    /// <summary>
    /// Absent or non-array links give null, while an empty array gives an empty list, so callers
    /// can tell no links from zero links.
    /// </summary>
    static IReadOnlyList<(string ChannelId, string PlotId)>? ReadChannelPlotLinks(JsonElement p)
    {
        if (!p.TryGetProperty("links", out var links) || links.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var list = new List<(string ChannelId, string PlotId)>();
        foreach (var item in links.EnumerateArray())
        {
            list.Add((GetString(item, "channelId", ""), GetString(item, "plotId", "")));
        }

        return list;
    }

    /// <summary>
    /// Only JSON true or false is read; strings such as "true" and numbers fall back to the
    /// default.
    /// </summary>
    static bool GetBool(JsonElement p, string key, bool def)
    {
        if (!p.TryGetProperty(key, out var el))
        {
            return def;
        }

        return el.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? el.GetBoolean()
            : def;
    }

    /// <summary>
    /// parameterJson may be an object or JSON text. Text is parsed into a standalone element; text
    /// that fails to parse, or any other kind, falls back to the request itself, so lookups then
    /// read top-level keys.
    /// </summary>
    static JsonElement TemplateParams(JsonElement p)
    {
        if (!p.TryGetProperty("parameterJson", out var el)) return p;
        if (el.ValueKind == JsonValueKind.Object) return el;
        try
        {
            return el.ValueKind == JsonValueKind.String ? JsonSerializer.Deserialize<JsonElement>(el.GetString()!) : p;
        }
        catch (JsonException)
        {
            return p;
        }
    }

    /// <summary>
    /// Presence and type are all that count: 0 or an empty string still passes.
    /// </summary>
    static bool HasTemplateId(JsonElement p)
    {
        return p.TryGetProperty("templateId", out var el)
               && (el.ValueKind == JsonValueKind.Number || el.ValueKind == JsonValueKind.String);
    }

    /// <summary>
    /// Only a missing key falls back to def. A present key must hold a JSON number, since
    /// TryGetDouble throws for any other kind.
    /// </summary>
    static double GetDouble(JsonElement p, string key, double def)
    {
        if (!p.TryGetProperty(key, out var el))
        {
            return def;
        }

        return el.TryGetDouble(out var v) ? v : def;
    }

    /// <summary>
    /// Returns null for a missing key or a value of 0 or below; like GetDouble, it needs a number
    /// when the key is present.
    /// </summary>
    static double? GetOptionalPositive(JsonElement p, string key)
    {
        if (!p.TryGetProperty(key, out var el) || !el.TryGetDouble(out var v) || v <= 0)
        {
            return null;
        }

        return v;
    }

    /// <summary>
    /// Fractional or out-of-range numbers such as 2.5 or 3e10 fail TryGetInt32 and return def;
    /// non-number values throw.
    /// </summary>
    static int GetInt(JsonElement p, string key, int def)
    {
        if (!p.TryGetProperty(key, out var el))
        {
            return def;
        }

        return el.TryGetInt32(out var v) ? v : def;
    }

    /// <summary>
    /// Non-string values return def, and a null def becomes "", so callers passing null! always get
    /// a non-null string.
    /// </summary>
    static string GetString(JsonElement p, string key, string def)
    {
        if (!p.TryGetProperty(key, out var el) || el.ValueKind != JsonValueKind.String)
        {
            return def ?? "";
        }

        return el.GetString() ?? def ?? "";
    }
}
