/*
 * Estimates settlement of a soft layer under vacuum preloading with radial drainage. It validates
 * inputs, derives a time factor from drain spacing, gets the degree of consolidation from
 * SoftSoilConsolidationService, and scales a compression estimate by it. Compute also builds a
 * text report and a sketch. ToIpc rounds the numbers for transport.
 */
using QuateNo.Core.Drawing;
using QuateNo.Core.Services.Rc;

namespace QuateNo.Core.Services.Geo;

/// <summary>真空预压径向排水固结（构造图口径，非理正地基处理全模块）。</summary>
public sealed class VacuumPreloadService
{
    public sealed record Input(
        double Thickness = 10.0,
        double VacuumKPa = 80.0,
        double TimeDays = 90.0,
        double Mv = 0.25,
        double Ch = 0.02,
        double DrainSpacing = 1.2);

    public sealed record Result(double TimeFactor, double Degree, double Settlement, string ReportText, object[] DrawOps);

    public Result Compute(Input input = null)
    {
        // A null argument means the default Input (10 m, 80 kPa, 90 days).
        input ??= new Input();
        var H = RequirePositive(input.Thickness, nameof(input.Thickness));
        var p = RequirePositive(input.VacuumKPa, nameof(input.VacuumKPa));
        // Negative time is clamped to 0 instead of rejected; every other input must be positive.
        var t = Math.Max(0, input.TimeDays);
        var Mv = RequirePositive(input.Mv, nameof(input.Mv));
        var ch = RequirePositive(input.Ch, nameof(input.Ch));
        var s = RequirePositive(input.DrainSpacing, nameof(input.DrainSpacing));
        var de = 1.05 * s;
        // With the defaults, de = 1.26 m and Tv = 0.02 × 90 / 1.5876 ≈ 1.134.
        var tv = ch * t / (de * de);
        var U = SoftSoilConsolidationService.DegreeOfConsolidation(tv);
        // Final compression Mv/1000 × p × H, scaled by U; the defaults give 0.25/1000 × 80 × 10 =
        // 0.2 m times U.
        var settlement = Mv / 1000.0 * p * H * U;
        var report = $"真空预压计算书（径向排水，非理正地基处理全模块）\n" +
                     $"H={H:0.###} m，p={p:0.###} kPa，t={t:0.###} d，de=1.05s={de:0.###} m\n" +
                     $"Ch={ch:0.###} m²/d，Tv={tv:0.###}，U={U:0.###}，s={settlement:0.###} m";
        // The sketch is an 8-wide box of height H, with a horizontal line at H(1−U), which is at
        // the top when U = 0 and at the bottom when U = 1.
        var drawOps = DrawOpsBuilder.StructureRebarSketch(
            "真空预压",
            [new[] { 0.0, 0, 0 }, new[] { 8.0, 0, 0 }, new[] { 8.0, H, 0 }, new[] { 0.0, H, 0 }, new[] { 0.0, 0, 0 }],
            [[0.0, H * (1 - U), 0.0], [8.0, H * (1 - U), 0.0]],
            new[] { $"U={U:0.##}", $"s={settlement:0.###}m", $"p={p:0.#}kPa" });
        return new Result(tv, U, settlement, report, drawOps);
    }

    public Result ComputeTypical() => Compute();

    public object ToIpc(Result r) => new
    {
        method = "vacuum-radial",
        timeFactor = RcFlexure.Round(r.TimeFactor),
        degree = RcFlexure.Round(r.Degree),
        settlement = RcFlexure.Round(r.Settlement),
        reportText = r.ReportText,
        drawOps = r.DrawOps,
    };

    /// <summary>
    /// Only zero and negatives throw; NaN passes, since the comparison is false for it.
    /// </summary>
    private static double RequirePositive(double v, string name)
    {
        if (v <= 0)
            throw new ArgumentOutOfRangeException(name, "须为正。");
        return v;
    }
}
