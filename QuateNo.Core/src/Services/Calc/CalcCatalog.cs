/*
 * Maps GEO and YST command names to hydraulic and geotechnical calculations. Each entry in a fixed
 * list pairs an id, a track, a title, a command name and sample parameter JSON with a delegate.
 * The delegate reads values from a JSON object, uses built-in defaults for absent keys, runs one
 * or more shared service instances and wraps the result. Dispatch finds an entry by command name,
 * ignoring case, and calls its delegate with the given params or an empty object. Every result
 * becomes a dictionary that starts with status "ok" and holds the result object's public
 * properties. Several entries pick a calculation variant by case-insensitive substring match on a
 * "method" string, so the order of those checks decides which variant wins.
 */
using System.Text;
using QuateNo.Core.Services.Geo;
using QuateNo.Core.Services.Bridge;
using QuateNo.Core.Services.Pipeline;
using QuateNo.Core.Services.Rc;
using QuateNo.Core.Services.Struct;
using QuateNo.Core.Services.Canal;
using QuateNo.Core.Services.Common;
using QuateNo.Core.Services.Gate;
using QuateNo.Core.Services.Culvert;
using QuateNo.Core.Services.Aqueduct;

namespace QuateNo.Core.Services.Calc;

/// <summary>
/// GEO / YST 水工计算命令。
/// </summary>
public static class CalcCatalog
{
    /// <summary>
    /// Parsed once and never disposed, so the JsonElement handed out by EmptyParams stays valid for
    /// the life of the process. A JsonElement cannot be read after its owning JsonDocument is
    /// disposed.
    /// </summary>
    private static readonly System.Text.Json.JsonDocument EmptyDoc =
        System.Text.Json.JsonDocument.Parse("{}");

    /// <summary>
    /// Root of the "{}" document. Every TryGetProperty on it misses, so an entry computed with
    /// these params uses all of its own fallback values.
    /// </summary>
    private static System.Text.Json.JsonElement EmptyParams => EmptyDoc.RootElement;

    /// <summary>
    /// Track tags stored in each Entry. ForTrack compares them ignoring case, so "geo" also selects
    /// these entries.
    /// </summary>
    public const string TrackGeo = "GEO";
    public const string TrackYst = "YST";

    /// <summary>
    /// Service instances are created once when the type initializes and shared by every call of
    /// every entry that names them. For example, BoredPile serves both the boredPile entry and the
    /// gate entry, and WaterSurf serves both waterSurface and spillwayGvf.
    /// </summary>
    private static readonly SlopeStabilityService Slope = new();
    private static readonly SeepageService Seepage = new();
    private static readonly AntiSlidePileService AntiSlide = new();
    private static readonly GravityDamService GravityDam = new();
    private static readonly FoundationBeamService FoundationBeam = new();
    private static readonly TunnelLiningService TunnelLining = new();
    private static readonly SoilNailWallService SoilNail = new();
    private static readonly CaissonService Caisson = new();
    private static readonly SoftSoilConsolidationService SoftSoil = new();
    private static readonly DewateringService Dewatering = new();
    private static readonly RockSlopeService RockSlope = new();
    private static readonly PileFoundationService PileFound = new();
    private static readonly BoredPileService BoredPile = new();
    private static readonly StoneColumnService StoneCol = new();
    private static readonly SurchargePreloadService Surcharge = new();
    private static readonly DamDeepSlideService DamDeep = new();
    private static readonly CementMixingService CementMix = new();
    private static readonly ReplacementFillService ReplaceFill = new();
    private static readonly DynamicCompactionService DynCompact = new();
    private static readonly FoundationSettlementService FoundSettle = new();
    private static readonly PipeSizingService PipeSize = new();
    private static readonly BeamBridgeService BeamBridge = new();
    private static readonly LandslideService Landslide = new();
    private static readonly RetainingWallCalcService Wall = new();
    private static readonly HydraulicRcService HydRc = new();
    private static readonly InvertedSiphonService Siphon = new();
    private static readonly WeirFlowService Weir = new();
    private static readonly OgeeWeirService Ogee = new();
    private static readonly LandLevelingService LandLevel = new();
    private static readonly EnergyDissipationService Dissipation = new();
    private static readonly WaveForceService Wave = new();
    private static readonly PlaneTrussService Truss = new();
    private static readonly CanalHydraulicsService CanalHyd = new();
    private static readonly GateStructureService Gate = new();
    private static readonly CulvertStructureService Culvert = new();
    private static readonly AqueductStructureService Aqueduct = new();
    private static readonly PipeNetworkService PipeNet = new();
    private static readonly WaterSurfaceProfileService WaterSurf = new();
    private static readonly GroundTreatmentService GroundTreatCalc = new();
    private static readonly VacuumPreloadService Vacuum = new();
    private static readonly FrameFemService FrameFem = new();
    private static readonly ElasticFoundationFrameService EFrame = new();
    private static readonly TrussFemService TrussFem = new();
    private static readonly MomentDistributionService MomentDist = new();
    private static readonly SteelSectionCatalogService SteelCatalog = new();
    private static readonly PortalFrameService PortalFrame = new();
    private static readonly MunicipalPipeService Muni = new();
    private static readonly PrismoidalVolumeService Prismoid = new();
    private static readonly SolidExcavationService SolidEx = new();
    private static readonly ReservoirCapacityService Reservoir = new();
    private static readonly FloodRoutingService Flood = new();
    private static readonly BatchPrintService Batch = new();
    private static readonly SlabBridgeService SlabBridge = new();

