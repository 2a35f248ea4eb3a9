/*
 * Checks an open sluice chamber, made of a floor slab and two side piers, for sliding, overturning
 * and base pressure, then sizes the floor and pier reinforcement through RcFlexure. Compute
 * validates the dimensions, clamps the water depths and works out whole-chamber loads and moments.
 * The two MemberRebar results then go into a text report, a DrawOpsBuilder drawing and the Result
 * record. ToIpc flattens a Result into an anonymous object with rounded numbers. The class keeps
 * no state, so each call depends only on its Input.
 */
using QuateNo.Core.Drawing;
using QuateNo.Core.Services.Rc;

namespace QuateNo.Core.Services.Gate;

/// <summary>水闸闸室：抗滑 / 抗倾覆 / 基底应力 + 底板 / 闸墩配筋。</summary>
public sealed class GateStructureService
{
    /// <summary>
    /// Compared with &gt;= to set SlideOk and OverturnOk, and printed as the limits in the report.
    /// </summary>
    public const double MinSlideFs = 1.3;
    public const double MinOverturnFs = 1.5;

    /// <summary>
    /// GateOpening is used as the upstream water depth, and zero or negative means 0.8 ×
    /// ChamberHeight. Only the five dimensions are checked positive; unit weights and friction are
    /// used as given.
    /// </summary>
    public sealed record Input(
        double ChamberWidth, double ChamberHeight, double GateOpening,
        double ChamberLength = 10, double FloorThickness = 0.8,
        double PierThickness = 0.8, double DownstreamDepth = 0.2,
        double ConcreteUnitWeight = 24, double WaterUnitWeight = 9.81,
        double BaseFriction = 0.35);

    /// <summary>
    /// UpstreamDepth is the clamped depth actually used, and Materials lists the floor first, then
    /// the pier.
    /// </summary>
    public sealed record Result(
        double ChamberWidth, double ChamberHeight, double UpstreamDepth,
        double SlideFs, double OverturnFs, double SigmaMax, double SigmaMin,
        bool SlideOk, bool OverturnOk, bool BearingOk,
        RcFlexure.MemberRebar Floor, RcFlexure.MemberRebar Pier,
        IReadOnlyList<RcFlexure.MemberRebar> Materials,
        string ReportText, object[] DrawOps);

