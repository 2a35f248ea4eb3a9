/*
 * Sizes the reinforcement of a single-cell rectangular box culvert and packages the result for the
 * IPC layer. Compute validates the input, derives top-slab, bottom-slab and wall moments per metre
 * run, hands each to RcFlexure.Member, then builds the report text and drawing operations into a
 * Result. ToIpc and ToIpcMulti only project an existing Result into anonymous payloads, so Compute
 * or ComputeTypical must run first. CulvertBars supplies the bar lines for the drawing.
 */
using System.Collections.Generic;
using System.Linq;
using QuateNo.Core.Drawing;
using QuateNo.Core.Services.Rc;

namespace QuateNo.Core.Services.Culvert;

/// <summary>单孔矩形箱涵配筋计算 + 平面/断面配筋图（<c>box-culvert-rc</c>）。</summary>
public sealed class CulvertStructureService
{
    public Result Compute(Input input)
    {
        var l0 = RequirePositive(input.InnerWidth, nameof(input.InnerWidth));
        var h = RequirePositive(input.InnerHeight, nameof(input.InnerHeight));
        var t = RequirePositive(input.Thickness, nameof(input.Thickness));
        // A negative fill depth is clamped to zero rather than rejected, while width, height and
        // thickness must be strictly positive.
        var cover = System.Math.Max(0, input.Cover);

        var phi = input.FrictionAngleDeg * System.Math.PI / 180.0;
        // Rankine active coefficient tan²(45° − φ/2); the default φ = 30° gives Ka ≈ 0.333. The
        // angle itself is not range-checked.
        var ka = System.Math.Pow(System.Math.Tan(System.Math.PI / 4 - phi / 2), 2);
        // 顶板（板自重 + 填土 + 活载）
        var qTop = input.SoilUnitWeight * cover + System.Math.Max(0, input.LiveLoad) + input.ConcreteUnitWeight * t;
        // Fixed-end moment q·l0²/12. In the typical case q = 18·3 + 10 + 24·0.3 = 71.2 kPa and l0
        // = 2, so M ≈ 23.73 kN·m/m.
        var mTop = qTop * l0 * l0 / 12.0;
        // 底板（板自重 + 活载 + 板上土重）
        var qBottom = (qTop + input.ConcreteUnitWeight * t) * l0 * l0 / 12.0;
        // 边墙（Ka × 平均土压，按侧向均布近似）
        var qWall = ka * (input.SoilUnitWeight * (cover + h * 0.5) + System.Math.Max(0, input.LiveLoad));
        // Soil pressure is taken at mid-height of the cell; typical case Ka·(18·4 + 10) ≈ 27.33
        // kPa, giving M ≈ 9.11 kN·m/m with h = 2.
        var mWall = qWall * h * h / 12.0;

        var topPart = RcFlexure.Member("箱涵顶板", mTop, 1.0, t, l0);
        var bottomPart = RcFlexure.Member("箱涵底板", qBottom, 1.0, t, l0);
        var wallPart = RcFlexure.Member("箱涵边墙", mWall, 1.0, t, 2 * h);
        // The order top, bottom, wall carries through to the report total, the drawing marks and
        // the IPC rebar list.
        var parts = new[] { topPart, bottomPart, wallPart };

        var report =
            $"单孔箱涵计算书（固端板，C30/{"HRB400"}）\n" +
            $"净宽 {l0:0.###} m，净高 {h:0.###} m，壁厚 {t:0.###} m，填土 {cover:0.###} m，Ka={ka:0.000}\n" +
            $"顶板均布 q={qTop:0.###} kPa，M={mTop:0.###} kN·m/m\n" +
            $"顶板 {topPart.Layout.Spec}；底板 {bottomPart.Layout.Spec}；边墙 {wallPart.Layout.Spec}\n" +
            $"钢筋用量约 {parts.Sum(m => m.WeightKg):0.###} kg/m（延米）";

        // Outer dimensions add one thickness on each side, and the drawing origin is the outer
        // bottom-left corner.
        var outerW = l0 + 2 * t;
        var outerH = h + 2 * t;
        // Closed rectangle: the first point is repeated at the end.
        var elev = new[] { new[] { 0.0, 0.0, 0.0 }, new[] { outerW, 0.0, 0.0 }, new[] { outerW, outerH, 0.0 }, new[] { 0.0, outerH, 0.0 }, new[] { 0.0, 0.0, 0.0 } };
        var bars = CulvertBars(l0, h, t);
        var marks = parts.Select(m => $"{m.Name} {m.Layout.Spec} {m.WeightKg:0.#}kg").ToArray();
        // The section outline uses twice the outer width but the same height.
        var sectionOutline = new[] { new[] { 0.0, 0.0, 0.0 }, new[] { outerW * 2, 0.0, 0.0 }, new[] { outerW * 2, outerH, 0.0 }, new[] { 0.0, outerH, 0.0 }, new[] { 0.0, 0.0, 0.0 } };
        var ops = DrawOpsBuilder.StructureDetail(
            "箱涵配筋",
            elev,
            bars,
            marks,
            sectionOutline,
            null,
            new[] { $"B={outerW:0.##}m", $"H={outerH:0.##}m", $"壁厚 t={t:0.##}m", $"覆土 {cover:0.##}m", $"保护层 {40.0:0}mm" },
            new[] { topPart.Layout.Spec, bottomPart.Layout.Spec, wallPart.Layout.Spec, wallPart.Layout.Spec },
            true);

        return new Result(l0, h, cover, t, qTop, topPart, bottomPart, wallPart, parts, report, ops);
    }