    /// <summary>
    /// Entry order here is the order FindByCommand searches and ForTrack returns. The group
    /// comments are not binding: groundTreatment and the other ground-improvement entries below the
    /// YST comment carry TrackGeo. DefaultParams is only a sample string and is never parsed in
    /// this file. When a key is missing, the literal fallback inside each delegate applies instead.
    /// For instance, retainingWall's sample has loadCode "汽车-20级", but a missing loadCode resolves
    /// to "".
    /// </summary>
    public static IReadOnlyList<Entry> All { get; } =
    [
        // —— GEO ——
        new("slope", TrackGeo, "边坡稳定", "LS_GEO_SLOPE_STABILITY",
            "{\"method\":\"fellenius\",\"cohesion\":15,\"frictionAngle\":20,\"unitWeight\":19,\"sliceCount\":20}",
            p =>
            {
                // The ground profile is a fixed four-point polyline, so only soil strength, the
                // trial circle and the slice count come from the request. SlipPolyline is null
                // here, so the circular routines below get no explicit slip surface.
                var input = new SlopeStabilityService.Input(
                    [new(0, 8), new(8, 8), new(24, 0), new(40, 0)],
                    GetDouble(p, "cohesion", 15),
                    GetDouble(p, "frictionAngle", 20),
                    GetDouble(p, "unitWeight", 19),
                    GetDouble(p, "centerX", 16),
                    GetDouble(p, "centerY", 18),
                    GetDouble(p, "radius", 16),
                    SlipPolyline: null,
                    SliceCount: GetInt(p, "sliceCount", 20));
                // Defaults to "fellenius", which matches neither needle below and so falls through
                // to ComputeCircular.
                var method = GetString(p, "method", "fellenius");
                // Spencer is tested before Bishop, so a value holding both words, such as
                // "bishop-spencer", runs the Spencer routine. Matching is by substring, so
                // "BishopSimplified" also selects Bishop.
                var r = ContainsAny(method, "spencer") ? Slope.ComputeSpencerCircular(input)
                    : ContainsAny(method, "bishop") ? Slope.ComputeBishopCircular(input)
                    : Slope.ComputeCircular(input);
                // Runs ToIpc on the chosen result and then wraps it, so every method variant
                // reports through the same shape.
                return WithStatus(Slope.ToIpc(r));
            }),
        new("seepage", TrackGeo, "渗流", "LS_GEO_SEEPAGE",
            "{\"length\":20,\"height\":8,\"headLeft\":10,\"headRight\":2}",
            p => WithStatus(Seepage.ToIpc(Seepage.Compute(new SeepageService.Input(
                GetDouble(p, "length", 20),
                GetDouble(p, "height", 8),
                GetDouble(p, "headLeft", 10),
                GetDouble(p, "headRight", 2),
                GetDouble(p, "permeability", 1e-5),
                GetInt(p, "nx", 21),
                GetInt(p, "ny", 9)))))),
        new("antiSlide", TrackGeo, "抗滑桩", "LS_GEO_ANTI_SLIDE_PILE",
            "{\"remainingThrust\":300,\"spacing\":5,\"freeHeight\":6}",
            p => WithStatus(AntiSlide.ToIpc(AntiSlide.Compute(new AntiSlidePileService.Input(
                GetDouble(p, "remainingThrust", 300),
                GetDouble(p, "spacing", 5),
                GetDouble(p, "freeHeight", 6),
                GetDouble(p, "embedment", 8),
                GetDouble(p, "pileWidth", 1.5),
                GetDouble(p, "pileHeight", 2),
                19,
                30))))),
        new("gravityDam", TrackGeo, "重力坝", "LS_GEO_GRAVITY_DAM",
            "{\"height\":30,\"crestWidth\":5,\"baseWidth\":22}",
            p => WithStatus(GravityDam.ToIpc(GravityDam.Compute(new GravityDamService.Input(
                GetDouble(p, "height", 30),
                GetDouble(p, "crestWidth", 5),
                GetDouble(p, "baseWidth", 22),
                24.0,
                9.81,
                0.25,
                0.7))))),
        new("damDeepSlide", TrackGeo, "重力坝深层滑动", "LS_GEO_DAM_DEEP_SLIDE",
            "{\"height\":30,\"baseWidth\":22,\"deepAngleDeg\":18,\"cohesion\":80}",
            p => WithStatus(DamDeep.ToIpc(DamDeep.Compute(new DamDeepSlideService.Input(
                GetDouble(p, "height", 30),
                GetDouble(p, "crestWidth", 5),
                GetDouble(p, "baseWidth", 22),
                GetDouble(p, "deepAngleDeg", 18),
                GetDouble(p, "cohesion", 80),
                GetDouble(p, "frictionDeg", 32),
                24))))),
        new("foundationBeam", TrackGeo, "弹性地基梁", "LS_GEO_FOUNDATION_BEAM",
            "{\"method\":\"guo\",\"length\":12,\"width\":1,\"thickness\":0.5}",
            p =>
            {
                // All five values are read before the method is known. Both branches below take
                // this same input.
                var inp = new FoundationBeamService.Input(
                    GetDouble(p, "length", 12),
                    GetDouble(p, "width", 1),
                    GetDouble(p, "thickness", 0.5),
                    GetDouble(p, "uniformLoad", 50),
                    GetDouble(p, "subgradeK", 20000));
                // The default "guo" selects the Guo routine with no extra keys needed.
                var method = GetString(p, "method", "guo");
                // Winkler runs only when the method contains "winkler" and does not contain "guo".
                // So "winkler" picks Compute, while "winkler-guo", "guo" or any unrelated text
                // picks ComputeGuo. Only the Guo branch reads the "support" key, which defaults to
                // "free".
                var r = method.Contains("winkler", StringComparison.OrdinalIgnoreCase)
                        && !method.Contains("guo", StringComparison.OrdinalIgnoreCase)
                    ? FoundationBeam.Compute(inp)
                    : FoundationBeam.ComputeGuo(inp, GetString(p, "support", "free"));
                return WithStatus(FoundationBeam.ToIpc(r));
            }),
        new("tunnelLining", TrackGeo, "隧洞衬砌", "LS_GEO_TUNNEL_LINING",
            "{\"sectionType\":\"circular\",\"radius\":3,\"thickness\":0.35,\"cover\":15}",
            p => WithStatus(TunnelLining.ToIpc(TunnelLining.Compute(new TunnelLiningService.Input(
                GetDouble(p, "radius", 3),
                GetDouble(p, "thickness", 0.35),
                GetDouble(p, "cover", 15),
                20,
                0.5,
                10,
                GetString(p, "sectionType", "circular")))))),
        new("soilNail", TrackGeo, "土钉墙", "LS_GEO_SOIL_NAIL",
            "{\"height\":6,\"nailLength\":6,\"verticalSpacing\":1.5}",
            p => WithStatus(SoilNail.ToIpc(SoilNail.Compute(new SoilNailWallService.Input(
                GetDouble(p, "height", 6),
                GetDouble(p, "nailLength", 6),
                GetDouble(p, "verticalSpacing", 1.5),
                GetDouble(p, "inclinationDeg", 15),
                GetDouble(p, "nailForce", 120),
                18,
                30))))),
        new("caisson", TrackGeo, "沉井", "LS_GEO_CAISSON",
            "{\"outerDiameter\":8,\"height\":12,\"wallThickness\":0.8}",
            p => WithStatus(Caisson.ToIpc(Caisson.Compute(new CaissonService.Input(
                GetDouble(p, "outerDiameter", 8),
                GetDouble(p, "height", 12),
                GetDouble(p, "wallThickness", 0.8),
                24,
                18,
                0.3,
                200))))),
        new("softSoil", TrackGeo, "软土固结", "LS_GEO_SOFT_SOIL",
            "{\"thickness\":10,\"cv\":0.003,\"timeDays\":180}",
            p => WithStatus(SoftSoil.ToIpc(SoftSoil.Compute(new SoftSoilConsolidationService.Input(
                GetDouble(p, "thickness", 10),
                GetDouble(p, "cv", 0.003),
                GetDouble(p, "timeDays", 180),
                GetDouble(p, "mv", 0.25),
                GetDouble(p, "stressKPa", 80),
                true))))),
        new("dewatering", TrackGeo, "降水", "LS_GEO_DEWATERING",
            "{\"permeability\":0.0001,\"aquiferHead\":12,\"wellHead\":5,\"wellCount\":4}",
            p => WithStatus(Dewatering.ToIpc(Dewatering.Compute(new DewateringService.Input(
                GetDouble(p, "permeability", 1e-4),
                GetDouble(p, "aquiferHead", 12),
                GetDouble(p, "wellHead", 5),
                GetDouble(p, "wellRadius", 0.15),
                GetInt(p, "wellCount", 4)))))),
        new("rockSlope", TrackGeo, "岩石边坡", "LS_GEO_ROCK_SLOPE",
            "{\"height\":10,\"dipDeg\":32,\"frictionAngle\":38}",
            p => WithStatus(RockSlope.ToIpc(RockSlope.Compute(new RockSlopeService.Input(
                GetDouble(p, "height", 10),
                GetDouble(p, "dipDeg", 32),
                GetDouble(p, "frictionAngle", 38),
                GetDouble(p, "cohesion", 25),
                25,
                0.1))))),
        new("pileFoundation", TrackGeo, "桩基", "LS_GEO_PILE_FOUNDATION",
            "{\"diameter\":0.8,\"length\":18}",
            p => WithStatus(PileFound.ToIpc(PileFound.Compute(new PileFoundationService.Input(
                GetDouble(p, "diameter", 0.8),
                GetDouble(p, "length", 18),
                GetDouble(p, "shaftFriction", 40),
                GetDouble(p, "tipResistance", 1800)))))),
        new("boredPile", TrackGeo, "灌注桩", "LS_GEO_BORED_PILE",
            "{\"diameter\":0.8,\"length\":18,\"horizontalLoad\":80,\"construction\":\"slurry\"}",
            p => WithStatus(BoredPile.ToIpc(BoredPile.Compute(new BoredPileService.Input(
                GetDouble(p, "diameter", 0.8),
                GetDouble(p, "length", 18),
                GetDouble(p, "shaftFriction", 40),
                GetDouble(p, "tipResistance", 1800),
                GetDouble(p, "horizontalLoad", 80),
                GetDouble(p, "subgradeM", 8000),
                GetString(p, "construction", "slurry")))))),
        new("landslide", TrackGeo, "滑坡", "LS_GEO_LANDSLIDE",
            "{\"cohesion\":15,\"frictionAngle\":18}",
            p =>
            {
                // Only the slice geometry is taken from the typical case. Cohesion and friction
                // angle come from the request, so this command varies strength on a fixed
                // landslide profile.
                var typical = LandslideService.TypicalInput();
                return WithStatus(Landslide.ToIpc(Landslide.Compute(new LandslideService.Input(
                    typical.Slices,
                    GetDouble(p, "cohesion", 15),
                    GetDouble(p, "frictionAngle", 18)))));
            }),
        new("retainingWall", TrackGeo, "挡墙", "LS_GEO_RETAINING_WALL",
            "{\"method\":\"semiGravity\",\"height\":5,\"topWidth\":0.45,\"bottomWidth\":1.8,\"loadCode\":\"汽车-20级\"}",
            ComputeRetainingWall),
        new("canalHydraulics", TrackGeo, "渠道水力", "LS_GEO_CANAL_HYDRAULICS",
            "{\"bottomWidth\":4,\"sideSlope\":1.5,\"depth\":1.8,\"manningN\":0.025,\"bedSlope\":0.001}",
            p =>
            {
                // A missing, zero or negative designDischarge becomes null for DesignDischarge.
                // For example, -5 and an absent key both pass null, while 12 passes 12.
                var disch = GetDouble(p, "designDischarge", 0);
                return WithStatus(CanalHyd.ToIpc(CanalHyd.Compute(new CanalHydraulicsService.Input(
                    GetDouble(p, "bottomWidth", 4),
                    GetDouble(p, "sideSlope", 1.5),
                    GetDouble(p, "depth", 1.8),
                    GetDouble(p, "manningN", 0.025),
                    GetDouble(p, "bedSlope", 0.001),
                    DesignDischarge: disch > 0 ? disch : null))));
            }),

        // —— YST ——
        new("hydraulicRc", TrackYst, "水工钢筋混凝土", "LS_YST_HYDRAULIC_RC",
            "{\"tankHeight\":4,\"beamSpan\":6,\"archSpan\":20}",
            p =>
            {
                // Builds six member inputs from one flat parameter object. The BST input reuses
                // the beamWidth, beamDepth and beamSpan keys, so changing the beam geometry also
                // changes the combined-action check. The trailing literals 6 and 8 of the chute
                // and spillway inputs are fixed.
                var pack = HydRc.ComputePack(
                    new HydraulicRcService.TankInput(GetDouble(p, "tankHeight", 4), GetDouble(p, "tankThickness", 0.3), GetDouble(p, "tankLength", 10)),
                    new HydraulicRcService.BeamInput(GetDouble(p, "beamSpan", 6), GetDouble(p, "beamUdl", 25), GetDouble(p, "beamWidth", 0.3), GetDouble(p, "beamDepth", 0.6)),
                    new HydraulicRcService.ArchInput(GetDouble(p, "archSpan", 20), GetDouble(p, "archRise", 4), GetDouble(p, "archUdl", 30), GetDouble(p, "archWidth", 0.4), GetDouble(p, "archDepth", 0.8)),
                    bst: new HydraulicRcService.BstInput(GetDouble(p, "bstMoment", 180), GetDouble(p, "bstShear", 120), GetDouble(p, "bstTorsion", 25), GetDouble(p, "beamWidth", 0.3), GetDouble(p, "beamDepth", 0.6), GetDouble(p, "beamSpan", 6)),
                    chute: new HydraulicRcService.ChuteInput(GetDouble(p, "chuteSpan", 4), GetDouble(p, "chuteDepth", 1.2), GetDouble(p, "chuteThickness", 0.35), 6),
                    spillway: new HydraulicRcService.SpillwayInput(GetDouble(p, "spillwaySpan", 5), GetDouble(p, "spillwayHead", 3), GetDouble(p, "spillwayThickness", 0.5), 8));
                // Prefers the spillway sketch and otherwise takes the tank sketch as is, even when
                // it is empty.
                var drawOps = pack.Spillway.DrawOps.Length > 0 ? pack.Spillway.DrawOps : pack.Tank.DrawOps;
                // WithStatus writes drawOps only when this array has at least one item. When both
                // sketches are empty, whatever the IPC object itself carries is left unchanged.
                return WithStatus(HydRc.ToIpc(pack), drawOps);
            }),
        new("weirFlow", TrackYst, "闸堰流量", "LS_YST_WEIR_FLOW",
            "{\"breadth\":8,\"head\":1.2,\"dischargeCoeff\":0.42}",
            p => WithStatus(Weir.ToIpc(Weir.Compute(new WeirFlowService.Input(
                GetDouble(p, "breadth", 8),
                GetDouble(p, "head", 1.2),
                GetDouble(p, "dischargeCoeff", 0.42),
                GetDouble(p, "gateOpening", 0.8),
                GetDouble(p, "orificeHead", 2.0),
                GetDouble(p, "orificeCoeff", 0.6)))))),
        new("ogeeWeir", TrackYst, "溢流堰曲线", "LS_YST_OGEE_WEIR",
            "{\"breadth\":12,\"designHead\":2.4,\"operatingHead\":2.0}",
            p => WithStatus(Ogee.ToIpc(Ogee.Compute(new OgeeWeirService.Input(
                GetDouble(p, "breadth", 12),
                GetDouble(p, "designHead", 2.4),
                GetDouble(p, "operatingHead", 2.0),
                GetDouble(p, "pierHeight", 6)))))),
        new("dissipation", TrackYst, "消能", "LS_YST_ENERGY_DISSIPATION",
            "{\"y1\":0.6,\"velocity\":6,\"dropHeight\":4}",
            p => WithStatus(Dissipation.ToIpc(Dissipation.Compute(
                GetDouble(p, "y1", 0.6),
                GetDouble(p, "velocity", 6),
                GetDouble(p, "dropHeight", 4),
                GetDouble(p, "skiAngleDeg", 30),
                GetDouble(p, "steepSlope", 0.05))))),
        new("waveForce", TrackYst, "波浪力", "LS_YST_WAVE_FORCE",
            "{\"waveHeight\":2,\"period\":6,\"frontSlope\":0.5,\"depth\":8}",
            p => WithStatus(Wave.ToIpc(Wave.Compute(new WaveForceService.Input(
                GetDouble(p, "waveHeight", 2),
                GetDouble(p, "period", 6),
                GetDouble(p, "frontSlope", 0.5),
                GetDouble(p, "depth", 8)))))),
        new("planeTruss", TrackYst, "静定桁架", "LS_YST_PLANE_TRUSS",
            "{\"span\":8,\"height\":3,\"loadAtApex\":40}",
            p => WithStatus(Truss.ToIpc(Truss.ComputeTriangle(
                GetDouble(p, "span", 8),
                GetDouble(p, "height", 3),
                GetDouble(p, "loadAtApex", 40))))),
        new("invertedSiphon", TrackYst, "倒虹吸", "LS_YST_INVERTED_SIPHON",
            "{\"discharge\":8,\"diameter\":1.8,\"length\":80,\"drop\":3.5}",
            p => WithStatus(Siphon.ToIpc(Siphon.Compute(new InvertedSiphonService.Input(
                GetDouble(p, "discharge", 8),
                GetDouble(p, "diameter", 1.8),
                GetDouble(p, "length", 80),
                GetDouble(p, "drop", 3.5),
                GetDouble(p, "manningN", 0.014),
                GetDouble(p, "inletK", 0.5),
                GetDouble(p, "outletK", 1.0),
                GetInt(p, "bendCount", 2),
                GetDouble(p, "bendK", 0.3),
                GetDouble(p, "cover", 2.0),
                GetDouble(p, "wall", 0.18)))))),
        new("gate", TrackYst, "水闸结构", "LS_YST_GATE",
            "{\"chamberWidth\":8,\"chamberHeight\":6,\"gateOpening\":5}",
            p =>
            {
                // Only the six geometric values are read from the request. The trailing literals
                // are fixed for every gate calculation.
                var gc = Gate.Compute(new GateStructureService.Input(
                    GetDouble(p, "chamberWidth", 8),
                    GetDouble(p, "chamberHeight", 6),
                    GetDouble(p, "gateOpening", 5),
                    GetDouble(p, "chamberLength", 10),
                    GetDouble(p, "floorThickness", 0.8),
                    GetDouble(p, "pierThickness", 0.8),
                    0.2,
                    24.0,
                    9.81,
                    0.35));
                // The cast holds because WithStatus always builds a Dictionary<string, object?>.
                // Extra keys can then be added next to the gate results.
                var dict = (Dictionary<string, object?>)WithStatus(Gate.ToIpc(gc));
                // The pile check uses its own keys, pileDiameter and pileLength, and not the
                // boredPile command's diameter and length. Shaft friction 40, tip resistance 1800
                // and subgrade 8000 are fixed here, while the standalone entry lets the request
                // change them.
                dict["boredPile"] = BoredPile.ToIpc(BoredPile.Compute(new BoredPileService.Input(
                    GetDouble(p, "pileDiameter", 0.8),
                    GetDouble(p, "pileLength", 18.0),
                    40, 1800,
                    GetDouble(p, "horizontalLoad", 80),
                    8000,
                    GetString(p, "construction", "slurry"))));
                // Footing width and length fall back to the chamber values before the literal
                // defaults. With {"chamberWidth":10} and no settleWidth, the width is 10. With
                // neither key present, it is 8. Only the load and plan size come from the request;
                // the layer literals are fixed.
                dict["foundationSettlement"] = FoundSettle.ToIpc(FoundSettle.Compute(new FoundationSettlementService.Input(
                    GetDouble(p, "settleLoadKPa", 180),
                    GetDouble(p, "settleWidth", GetDouble(p, "chamberWidth", 8)),
                    GetDouble(p, "settleLength", GetDouble(p, "chamberLength", 10)),
                    4, 12, 6, 18, 8, 30)));
                // Returns the combined dictionary directly. It is already wrapped, and wrapping it
                // again would copy Dictionary properties and not its entries.
                return dict;
            }),
        new("culvert", TrackYst, "箱涵结构", "LS_YST_CULVERT",
            "{\"innerWidth\":2.5,\"innerHeight\":2.2,\"cover\":3,\"cells\":1}",
            p =>
            {
                // Only the opening size, cover and wall thickness come from the request. The last
                // four literals are fixed.
                var c = Culvert.Compute(new CulvertStructureService.Input(
                    GetDouble(p, "innerWidth", 2.5),
                    GetDouble(p, "innerHeight", 2.2),
                    GetDouble(p, "cover", 3),
                    GetDouble(p, "thickness", 0.3),
                    18,
                    10,
                    24.0,
                    30.0));
                // One calculation result serves both branches. Any cells value of 1 or less,
                // including 0 and negatives, gives the single-cell IPC. For example, 2 gives
                // ToIpcMulti(c, 2).
                var cells = GetInt(p, "cells", 1);
                return WithStatus(cells > 1 ? Culvert.ToIpcMulti(c, cells) : Culvert.ToIpc(c));
            }),
        new("aqueduct", TrackYst, "渡槽结构", "LS_YST_AQUEDUCT",
            "{\"method\":\"trough\",\"span\":12,\"width\":3,\"height\":2.2}",
            p =>
            {
                // The default "trough" contains none of the bent needles, so it falls through to
                // the trough calculation.
                var method = GetString(p, "method", "trough");
                // Matches English or Chinese keywords by substring. The bent routine takes
                // positional span, width, height and columnHeight values and ignores the trough's
                // wall literals.
                if (ContainsAny(method, "bent", "排架", "牛腿"))
                    return WithStatus(Aqueduct.ToIpcBent(Aqueduct.ComputeBent(
                        GetDouble(p, "span", 12), GetDouble(p, "width", 3), GetDouble(p, "height", 2.2),
                        GetDouble(p, "columnHeight", 6))));
                // Wall, density and other trough values are literals; only span, width and height
                // come from the request.
                var troughResult = Aqueduct.Compute(new AqueductStructureService.Input(
                    GetDouble(p, "span", 12),
                    GetDouble(p, "width", 3),
                    GetDouble(p, "height", 2.2),
                    0.25, 0.3,
                    24.0, 9.81, 0.3));
                return WithStatus(Aqueduct.ToIpc(troughResult));
            }),
        new("pipeNetwork", TrackYst, "管网平差", "LS_YST_PIPE_NETWORK",
            "{\"inflow\":0.04,\"method\":\"loop\"}",
            p =>
            {
                // The same inflow feeds either network. Only the layout choice differs between
                // branches.
                var inflow = GetDouble(p, "inflow", 0.04);
                var method = GetString(p, "method", "loop");
                // "two" is matched as a substring, so any method text containing it, such as
                // "twoLoop" or "network-two", picks the two-loop network; the default "loop" picks
                // the single one.
                var result = ContainsAny(method, "two", "双环")
                    ? PipeNet.ComputeTypicalTwoLoop(inflow)
                    : PipeNet.ComputeTypical(inflow);
                return WithStatus(PipeNet.ToIpc(result));
            }),
        new("waterSurface", TrackYst, "水面线", "LS_YST_WATER_SURFACE",
            "{\"method\":\"gvf\",\"discharge\":20,\"bottomWidth\":8,\"controlDepth\":2}",
            p =>
            {
                // Defaults to "gvf", which matches no keyword below and so reaches the
                // standard-step computation at the end.
                var method = GetString(p, "method", "gvf");
                var q = GetDouble(p, "discharge", 20);
                // Checks run in a fixed order: natural, irregular, spillway/chute, then standard.
                // The first match wins. The natural and irregular branches use only the discharge
                // from the request; bed slope, roughness and control depth are literals there.
                if (ContainsAny(method, "natural", "天然"))
                    return WithStatus(WaterSurf.ToIpc(WaterSurf.ComputeNatural(q, bedSlope: 0.0003, controlDepth: 2.4),
                        "gvf-natural"));
                if (ContainsAny(method, "irregular", "不规则"))
                    return WithStatus(WaterSurf.ToIpc(WaterSurf.ComputeIrregular(q, manningN: 0.03, bedSlope: 0.0004, controlDepth: 2.2),
                        "gvf-irregular"));
                // The spillway branch matches the spillwayGvf command's defaults: side slope 0, n
                // 0.014, bed slope 0.08 and control depth 0. The standard branch falls back to
                // 1.5, 0.025, 0.0005 and 2, so the same missing key yields different values
                // depending on method.
                if (ContainsAny(method, "spillway", "溢洪", "chute", "陡槽"))
                    return WithStatus(WaterSurf.ToIpc(WaterSurf.ComputeSpillwayChute(new WaterSurfaceProfileService.Input(
                        Discharge: q,
                        BottomWidth: GetDouble(p, "bottomWidth", 8),
                        SideSlope: GetDouble(p, "sideSlope", 0),
                        ManningN: GetDouble(p, "manningN", 0.014),
                        BedSlope: GetDouble(p, "bedSlope", 0.08),
                        ControlDepth: GetDouble(p, "controlDepth", 0),
                        Length: GetDouble(p, "length", 80),
                        Steps: GetInt(p, "steps", 10))),
                        "gvf-spillway-chute"));
                // The last two positional values, 200 and 5, fill the length and steps slots,
                // which the spillway branch reads from the request. Each branch passes a distinct
                // label string to ToIpc.
                return WithStatus(WaterSurf.ToIpc(WaterSurf.Compute(new WaterSurfaceProfileService.Input(
                    q,
                    GetDouble(p, "bottomWidth", 8),
                    GetDouble(p, "sideSlope", 1.5),
                    GetDouble(p, "manningN", 0.025),
                    GetDouble(p, "bedSlope", 0.0005),
                    GetDouble(p, "controlDepth", 2),
                    200, 5)), "gvf-standard-step"));
            }),
        new("groundTreatment", TrackGeo, "复合地基", "LS_GEO_GROUND_TREATMENT",
            "{\"pileDiameter\":0.5,\"spacing\":1.5,\"pileBearing\":800}",
            p => WithStatus(GroundTreatCalc.ToIpc(GroundTreatCalc.Compute(new GroundTreatmentService.Input(
                GetDouble(p, "pileDiameter", 0.5), GetDouble(p, "spacing", 1.5),
                GetDouble(p, "pileBearing", 800), GetDouble(p, "soilBearing", 120),
                8000, 8.0, 8.0, 120.0))))),
        new("vacuumPreload", TrackGeo, "真空预压", "LS_GEO_VACUUM_PRELOAD",
            "{\"thickness\":10,\"vacuumKPa\":80,\"timeDays\":90}",
            p => WithStatus(Vacuum.ToIpc(Vacuum.Compute(new VacuumPreloadService.Input(
                GetDouble(p, "thickness", 10), GetDouble(p, "vacuumKPa", 80),
                GetDouble(p, "timeDays", 90), 0.25, 0.02, 1.2))))),
        new("stoneColumn", TrackGeo, "碎石桩", "LS_GEO_STONE_COLUMN",
            "{\"diameter\":0.8,\"spacing\":1.8,\"columnBearing\":350}",
            p => WithStatus(StoneCol.ToIpc(StoneCol.Compute(new StoneColumnService.Input(
                GetDouble(p, "diameter", 0.8), GetDouble(p, "spacing", 1.8),
                GetDouble(p, "columnBearing", 350), GetDouble(p, "soilBearing", 100),
                40, 6.0, 10.0, 80.0))))),
        new("surchargePreload", TrackGeo, "堆载预压", "LS_GEO_SURCHARGE_PRELOAD",
            "{\"thickness\":10,\"cv\":0.003,\"timeDays\":120,\"surchargeKPa\":80}",
            p => WithStatus(Surcharge.ToIpc(Surcharge.Compute(new SurchargePreloadService.Input(
                GetDouble(p, "thickness", 10), GetDouble(p, "cv", 0.003),
                GetDouble(p, "timeDays", 120), GetDouble(p, "mv", 0.3),
                GetDouble(p, "surchargeKPa", 80), true))))),
        new("cementMixing", TrackGeo, "水泥土搅拌桩", "LS_GEO_CEMENT_MIXING",
            "{\"diameter\":0.6,\"spacing\":1.2,\"unconfinedMPa\":1.2}",
            p => WithStatus(CementMix.ToIpc(CementMix.Compute(new CementMixingService.Input(
                GetDouble(p, "diameter", 0.6), GetDouble(p, "spacing", 1.2),
                GetDouble(p, "unconfinedMPa", 1.2), GetDouble(p, "soilBearing", 90),
                120.0, 6.0, 8.0, 80.0))))),
        new("replacementFill", TrackGeo, "换填垫层", "LS_GEO_REPLACEMENT",
            "{\"replaceThickness\":2,\"fillBearing\":180,\"remainThickness\":6,\"loadKPa\":120}",
            p => WithStatus(ReplaceFill.ToIpc(ReplaceFill.Compute(new ReplacementFillService.Input(
                GetDouble(p, "replaceThickness", 2), GetDouble(p, "fillBearing", 180),
                GetDouble(p, "fillUnitWeight", 20), GetDouble(p, "embedment", 1.5),
                GetDouble(p, "remainThickness", 6), GetDouble(p, "remainModulus", 5),
                GetDouble(p, "loadKPa", 120)))))),
        new("dynamicCompaction", TrackGeo, "强夯", "LS_GEO_DYNAMIC_COMPACTION",
            "{\"ramWeightTon\":15,\"dropHeight\":15,\"blows\":8}",
            p => WithStatus(DynCompact.ToIpc(DynCompact.Compute(new DynamicCompactionService.Input(
                GetDouble(p, "ramWeightTon", 15), GetDouble(p, "dropHeight", 15),
                GetInt(p, "blows", 8), GetDouble(p, "pointArea", 4), 0.5))))),
        new("pipeSizing", TrackYst, "管径选型", "LS_YST_PIPE_SIZING",
            "{\"discharge\":0.08,\"length\":200}",
            p => WithStatus(PipeSize.ToIpc(PipeSize.Compute(new PipeSizingService.Input(
                GetDouble(p, "discharge", 0.08), GetDouble(p, "length", 200),
                GetDouble(p, "designVelocity", 1.2), GetDouble(p, "maxVelocity", 1.8)))))),
        new("spillwayGvf", TrackYst, "溢洪道水面线", "LS_YST_SPILLWAY_GVF",
            "{\"discharge\":30,\"bottomWidth\":8,\"bedSlope\":0.08}",
            p => WithStatus(WaterSurf.ToIpc(WaterSurf.ComputeSpillwayChute(new WaterSurfaceProfileService.Input(
                GetDouble(p, "discharge", 30), GetDouble(p, "bottomWidth", 8),
                GetDouble(p, "sideSlope", 0), GetDouble(p, "manningN", 0.014),
                GetDouble(p, "bedSlope", 0.08), GetDouble(p, "controlDepth", 0),
                GetDouble(p, "length", 80), GetInt(p, "steps", 10))),
                "gvf-spillway-chute"))),
        new("beamBridge", TrackYst, "梁桥", "LS_YST_BEAM_BRIDGE",
            "{\"span\":16,\"girderCount\":5,\"spacing\":2.2,\"deadLoad\":8,\"liveLoad\":12}",
            p => WithStatus(BeamBridge.ToIpc(BeamBridge.Compute(new BeamBridgeService.Input(
                GetDouble(p, "span", 16), GetInt(p, "girderCount", 5), GetDouble(p, "spacing", 2.2),
                GetDouble(p, "girderDepth", 1.2), GetDouble(p, "webWidth", 0.22),
                GetDouble(p, "deadLoad", 8), GetDouble(p, "liveLoad", 12)))))),
        new("frameFem", TrackYst, "刚架FEM", "LS_YST_FRAME_FEM",
            "{\"span\":10,\"height\":5,\"udl\":20}",
            p => WithStatus(FrameFem.ToIpc(FrameFem.Compute(
                GetDouble(p, "span", 10), GetDouble(p, "height", 5), GetDouble(p, "udl", 20),
                e: 3.0e7, b: 0.30, hSec: 0.5)))),
        new("elasticFoundationFrame", TrackYst, "弹性地基框架", "LS_YST_ELASTIC_FOUNDATION_FRAME",
            "{\"span\":10,\"height\":5,\"udl\":20,\"subgradeK\":20000,\"footingWidth\":1.5}",
            p => WithStatus(EFrame.ToIpc(EFrame.Compute(
                GetDouble(p, "span", 10), GetDouble(p, "height", 5), GetDouble(p, "udl", 20),
                GetDouble(p, "subgradeK", 20000), GetDouble(p, "footingWidth", 1.5))))),
        new("trussFem", TrackYst, "桁架FEM", "LS_YST_TRUSS_FEM",
            "{\"span\":24,\"height\":3,\"panelLoad\":40}",
            p => WithStatus(TrussFem.ToIpc(TrussFem.Compute(
                GetDouble(p, "span", 24), GetDouble(p, "height", 3), GetDouble(p, "panelLoad", 40),
                e: 2.06e8, area: 0.004)))),
        new("momentDist", TrackYst, "弯矩分配", "LS_YST_MOMENT_DIST",
            "{\"span\":8,\"udl\":20}",
            p => WithStatus(MomentDist.ToIpc(MomentDist.Compute(new MomentDistributionService.Input(
                GetDouble(p, "span", 8), GetDouble(p, "udl", 20)))))),
        new("steelCatalog", TrackYst, "型钢表", "LS_YST_STEEL_CATALOG",
            "{\"sectionName\":\"I20a\"}",
            p => WithStatus(SteelCatalog.ToIpc(SteelCatalog.Lookup(GetString(p, "sectionName", "I20a"))))),
        new("portalFrame", TrackYst, "门式刚架", "LS_YST_PORTAL_FRAME",
            "{\"span\":10,\"height\":5,\"beamUdl\":20}",
            p => WithStatus(PortalFrame.ToIpc(PortalFrame.Compute(
                GetDouble(p, "span", 10), GetDouble(p, "height", 5), GetDouble(p, "beamUdl", 20),
                24, 3, 8)))),
        new("municipalPipe", TrackYst, "市政埋管", "LS_YST_MUNICIPAL_PIPE",
            "{\"method\":\"marston\",\"diameter\":0.8,\"cover\":1.5}",
            p =>
            {
                // Serves two roles. It selects the Marston or Iowa routine, and through the nested
                // fallback below it also supplies the projection when no "projection" key is
                // given.
                var method = GetString(p, "method", "marston");
                // Projection falls back to the raw "method" value and then to "ditch". With no
                // method and no projection the projection is "ditch", even though the local method
                // variable defaults to "marston". With {"method":"iowa"} the projection string is
                // "iowa". LiveLoadKPa defaults to 0.
                var inp = new MunicipalPipeService.Input(
                    GetDouble(p, "diameter", 0.8), GetDouble(p, "cover", 1.5),
                    GetDouble(p, "unitWeight", 18), GetDouble(p, "sideClearance", 0.3),
                    GetString(p, "projection", GetString(p, "method", "ditch")), LiveLoadKPa: GetDouble(p, "liveLoadKPa", 0));
                // Every method not containing "iowa" or "挠曲", including the default, runs the
                // Marston-style Compute.
                if (!ContainsAny(method, "iowa", "挠曲"))
                    return WithStatus(Muni.ToIpc(Muni.Compute(inp)));
                // The Iowa routine takes the same input plus four fixed literals that are not read
                // from the request.
                var iowa = Muni.ComputeIowa(inp, 0.02, 800000.0, 5000.0, 0.083);
                return WithStatus(Muni.ToIpcIowa(iowa));
            }),
        new("prismoidal", TrackYst, "棱台开挖", "LS_YST_PRISMOIDAL",
            "{\"area1\":12,\"area2\":18,\"length\":20}",
            p => WithStatus(Prismoid.ToIpc(Prismoid.Compute(new PrismoidalVolumeService.Input(
                GetDouble(p, "area1", 12), GetDouble(p, "area2", 18), GetDouble(p, "length", 20)))))),
        new("solidExcavation", TrackYst, "网格开挖", "LS_YST_SOLID_EXCAVATION",
            "{\"nx\":8,\"ny\":4,\"groundZ\":102,\"designZ\":100}",
            p => WithStatus(SolidEx.ToIpc(SolidEx.Compute(new SolidExcavationService.Input(
                GetInt(p, "nx", 8), GetInt(p, "ny", 4), GetDouble(p, "dx", 5), GetDouble(p, "dy", 4),
                GetDouble(p, "groundZ", 102), GetDouble(p, "designZ", 100), 0.002, 0, 0, 0))))),
        new("solid3d", TrackYst, "三维挖填", "LS_YST_SOLID_3D",
            "{\"nx\":6,\"ny\":4,\"groundZ\":102,\"designZ\":100,\"groundSlopeX\":0.02,\"groundSlopeY\":0.01}",
            p => WithStatus(SolidEx.ToIpcSolid3d(SolidEx.ComputeSolid3d(new SolidExcavationService.Input(
                GetInt(p, "nx", 6), GetInt(p, "ny", 4), GetDouble(p, "dx", 5), GetDouble(p, "dy", 4),
                GetDouble(p, "groundZ", 102), GetDouble(p, "designZ", 100),
                GetDouble(p, "groundSlopeX", 0.02), GetDouble(p, "groundSlopeY", 0.01), 0, 0))))),
        new("landLeveling", TrackYst, "土地平整", "LS_YST_LAND_LEVELING",
            "{\"nx\":10,\"ny\":8,\"groundZ\":102,\"designZ\":100.5}",
            p => WithStatus(LandLevel.ToIpc(LandLevel.Compute(new LandLevelingService.Input(
                GetInt(p, "nx", 10), GetInt(p, "ny", 8), GetDouble(p, "dx", 8), GetDouble(p, "dy", 8),
                GetDouble(p, "groundZ", 102), GetDouble(p, "designZ", 100.5),
                GetDouble(p, "groundSlopeX", 0.008), GetDouble(p, "groundSlopeY", 0.004), 0, 0))))),
        new("reservoir", TrackYst, "库容", "LS_YST_RESERVOIR",
            "{\"peakElevation\":108}",
            p => WithStatus(Reservoir.ToIpc(Reservoir.ComputeTypical(GetDouble(p, "peakElevation", 108))))),
        new("floodRouting", TrackYst, "调洪", "LS_YST_FLOOD_ROUTING",
            "{\"kHours\":2,\"x\":0.2,\"peak\":100}",
            p => WithStatus(Flood.ToIpc(Flood.Muskingum(
                [10, 30, 70, GetDouble(p, "peak", 100), 80, 40, 20, 10],
                GetDouble(p, "kHours", 2), GetDouble(p, "x", 0.2), 1)))),
        new("slabBridge", TrackYst, "板桥", "LS_YST_SLAB_BRIDGE",
            "{\"span\":8,\"width\":6,\"slabThickness\":0.35,\"uniformLoad\":12,\"liveLoad\":10}",
            p => WithStatus(SlabBridge.ToIpc(SlabBridge.Compute(new SlabBridgeService.Input(
                GetDouble(p, "span", 8), GetDouble(p, "width", 6), GetDouble(p, "slabThickness", 0.35),
                GetDouble(p, "uniformLoad", 12), GetDouble(p, "liveLoad", 10)))))),
        new("foundationSettlement", TrackYst, "分层沉降", "LS_YST_FOUNDATION_SETTLEMENT",
            "{\"loadKPa\":180,\"width\":12,\"length\":16}",
            p => WithStatus(FoundSettle.ToIpc(FoundSettle.Compute(new FoundationSettlementService.Input(
                GetDouble(p, "loadKPa", 180), GetDouble(p, "width", 12), GetDouble(p, "length", 16),
                GetDouble(p, "layer1H", 4), GetDouble(p, "layer1E", 12),
                6, 18, 8, 30))))),
        new("batchPrint", TrackYst, "批量打印", "LS_YST_BATCH_PRINT",
            "{\"frameType\":\"A3\",\"alignmentLength\":2000,\"stripWidth\":180,\"sheetCount\":3,\"projectName\":\"示例工程\"}",
            p => WithStatus(Batch.ToIpc(Batch.Compute(new BatchPrintService.Input(
                GetString(p, "frameType", "A3"), 420, 297,
                GetDouble(p, "stripWidth", 180), 25, 10,
                GetDouble(p, "alignmentLength", 2000), 40,
                GetInt(p, "sheetCount", 3),
                GetString(p, "projectName", "示例工程"), GetString(p, "drawingName", "平面图"),
                GetString(p, "scale", "1:1000"), GetString(p, "designer", "LS"),
                GetString(p, "outputPath", "")))))),
    ];