    public Result Compute(Input input)
    {
        var bw = RequirePositive(input.ChamberWidth, nameof(input.ChamberWidth));
        var h = RequirePositive(input.ChamberHeight, nameof(input.ChamberHeight));
        var l = RequirePositive(input.ChamberLength, nameof(input.ChamberLength));
        var tf = RequirePositive(input.FloorThickness, nameof(input.FloorThickness));
        var tw = RequirePositive(input.PierThickness, nameof(input.PierThickness));
        // With h = 5, an opening of 0 gives 4, 7 gives 5 and 0.1 gives 0.2. If h < 0.2 the bounds
        // cross and Math.Clamp throws ArgumentException.
        var hu = Math.Clamp(input.GateOpening > 0 ? input.GateOpening : h * 0.8, 0.2, h);
        // Keeping hd at or below hu means hu² − hd² is never negative.
        var hd = Math.Clamp(input.DownstreamDepth, 0, hu);
        var gc = input.ConcreteUnitWeight;
        var gw = input.WaterUnitWeight;

        // bf is the full outer width: the clear width plus both piers.
        var bf = bw + 2 * tw;
        // For bw = 8, tw = 0.8, l = 10, tf = 0.8, h = 5 and gc = 24: bf = 9.6, the floor gives
        // 1843.2 kN and the piers 1920 kN, so G = 3763.2 kN.
        var selfWeight = bf * l * tf * gc + 2 * tw * l * h * gc;  // 底板 + 闸墩
        var gTotal = selfWeight;
        var pU = gw * hu;
        var pD = gw * hd;
        var uplift = 0.5 * (pU + pD) * bf * l;         // 梯形扬压力近似
        // The floor of 1e-6 keeps the sliding ratio and base stresses finite when uplift exceeds
        // weight.
        var netGravity = Math.Max(1e-6, gTotal - uplift);
        // Net hydrostatic thrust acts on the clear width only. With hu = 4, hd = 0.2 and bw = 8
        // this gives 0.5 × 9.81 × 15.96 × 8 ≈ 626.3 kN.
        var ph = 0.5 * gw * (hu * hu - hd * hd) * bw;  // 水平水压力
        // Equal depths give no net thrust, and the factor becomes infinity.
        var slideFs = ph > 1e-9 ? input.BaseFriction * netGravity / ph : double.PositiveInfinity;

        // 抗倾覆：计入下游水深 hd
        var zU = hu + hd > 1e-9 ? (hu * hu + hu * hd + hd * hd) / (3 * (hu + hd)) : hu / 3;
        // Centroid of the trapezoidal uplift diagram, measured from the upstream edge. With pD = 0
        // it is bf/3. With pU = pD it is bf/2, which equals xC.
        var xU = pU + pD > 1e-9 ? bf * (2 * pD + pU) / (3 * (pU + pD)) : bf * 0.5;
        // Weight is taken at mid-width, which holds for the symmetric floor and piers.
        var xC = bf / 2;
        var mStab = gTotal * xC;
        // Moments are taken about the downstream toe, so uplift acts at bf − xU from it.
        var mOver = ph * zU + uplift * (bf - xU);
        // mOver is near zero only with no thrust and no uplift.
        var overturnFs = mOver > 1e-9 ? mStab / mOver : double.PositiveInfinity;

        var area = bf * l;
        // Section modulus of the base rectangle, bf wide and l long, about the axis along the
        // chamber length.
        var wBase = l * bf * bf / 6;
        // The net load's resultant lies (mStab − mOver)/N from the toe; its moment about the base
        // centre is the eccentric moment. q0 divides it by net load to get the eccentricity
        // checked against bf/6.
        var eps = Math.Abs(netGravity * bf / 2 - (mStab - mOver));
        // σ = N/A ± M/W, with eps as the eccentric moment M.
        var sigmaBase = netGravity / area;
        var sigmaMax = sigmaBase + eps / wBase;
        var sigmaMin = sigmaBase - eps / wBase;
        // 核芯条件：|e0| ≤ b/6，且 σmin ≥ 0（无拉应力）
        var q0 = netGravity > 1e-9 ? eps / netGravity : 0;
        // The small tolerances let rounding noise at exactly bf/6 or σmin = 0 pass.
        var bearingOk = q0 <= bf / 6 + 1e-9 && sigmaMin >= -1e-3;

        // 配筋
        var floorMoment = (gc * tf + gw * hu) * bw * bw / 8;
        // floorMoment treats the floor as a simple span bw under slab weight plus upstream water
        // pressure, giving qL²/8. With the example values it is (19.2 + 39.24) × 64 / 8 ≈ 467.5.
        var floor = RcFlexure.Member("闸室底板", floorMoment, 1, tf, l * bw);
        // The pier is taken as a unit-width cantilever under a triangular water load, giving
        // γhu³/6. For hu = 4 that is about 104.6.
        var pierMoment = gw * hu * hu * hu / 6;
        var pier = RcFlexure.Member("闸墩竖筋", pierMoment, 1, tw, 2 * l * h);

        var slideOk = slideFs >= MinSlideFs;
        var overturnOk = overturnFs >= MinOverturnFs;
        // This order fixes the row order in the drawing table, the IPC rebar list and the weight
        // sum.
        var materials = new[] { floor, pier };
        var report = FormatReport(bw, h, l, hu, hd, gTotal, uplift, ph, slideFs, overturnFs,
            sigmaMax, sigmaMin, slideOk, overturnOk, bearingOk, floor, pier);
        // The pier spec is passed twice to match the two pier bars from GateBars, which follow the
        // floor bar.
        var ops = DrawOpsBuilder.StructureDetail(
            "水闸闸室",
            GateOutline(bf, h, tf, tw),
            GateBars(bf, h, tf, tw),
            TableLines(materials),
            new[] { new[] { 0.0, 0, 0 }, new[] { bf, 0, 0 }, new[] { bf, tf + h, 0 }, new[] { 0.0, tf + h, 0 }, new[] { 0.0, 0, 0 } },
            null,
            new[] { $"B={bf:0.##}m", $"H={h:0.##}m", $"底板 t={tf:0.##}m", $"保护层 40mm" },
            new[] { floor.Layout.Spec, pier.Layout.Spec, pier.Layout.Spec },
            true).ToArray<object>();
        return new Result(bw, h, hu, slideFs, overturnFs, sigmaMax, sigmaMin, slideOk, overturnOk, bearingOk,
            floor, pier, materials, report, ops);
    }

    /// <summary>
    /// Every other Input field takes its default.
    /// </summary>
    public Result ComputeFromParams(double chamberWidth, double chamberHeight, double gateOpening)
        => Compute(new Input(chamberWidth, chamberHeight, gateOpening));

