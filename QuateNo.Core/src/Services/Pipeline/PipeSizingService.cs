/*
 * Picks a commercial pipe diameter for a discharge and computes its Darcy-Weisbach head loss.
 * Compute validates the inputs and derives the diameter needed at the design velocity. It then
 * takes the first DN that is at least that large and keeps velocity within the maximum, and builds
 * a report and sketch. ToIpc rounds that Result into an anonymous object.
 */
using QuateNo.Core.Drawing;
using QuateNo.Core.Services.Rc;

namespace QuateNo.Core.Services.Pipeline;

/// <summary>
/// Darcy-Weisbach 管径选型（商业 DN）。
/// </summary>
public sealed class PipeSizingService
{
    public const double Gravity = 9.81;
    public const double FrictionFactor = 0.02;

    /// <summary>商业直径（mm）。</summary>
    public static readonly int[] CommercialDnMm = { 100, 150, 200, 250, 300, 350, 400, 450, 500, 600, 800 };

    public sealed record Input(
        double Discharge = 0.08,
        double Length = 200,
        double DesignVelocity = 1.2,
        double MaxVelocity = 1.8);

    public sealed record Result(
        int DnMm,
        double Diameter,
        double Velocity,
        double HeadLoss,
        double HydraulicGradient,
        string ReportText,
        object[] DrawOps);

    public Result Compute(Input? input = null)
    {
        input ??= new Input();
        double q = RequirePositive(input.Discharge, nameof(input.Discharge));
        double length = RequirePositive(input.Length, nameof(input.Length));
        double vDesign = RequirePositive(input.DesignVelocity, nameof(input.DesignVelocity));
        double vMax = RequirePositive(input.MaxVelocity, nameof(input.MaxVelocity));

        // Solves Q = v·πD²/4 for D. With the defaults Q=0.08 and v=1.2, D = sqrt(0.32/(π·1.2)) ≈
        // 0.291 m.
        double dRaw = Math.Sqrt(4.0 * q / (Math.PI * vDesign));

        // When no DN meets both conditions, the largest size, DN800, is kept, and its velocity may
        // then exceed vMax.
        int dnSelected = CommercialDnMm[^1];
        foreach (var dn in CommercialDnMm)
        {
            double diameterM = dn / 1000.0;
            double areaM2 = Math.PI * diameterM * diameterM / 4.0;
            double v = q / areaM2;
            // The 1e-9 tolerance keeps a DN exactly equal to dRaw eligible. With the defaults,
            // DN250 is under 0.291 m, and DN300 gives v ≈ 1.13 m/s ≤ 1.8, so DN300 is chosen.
            if (diameterM + 1e-9 >= dRaw && v <= vMax)
            {
                dnSelected = dn;
                break;
            }
        }

        double diameterFinal = dnSelected / 1000.0;
        double areaFinal = Math.PI * diameterFinal * diameterFinal / 4.0;
        double velocityFinal = q / areaFinal;
        // hf = f·L·v²/(2gD). With the defaults, 0.02·200·1.1318²/(2·9.81·0.3) ≈ 0.87 m, and i ≈
        // 0.00435.
        double headLoss = FrictionFactor * length * velocityFinal * velocityFinal / (2.0 * Gravity * diameterFinal);
        double gradient = headLoss / length;

        string report = $"管径选型计算书（商业 DN，Darcy-Weisbach，非远盛管网内核）\n"
                        + $"Q={q:0.####} m³/s，L={length:0.###} m，v设计={vDesign:0.###} m/s，vmax={vMax:0.###} m/s\n"
                        + $"计算管径 {dRaw * 1000:0} mm，选用 DN{dnSelected}，v={velocityFinal:0.###} m/s\n"
                        + $"hf={headLoss:0.###} m，i={gradient:0.######}";

        // The outline is a fixed 20×4 rectangle with a centreline at y=2, whatever DN is chosen.
        // Only the labels change with the result.
        var ops = DrawOpsBuilder.StructureRebarSketch(
            "管径选型",
            new[] { new double[] { 0, 0, 0 }, new double[] { 20, 0, 0 }, new double[] { 20, 4, 0 }, new double[] { 0, 4, 0 }, new double[] { 0, 0, 0 } },
            new List<double[]> { new[] { 0.0, 2.0, 0 }, new[] { 20.0, 2.0, 0 } },
            new List<string> { $"DN{dnSelected}", $"v={velocityFinal:0.##}m/s", $"hf={headLoss:0.##}m" });

        return new Result(dnSelected, diameterFinal, velocityFinal, headLoss, gradient, report, ops);
    }

    public Result ComputeTypical() => Compute();

    public object ToIpc(Result r) => new
    {
        method = "pipe-sizing",
        dnMm = r.DnMm,
        diameter = RcFlexure.Round(r.Diameter),
        velocity = RcFlexure.Round(r.Velocity),
        headLoss = RcFlexure.Round(r.HeadLoss),
        hydraulicGradient = RcFlexure.Round(r.HydraulicGradient),
        reportText = r.ReportText,
        drawOps = r.DrawOps
    };

    /// <summary>
    /// Rejecting zero and negative values also keeps the diameter, velocity and gradient divisions
    /// away from division by zero.
    /// </summary>
    private static double RequirePositive(double v, string name)
    {
        if (v <= 0) throw new ArgumentOutOfRangeException(name, "须为正。");
        return v;
    }
}
