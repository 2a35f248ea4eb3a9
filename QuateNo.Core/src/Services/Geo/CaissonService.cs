/*
 * Checks whether a circular caisson can sink under its own weight. Compute validates the three
 * dimensions, derives the ring wall area, self-weight, side friction and tip resistance, and forms
 * the ratio W/R. It also builds a text report and an outline sketch, and ToIpc rounds the numeric
 * fields into an anonymous object. ComputeTypical runs the default 8 m × 12 m case.
 */
using QuateNo.Core.Drawing;
using QuateNo.Core.Services.Rc;

namespace QuateNo.Core.Services.Geo;

/// <summary>
/// 沉井下沉计算（极简）：自重 vs 侧阻 + 刃脚端阻。
/// </summary>
public sealed class CaissonService
{
    public sealed record Input(
        double OuterDiameter,     // 外径 D (m)
        double Height             = 12,  // 井壁高度 (m)
        double WallThickness      = 0.8,  // 井壁厚 (m)
        double ConcreteUnitWeight = 24,  // 混凝土重度 (kN/m³)
        double SoilUnitWeight     = 18,  // 土重度 (kN/m³)
        double Friction           = 0.3, // 井壁-土摩擦系数
        double TipResistance      = 200);// 刃脚端阻 (kPa)

    public sealed record Result(
        double Weight,        // 自重 (kN)
        double SideFriction,  // 侧摩阻 (kN)
        double TipForce,      // 刃脚端阻 (kN)
        double SinkRatio,     // 下沉比 W/R
        bool CanSink,
        string ReportText,
        object[] DrawOps);

    public Result Compute(Input input)
    {
        var d = RequirePositive(input.OuterDiameter, nameof(input.OuterDiameter));
        var h = RequirePositive(input.Height, nameof(input.Height));
        var t = RequirePositive(input.WallThickness, nameof(input.WallThickness));

        // 简化：井壁截面积 = π(D² − (D−2t)²)/4
        var inner = Math.Max(0.2, d - 2 * t);
        var wallArea = Math.PI / 4 * (d * d - inner * inner);
        var weight   = wallArea * h * input.ConcreteUnitWeight;

        // Averages a triangular earth pressure to 0.5·γ·h, applies it over the whole shaft surface
        // πDh, and scales by the friction coefficient.
        var sideArea = input.Friction * 0.5 * input.SoilUnitWeight * h *
                       (Math.PI * d * h);            // 分摊侧面
        // 刃脚端阻：端阻 × 井壁环形截面积
        var tip      = input.TipResistance * wallArea;
        var resist   = sideArea + tip;

        // When resistance is about zero, the ratio becomes infinite and the caisson counts as able
        // to sink.
        var ratio  = resist > 1e-9 ? weight / resist : double.PositiveInfinity;
        var canSink= ratio >= 1.0;

        var text = $"沉井下沉计算书（自重 vs 侧阻+刃脚）\n" +
                   $"D={d:0.###} m，H={h:0.###} m，壁厚 {t:0.###} m\n" +
                   $"自重 W={weight:0.###} kN，侧阻 {sideArea:0.###} kN，端阻 {tip:0.###} kN\n" +
                   $"下沉比 W/R={ratio:0.###}（{(canSink ? "可下沉" : "偏轻，需配重或减阻")}）";

        // The outer ring uses 20 segments and the inner ring 16.
        var ops = DrawOpsBuilder.StructureRebarSketch(
            "沉井", Circle(d / 2, 20), new[] { Circle(inner / 2, 16) },
            new[] { $"W={weight:0.#}kN", $"W/R={ratio:0.##}" });
        return new Result(weight, sideArea, tip, ratio, canSink, text, ops);
    }

    public Result ComputeTypical() =>
        Compute(new Input(OuterDiameter: 8, Height: 12, WallThickness: 0.8));

    public object ToIpc(Result r) => new
    {
        type = "caisson-sink",
        weight = RcFlexure.Round(r.Weight),
        sideFriction = RcFlexure.Round(r.SideFriction),
        tipForce = RcFlexure.Round(r.TipForce),
        sinkRatio = RcFlexure.Round(r.SinkRatio),
        canSink = r.CanSink,
        reportText = r.ReportText,
        drawOps = r.DrawOps,
    };

    /// <summary>
    /// Returns n+1 points, with the last repeating the first to close the loop; z is always 0.
    /// </summary>
    private static double[][] Circle(double radius, int n)
    {
        var p = new double[n + 1][];
        for (var i = 0; i <= n; i++)
        {
            var a = 2 * Math.PI * i / n;
            p[i] = new[] { radius * Math.Cos(a), radius * Math.Sin(a), 0 };
        }
        return p;
    }

    private static double RequirePositive(double v, string name)
    {
        // Only the three dimensions pass through here; unit weights, friction and tip resistance
        // are not checked.
        if (v <= 0) throw new ArgumentOutOfRangeException(name, "须为正。");
        return v;
    }
}
