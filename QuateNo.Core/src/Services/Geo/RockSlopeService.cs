/*
 * Computes the planar-sliding factor of safety of a rock slope per unit width, then builds a text
 * report and a sketch, and packs the result for IPC. Compute derives the wedge weight,
 * sliding-plane area and uplift from Input and compares Fs with MinFs. It then passes triangle
 * points to DrawOpsBuilder. ToIpc rounds selected fields with RcFlexure.Round, and ComputeTypical
 * runs Compute with a 10 m height and the record defaults.
 */
using System;
using QuateNo.Core.Services.Rc;
using QuateNo.Core.Drawing;

namespace QuateNo.Core.Services.Geo;

/// <summary>
/// 《岩土工程》：岩质边坡平面滑动稳定性（已实现）
/// Fs = [c·A + (W·cosα − U)·tanφ] / (W·sinα)。
/// 单位：H[m]，c[kPa]，φ/α[°]，γ[kN/m³]，dip[度]。
/// </summary>
public sealed class RockSlopeService
{
    public const double MinFs = 1.3;

    public sealed record Input(
        double Height,
        double DipDeg = 32.0,
        double FrictionAngleDeg = 38.0,
        double Cohesion = 25.0,
        double UnitWeight = 25.0,
        double UpliftRatio = 0.1);

    public sealed record Result(
        double Weight, double Resisting, double Driving,
        double Fs, bool Ok, string ReportText, object[] DrawOps);

    public Result Compute(Input input)
    {
        double H = RequirePositive(input.Height, "Height");
        double alpha = input.DipDeg * Math.PI / 180.0;
        double phi = input.FrictionAngleDeg * Math.PI / 180.0;
        // Wedge weight is the triangle area 0.5·H·(H/tanα) times γ; e.g. H=10, α=32°, tanα≈0.625,
        // γ=25 gives 0.5·25·100/0.625≈2000 kN/m.
        double w = 0.5 * input.UnitWeight * H * H / Math.Tan(alpha);
        double A = H / Math.Sin(alpha); // 单宽滑面积
        // Uplift is a fraction of W clamped to 0–0.9, so a negative ratio gives zero and anything
        // above 0.9 is capped at 0.9·W.
        double u = Math.Clamp(input.UpliftRatio, 0.0, 0.9) * w;
        double frictionDriving = w * Math.Sin(alpha);
        double numerator = input.Cohesion * A + (w * Math.Cos(alpha) - u) * Math.Tan(phi);
        // A driving force at or below 1e-9 yields infinite Fs instead of dividing by near zero.
        double fs = frictionDriving > 1e-9 ? numerator / frictionDriving : double.PositiveInfinity;
        bool ok = fs >= MinFs;

        var report = $"岩石边坡计算书（平面滑动）\n" +
                    $"坡高 H={H:0.###} m，结构面倾角 {input.DipDeg:0.#}°，c={input.Cohesion:0.###} kPa，φ={input.FrictionAngleDeg:0.#}°\n" +
                    $"W={w:0.###} kN/m，U={u:0.###} kN/m，下滑 {frictionDriving:0.###}，抗滑 {numerator:0.###}\n" +
                    $"Fs={fs:0.###}（≥{MinFs}，{(ok ? "满足" : "不满足")}）";

        // The toe distance closes the triangle (0,0)-(foot,0)-(0,H); the separate segment from
        // (0,H) to the foot draws the sliding plane.
        double slopeFoot = H / Math.Tan(alpha);
        var ops = DrawOpsBuilder.StructureRebarSketch(
            "岩石边坡",
            new[] { new[] { 0.0, 0.0, 0.0 }, new[] { slopeFoot, 0.0, 0.0 }, new[] { 0.0, H, 0.0 }, new[] { 0.0, 0.0, 0.0 } },
            new[] { new[] { new[] { 0.0, H, 0.0 }, new[] { slopeFoot, 0.0, 0.0 } } },
            new[] { $"α={input.DipDeg:0.#}°", $"Fs={fs:0.##}" });

        return new Result(w, numerator, frictionDriving, fs, ok, report, ops);
    }

    public Result ComputeTypical() => Compute(new Input(10.0));

    public object ToIpc(Result r) => new
    {
        method = "rock-plane-slide",
        weight = RcFlexure.Round(r.Weight),
        fs = RcFlexure.Round(r.Fs),
        ok = r.Ok,
        reportText = r.ReportText,
        drawOps = r.DrawOps,
    };

    private static double RequirePositive(double value, string name)
    {
        // Zero or negative height throws before any trigonometry runs.
        if (value <= 0.0) throw new ArgumentOutOfRangeException(name, "须为正。");
        return value;
    }
}