    /// <summary>
    /// Counts every entry across both tracks.
    /// </summary>
    public static int Count => All.Count;

    /// <summary>
    /// Checks only the prefix, ignoring case, so a name such as "LS_GEO_UNKNOWN" returns true even
    /// though FindByCommand would return null for it.
    /// </summary>
    public static bool IsGeoYstCommand(string name) =>
        name.StartsWith("LS_GEO_", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("LS_YST_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Linear search in list order, ignoring case. The first match is returned, and null is
    /// returned when nothing matches.
    /// </summary>
    public static Entry? FindByCommand(string commandName) =>
        All.FirstOrDefault(e => e.CommandName.Equals(commandName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Builds a new list on each call, in catalog order. An unknown track yields an empty list, not
    /// null.
    /// </summary>
    public static IReadOnlyList<Entry> ForTrack(string track) =>
        All.Where(e => e.Track.Equals(track, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// Entry point for running a command by name. Params are passed straight to the entry's
    /// delegate, which reads keys through TryGetProperty, so they are expected to be a JSON object.
    /// </summary>
    public static object Dispatch(string commandName, System.Text.Json.JsonElement? paramsEl = null)
    {
        // An unknown name throws InvalidOperationException that quotes the name, and does not
        // return null.
        var entry = FindByCommand(commandName)
            ?? throw new InvalidOperationException($"unknown GEO/YST command: {commandName}");
        // A null params element becomes "{}", so every value the delegate reads takes its built-in
        // fallback.
        return entry.Compute(paramsEl ?? EmptyParams);
    }

    /// <summary>从计算返回值提取可选 <c>reportText</c>。</summary>
    public static string ExtractReportText(object result)
    {
        // Results built by WithStatus are Dictionary<string, object?>, which implements
        // IReadOnlyDictionary, so they are handled here. The lookup uses the dictionary's own
        // comparer, which for those dictionaries is the default case-sensitive one. Only a value
        // that is a string is returned.
        if (result is IReadOnlyDictionary<string, object?> roDict
            && roDict.TryGetValue("reportText", out var rt)
            && rt is string rtStr)
            return rtStr;
        // Objects that are not dictionaries are probed by reflection for a camel-case property
        // first, then a Pascal-case one.
        var prop = result.GetType().GetProperty("reportText")
            ?? result.GetType().GetProperty("ReportText");
        // Returns "" when no such property exists or its value is null. Any other value is turned
        // into text with ToString.
        return prop?.GetValue(result)?.ToString() ?? "";
    }

    /// <summary>
    /// Handles the retainingWall command. It resolves a traffic load class, builds one shared wall
    /// input, runs the variant picked by "method", and adds the traffic-load details to the wrapped
    /// result.
    /// </summary>
    private static object ComputeRetainingWall(System.Text.Json.JsonElement p)
    {
        // An empty fallback is passed straight to the catalog, and the returned class may be null,
        // as the null-conditional use below shows.
        var code = GetString(p, "loadCode", "");
        var loadClass = TrafficLoadCatalog.Find(code);
        // The final surcharge comes from the catalog, given both the load code and any explicit
        // "surcharge" value (0 when absent). That single value is used by every wall variant.
        var surcharge = TrafficLoadCatalog.ResolveSurcharge(code, GetDouble(p, "surcharge", 0));
        // Positional order is height, top width, bottom width, wall unit weight, soil unit weight,
        // friction angle, surcharge, base friction and cohesion. The gravity, semi-gravity and
        // counterweight variants take this record whole.
        var input = new RetainingWallCalcService.Input(
            GetDouble(p, "height", 5),
            GetDouble(p, "topWidth", 0.45),
            GetDouble(p, "bottomWidth", 1.8),
            GetDouble(p, "wallUnitWeight", 24.0),
            GetDouble(p, "soilUnitWeight", 18.0),
            GetDouble(p, "frictionAngle", 30.0),
            surcharge,
            GetDouble(p, "baseFriction", 0.40),
            GetDouble(p, "cohesion", 0.0));
        // The default "semiGravity" contains "semi", so a request without "method" gets the
        // semi-gravity wall, not the gravity one.
        var method = GetString(p, "method", "semiGravity");
        object ipc;
        // Stays null for every variant except the plain gravity wall. WithStatus then keeps
        // whatever drawing data the IPC object already has.
        object?[]? drawOps = null;
        // The order of these checks matters because matching is by substring. For example,
        // "semiCantilever" reaches the cantilever branch before the semi-gravity one. Only text
        // matching none of them, such as "gravity", reaches the gravity default.
        if (ContainsAny(method, "counterfort", "扶壁"))
        {
            // The counterfort variant takes geometry values one by one and reuses height, soil
            // weight, friction angle and wall weight from the shared input. Base friction and
            // cohesion from that input are not passed.
            ipc = Wall.ToIpcExtra(Wall.ComputeCounterfort(
                input.Height,
                GetDouble(p, "stem", 0.30), GetDouble(p, "toe", 0.60), GetDouble(p, "heel", 2.40),
                GetDouble(p, "baseT", 0.40), GetDouble(p, "spacing", 3.0), GetDouble(p, "counterfortT", 0.40),
                input.SoilUnitWeight, input.FrictionAngleDeg, input.WallUnitWeight, surcharge));
        }
        else if (ContainsAny(method, "cantilever", "悬臂"))
        {
            // Same pattern as the counterfort branch, minus spacing and counterfort thickness. The
            // cantilever fallbacks for toe (0.80) and heel (1.80) differ from the counterfort ones
            // (0.60, 2.40), so the same missing key gives different geometry.
            ipc = Wall.ToIpcExtra(Wall.ComputeCantilever(
                input.Height,
                GetDouble(p, "stem", 0.30), GetDouble(p, "toe", 0.80), GetDouble(p, "heel", 1.80),
                GetDouble(p, "baseT", 0.40),
                input.SoilUnitWeight, input.FrictionAngleDeg, input.WallUnitWeight, surcharge));
        }
        else if (ContainsAny(method, "counterweight", "衡重"))
        {
            // Takes the full shared input plus the counterweight block size, which defaults to 1.0
            // by 1.5.
            ipc = Wall.ToIpcExtra(Wall.ComputeCounterweight(
                input,
                GetDouble(p, "cwWidth", 1.0), GetDouble(p, "cwHeight", 1.5)));
        }
        else if (ContainsAny(method, "semi", "半重力"))
        {
            // Uses the shared input unchanged; no extra keys are read for this variant.
            ipc = Wall.ToIpcExtra(Wall.ComputeSemiGravity(input));
        }
        else
        {
            // 默认：重力式挡墙
            var r = Wall.Compute(input);
            // Only this branch uses the plain ToIpc and not ToIpcExtra.
            ipc = Wall.ToIpc(r);
            // The sketch is built from the same result that is reported, so the drawing matches
            // the numbers. Being non-empty, it replaces any drawOps key in the wrapped dictionary.
            drawOps = Wall.SketchGravity(r);
        }
        // The cast holds because WithStatus always returns a Dictionary<string, object?>. That
        // lets the two traffic keys be added after wrapping.
        var dict = (Dictionary<string, object?>)WithStatus(ipc, drawOps);
        // Reports the catalog's class name when the code was found. Otherwise it echoes the raw
        // request code, so an unknown code is still shown as sent.
        dict["loadCode"] = loadClass?.Name ?? code;
        // Passes the possibly null class through, so the output has this key even when no load
        // class matched.
        dict["trafficLoad"] = TrafficLoadCatalog.ToIpc(loadClass);
        return dict;
    }

    /// <summary>
    /// True when any needle occurs anywhere in value, ignoring case. With no needles it is false. A
    /// null value throws when Contains is called on it.
    /// </summary>
    private static bool ContainsAny(string value, params string[] needles) =>
        needles.Any(n => value.Contains(n, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Flattens an IPC result into a fresh dictionary that callers can extend. Status goes in
    /// first, so a property named "status" on the IPC object would overwrite it.
    /// </summary>
    private static object WithStatus(object ipc, object?[]? drawOpsOverride = null)
    {
        var dict = new Dictionary<string, object?> { ["status"] = "ok" };
        // Copies each public property of the runtime type under its exact name, keeping its
        // casing, with its current value. Nested objects are stored as references, not copied.
        foreach (var prop in ipc.GetType().GetProperties())
            dict[prop.Name] = prop.GetValue(ipc);
        // A null or empty override leaves the copied properties as they are. A non-empty override
        // sets the key "drawOps", replacing a copied value only if it has that exact name.
        if (drawOpsOverride is { Length: > 0 })
            dict["drawOps"] = drawOpsOverride;
        return dict;
    }

    /// <summary>
    /// A missing key returns def. A present number that TryGetDouble cannot represent also returns
    /// def. System.Text.Json throws InvalidOperationException from TryGetDouble when the value is
    /// not a JSON number, for example a quoted "15".
    /// </summary>
    private static double GetDouble(System.Text.Json.JsonElement p, string key, double def)
    {
        // TryGetProperty needs p to be a JSON object. The "{}" fallback from Dispatch meets that.
        if (!p.TryGetProperty(key, out var el)) return def;
        return el.TryGetDouble(out var v) ? v : def;
    }

    /// <summary>
    /// Same lookup as GetDouble, but for 32-bit integers. A fractional or out-of-range number falls
    /// back. For example, {"nx":8.5} makes the seepage entry use its default of 21.
    /// </summary>
    private static int GetInt(System.Text.Json.JsonElement p, string key, int def)
    {
        if (!p.TryGetProperty(key, out var el)) return def;
        return el.TryGetInt32(out var v) ? v : def;
    }

    /// <summary>
    /// Unlike the numeric readers, this checks the value kind first. A number, boolean, null or
    /// object under the key yields def and does not throw.
    /// </summary>
    private static string GetString(System.Text.Json.JsonElement p, string key, string def)
    {
        if (!p.TryGetProperty(key, out var el) || el.ValueKind != System.Text.Json.JsonValueKind.String) return def;
        // GetString returns null only for a JSON null, which the kind check above has already
        // excluded. The null fallback is kept anyway.
        return el.GetString() ?? def;
    }

    /// <summary>
    /// One catalog row. Id is the short key, CommandName is what Dispatch and FindByCommand match,
    /// and DefaultParams is sample JSON for callers. Compute receives the params object and returns
    /// the wrapped result, which is normally the dictionary from WithStatus.
    /// </summary>
    public sealed record Entry(
        string Id,
        string Track,
        string Title,
        string CommandName,
        string DefaultParams,
        Func<System.Text.Json.JsonElement, object> Compute);
}