    /// <summary>
    /// Numbers are rounded by RcFlexure.Round, and steelWeightKg sums WeightKg over all Materials.
    /// </summary>
    public object ToIpc(Result r) => new
    {
        method = "sluice-chamber-rc",
        chamberWidth = RcFlexure.Round(r.ChamberWidth),
        chamberHeight = RcFlexure.Round(r.ChamberHeight),
        upstreamDepth = RcFlexure.Round(r.UpstreamDepth),
        slideFs = RcFlexure.Round(r.SlideFs),
        overturnFs = RcFlexure.Round(r.OverturnFs),
        sigmaMax = RcFlexure.Round(r.SigmaMax),
        sigmaMin = RcFlexure.Round(r.SigmaMin),
        slideOk = r.SlideOk,
        overturnOk = r.OverturnOk,
        bearingOk = r.BearingOk,
        rebar = r.Materials.Select(ToRow),
        steelWeightKg = RcFlexure.Round(r.Materials.Sum(m => m.WeightKg)),
        reportText = r.ReportText,
        drawOps = r.DrawOps,
    };

    /// <summary>
    /// The grade is fixed text and is not read from the member.
    /// </summary>
    static object ToRow(RcFlexure.MemberRebar m) => new
    {
        name = m.Name,
        spec = m.Layout.Spec,
        grade = "HRB400",
        asReqMm2 = RcFlexure.Round(m.AsReqMm2),
        weightKg = RcFlexure.Round(m.WeightKg),
    };

    /// <summary>
    /// The limits in the text come from the class constants, so the report and the checks stay in
    /// step.
    /// </summary>
    static string FormatReport(double b, double h, double l, double hu, double hd, double g, double u, double ph,
        double slideFs, double overturnFs, double sMax, double sMin,
        bool slideOk, bool overturnOk, bool bearingOk, RcFlexure.MemberRebar floor, RcFlexure.MemberRebar pier) =>
        $"水闸闸室计算书（开敞式，正常挡水，C30/HRB400）\n" +
        $"闸室宽 B={b:0.###} m，高 H={h:0.###} m，长 L={l:0.###} m，上游水深 {hu:0.###} m，下游 {hd:0.###} m\n" +
        $"自重 G={g:0.###} kN，扬压力 U={u:0.###} kN，水平水压力 P={ph:0.###} kN\n" +
        $"抗滑 Fs={slideFs:0.###}（≥{GateStructureService.MinSlideFs}，{(slideOk ? "满足" : "不满足")}）\n" +
        $"抗倾覆 Fs={overturnFs:0.###}（≥{GateStructureService.MinOverturnFs}，{(overturnOk ? "满足" : "不满足")}）\n" +
        $"σmax={sMax:0.###} kPa，σmin={sMin:0.###} kPa，核芯 {(bearingOk ? "满足" : "不满足")}\n" +
        $"底板 {floor.Layout.Spec}，As={floor.AsReqMm2:0} mm²/m；闸墩 {pier.Layout.Spec}，As={pier.AsReqMm2:0} mm²/m\n" +
        $"钢筋用量约 {floor.WeightKg + pier.WeightKg:0.###} kg（估算）";

    /// <summary>
    /// A closed section outline: the outer right edge, down the inner face of the right pier,
    /// across the floor top, then up the left pier and back to the origin.
    /// </summary>
    static double[][] GateOutline(double bf, double h, double tf, double tw) => new[]
    {
        new[] { 0.0, 0, 0 },
        new[] { bf, 0, 0 },
        new[] { bf, tf + h, 0 },
        new[] { bf - tw, tf + h, 0 },
        new[] { bf - tw, tf, 0 },
        new[] { tw, tf, 0 },
        new[] { tw, tf + h, 0 },
        new[] { 0.0, tf + h, 0 },
        new[] { 0.0, 0, 0 },
    };

    static IReadOnlyList<double[][]> GateBars(double bf, double h, double tf, double tw)
    {
        // The floor bar sits 0.35 tf above the base between the inner pier faces. Each pier bar is
        // 0.45 tw in from its outer face and stops 0.2 m short of both ends.
        var fy = tf * 0.35;
        return new[]
        {
            new[] { new[] { tw, fy, 0 }, new[] { bf - tw, fy, 0 } },
            new[] { new[] { tw * 0.45, tf + 0.2, 0 }, new[] { tw * 0.45, tf + h - 0.2, 0 } },
            new[] { new[] { bf - tw * 0.45, tf + 0.2, 0 }, new[] { bf - tw * 0.45, tf + h - 0.2, 0 } },
        };
    }

    /// <summary>
    /// One label per member: name, spec and weight to one decimal.
    /// </summary>
    static IReadOnlyList<string> TableLines(IReadOnlyList<RcFlexure.MemberRebar> rows) =>
        rows.Select(m => $"{m.Name} {m.Layout.Spec} {m.WeightKg:0.#}kg").ToArray();

    static double RequirePositive(double v, string name)
    {
        // Zero and negative values are rejected, with the parameter name attached.
        if (v <= 0) throw new ArgumentOutOfRangeException(name, "须为正。");
        return v;
    }
}