    /// <summary>多孔箱涵 IPC（<c>box-culvert-multi</c>）。</summary>
    public object ToIpcMulti(Result cell, int cells)
    {
        // Cell count is clamped to 1–12; steel weight scales linearly with it, while the report
        // and drawing are reused from the single-cell result.
        var n = System.Math.Clamp(cells, 1, 12);
        var weight = cell.Materials.Sum(m => m.WeightKg) * n;
        return new
        {
            method = "box-culvert-multi",
            cellCount = n,
            innerWidth = RcFlexure.Round(cell.InnerWidth),
            innerHeight = RcFlexure.Round(cell.InnerHeight),
            steelWeightKg = RcFlexure.Round(weight),
            reportText = $"多孔箱涵（{n} 孔并排固端板）\n" + cell.ReportText,
            drawOps = cell.DrawOps
        };
    }

    public Result ComputeTypical() => Compute(new Input(
        InnerWidth: 2.0, InnerHeight: 2.0, Cover: 3.0, Thickness: 0.30,
        SoilUnitWeight: 18.0, LiveLoad: 10.0));

    /// <summary>
    /// Lengths and weights pass through RcFlexure.Round, and the grade is the fixed string HRB400,
    /// matching the report header.
    /// </summary>
    public object ToIpc(Result r) => new
    {
        method = "box-culvert-rc",
        innerWidth = RcFlexure.Round(r.InnerWidth),
        innerHeight = RcFlexure.Round(r.InnerHeight),
        cover = RcFlexure.Round(r.Cover),
        thickness = RcFlexure.Round(r.Thickness),
        topLoad = RcFlexure.Round(r.TopLoad),
        rebar = r.Materials.Select(m => new
        {
            name = m.Name,
            spec = m.Layout.Spec,
            grade = "HRB400",
            asReqMm2 = RcFlexure.Round(m.AsReqMm2),
            weightKg = RcFlexure.Round(m.WeightKg)
        }),
        steelWeightKg = RcFlexure.Round(r.Materials.Sum(m => m.WeightKg)),
        reportText = r.ReportText,
        drawOps = r.DrawOps
    };

    private static IReadOnlyList<double[][]> CulvertBars(double b, double h, double t)
    {
        // Every bar sits 0.45t in from the outer face of its member; with t = 0.3, b = 2 and h = 2
        // the coordinates come to 0.135 and 2.465 on both axes.
        var inS = t * 0.45;
        var inE = t + b + t * 0.55;
        var topInY = t + h + t * 0.55;
        var botInY = t * 0.45;
        return new[]
        {
            // Ⅰ 顶板
            new[] { new[] { t, topInY, 0.0 }, new[] { t + b, topInY, 0.0 } },
            // Ⅱ 底板
            new[] { new[] { t, botInY, 0.0 }, new[] { t + b, botInY, 0.0 } },
            // Ⅲ 左墙
            new[] { new[] { inS, t, 0.0 }, new[] { inS, t + h, 0.0 } },
            // Ⅳ 右墙
            new[] { new[] { inE, t, 0.0 }, new[] { inE, t + h, 0.0 } },
        };
    }

    private static double RequirePositive(double v, string name)
    {
        // Zero is rejected as well as negatives, and the exception carries the input's property
        // name.
        if (v <= 0) throw new System.ArgumentOutOfRangeException(name, "须为正。");
        return v;
    }

    /// <summary>箱涵构件输入。</summary>
    /// <param name="InnerWidth">净宽 l0（内壁之间，m）。</param>
    /// <param name="InnerHeight">净高 h（m）。</param>
    /// <param name="Cover">顶板上方填土（m），计活载/填土均布。</param>
    /// <param name="Thickness">壁厚（板/墙，m）。</param>
    /// <param name="SoilUnitWeight">填土容重（kN/m³）。</param>
    /// <param name="LiveLoad">顶板活载（kPa）。</param>
    /// <param name="ConcreteUnitWeight">钢筋混凝土容重（kN/m³）。</param>
    /// <param name="FrictionAngleDeg">土内摩擦角（°）。</param>
    public sealed record Input(
        double InnerWidth,
        double InnerHeight,
        double Cover = 3.0,
        double Thickness = 0.30,
        double SoilUnitWeight = 18.0,
        double LiveLoad = 10.0,
        double ConcreteUnitWeight = 24.0,
        double FrictionAngleDeg = 30.0);

    /// <summary>箱涵计算结果。</summary>
    public sealed record Result(
        double InnerWidth,
        double InnerHeight,
        double Cover,
        double Thickness,
        double TopLoad,
        RcFlexure.MemberRebar TopSlab,
        RcFlexure.MemberRebar BottomSlab,
        RcFlexure.MemberRebar Wall,
        IReadOnlyList<RcFlexure.MemberRebar> Materials,
        string ReportText,
        object[] DrawOps);
}
