/*
 * Computes one-dimensional Terzaghi consolidation of a soft layer. Compute validates the inputs,
 * takes the drainage path from the drainage mode, forms the time factor Tv, turns it into an
 * average degree of consolidation with DegreeOfConsolidation, and scales the final settlement by
 * that degree. It returns the numbers, a report text and a sketch. ToIpc rounds them into an
 * anonymous object.
 */
using QuateNo.Core.Drawing;
using QuateNo.Core.Services.Rc;

namespace QuateNo.Core.Services.Geo;

/// <summary>软土一维（太沙基）固结计算书。</summary>
public sealed class SoftSoilConsolidationService
{
    public Result Compute(Input input)
    {
        double H = RequirePositive(input.Thickness, nameof(input.Thickness));
        double c_v = RequirePositive(input.Cv, nameof(input.Cv));
        // A negative time is clamped to zero rather than rejected, which gives Tv=0 and U=0.
        double t = Math.Max(0, input.TimeDays);
        double m_v = RequirePositive(input.Mv, nameof(input.Mv));
        // With double drainage, water leaves through both faces, so the drainage path is half the
        // thickness.
        double hdr = input.DoubleDrain ? H / 2 : H;
        // Typical case: Cv=0.003, t=180, Hdr=5 gives Tv=0.54/25=0.0216.
        double tv = c_v * t / (hdr * hdr);
        double Uz = DegreeOfConsolidation(tv);
        // mv is in MPa⁻¹, so dividing by 1000 gives kPa⁻¹ to match Δσ in kPa. Typical case:
        // 0.00025·80·10·0.166 ≈ 0.033 m.
        double s = (m_v / 1000) * input.StressKPa * H * Uz;

        string text = $"软土一维固结计算书（Terzaghi）\n" +
            $"层厚 H={H:0.###} m，{(input.DoubleDrain ? "双面排水" : "单面排水")} Hdr={hdr:0.###} m\n" +
            $"Cv={c_v:0.###e+0} m²/d，t={t:0.###} d，Tv={tv:0.###}，固结度 U={Uz:0.###}\n" +
            $"mv={m_v:0.###} MPa⁻¹，Δσ={input.StressKPa:0.###} kPa，沉降 s={s:0.###} m";

        // The sketch is an 8 m wide box of height H, with a line at H·(1−U) marking how far
        // consolidation has reached.
        var ops = DrawOpsBuilder.StructureRebarSketch("软土固结",
            [[0, 0, 0], [8, 0, 0], [8, H, 0], [0, H, 0], [0, 0, 0]],
            [new[] { new[] { 0.0, H * (1 - Uz), 0 }, new[] { 8.0, H * (1 - Uz), 0 } }],
            [$"U={Uz:0.##}", $"s={s:0.###}m", $"Tv={tv:0.##}"]);

        return new Result(tv, Uz, s, text, ops);
    }

    public Result ComputeTypical() => Compute(new Input(Thickness: 10, Cv: 0.003,
        TimeDays: 180, Mv: 0.25, StressKPa: 80, DoubleDrain: true));

    /// <summary>固结度 Uz（第一解近似）。</summary>
    public static double DegreeOfConsolidation(double tv)
    {
        // For small Tv the √(4Tv/π) form is used. Above 0.2 it uses the first series term. Both
        // give about 0.505 at 0.2, so the switch is nearly continuous.
        if (tv <= 0) return 0;
        if (tv <= 0.2)
            return Math.Min(1.0, Math.Sqrt(4 * tv / Math.PI));

        double e = Math.Exp(-Math.PI * Math.PI * tv / 4);
        return Math.Clamp(1 - (8 / (Math.PI * Math.PI)) * e, 0, 1);
    }

    public object ToIpc(Result r) => new
    {
        method = "terzaghi-1d",
        timeFactor = RcFlexure.Round(r.TimeFactor),
        degree = RcFlexure.Round(r.Degree),
        settlement = RcFlexure.Round(r.Settlement),
        reportText = r.ReportText,
        drawOps = r.DrawOps,
    };

    private static double RequirePositive(double v, string name)
    {
        if (v <= 0) throw new ArgumentOutOfRangeException(name, "须为正。");
        return v;
    }

    public sealed record Input(double Thickness, double Cv, double TimeDays, double Mv = 0.25,
        double StressKPa = 80, bool DoubleDrain = true);

    public sealed record Result(double TimeFactor, double Degree, double Settlement,
        string ReportText, object[] DrawOps);
}
