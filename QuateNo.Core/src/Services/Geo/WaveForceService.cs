/*
 * Estimates wave action on a sloped front. It finds the wavelength at the given depth, then the
 * Iribarren number and the run-up. A simplified peak pressure and a force per metre width follow.
 * Compute also returns a report and a sketch, and ToIpc rounds the numbers for transport.
 */
using QuateNo.Core.Drawing;
using QuateNo.Core.Services.Rc;

namespace QuateNo.Core.Services.Geo;

/// <summary>波浪力（构造图口径）：线性弥散关系近似 + Hunt 爬高 + 简化波压（非理正全模块）。</summary>
public sealed class WaveForceService
{
    public const double Gravity = 9.81;
    /// <summary>
    /// Unit weight in kN/m³ equals g numerically because water density is taken as 1 t/m³.
    /// </summary>
    public const double WaterUnitWeight = 9.81;

    public sealed record Input(double WaveHeight, double Period = 6.0, double FrontSlope = 0.5, double Depth = 8.0);

    public sealed record Result(
        double WaveLength,
        double Iribarren,
        double Runup,
        double Pressure,
        double Force,
        string ReportText,
        object[] DrawOps);

    public Result Compute(Input input)
    {
        var h = RequirePositive(input.WaveHeight, nameof(input.WaveHeight));
        var T = RequirePositive(input.Period, nameof(input.Period));
        var m = RequirePositive(input.FrontSlope, nameof(input.FrontSlope));
        var d = RequirePositive(input.Depth, nameof(input.Depth));
        // Deep-water wavelength gT²/2π; T = 6 s gives L0 ≈ 56.2 m.
        var L0 = Gravity * T * T / (2 * Math.PI);
        // One-step tanh approximation without iteration; for d = 8 m, tanh(0.894) ≈ 0.714 and L ≈
        // 40.1 m. The Max guard keeps the division finite.
        var L = L0 * Math.Tanh(2 * Math.PI * d / Math.Max(L0, 1e-6));
        // ξ = tanα / √(H/L); H = 2 m, L ≈ 40.1 m gives ξ ≈ 0.5 / 0.223 ≈ 2.24.
        var xi = m / Math.Sqrt(h / Math.Max(L, 1e-6));
        // Run-up is Hξ, capped at 3H: 4.48 m against 6 m keeps 4.48 m.
        var R = Math.Min(3 * h, h * xi);
        var pMax = 1.3 * WaterUnitWeight * h;
        // Force per unit width, 0.5 × pmax × (H + R/2); the typical case gives 0.5 × 25.5 × 4.24 ≈
        // 54.1 kN/m.
        var burst = 0.5 * pMax * (h + R * 0.5);
        var report = $"波浪力计算书（Hunt 爬高 + 简化波压）\n" +
                     $"H={h:0.###} m，T={T:0.###} s，坡 tanα={m:0.###}，水深 {d:0.###} m\n" +
                     $"L={L:0.###} m，ξ={xi:0.###}，爬高 R={R:0.###} m\n" +
                     $"pmax={pMax:0.###} kPa，单宽力 F={burst:0.###} kN/m";
        // The sketch is an 8-wide box of height d, with a triangle rising to d + R at its
        // midpoint.
        var drawOps = DrawOpsBuilder.StructureRebarSketch(
            "波浪力",
            [[0.0, 0, 0], [8.0, 0, 0], [8.0, d, 0], [0.0, d, 0], [0.0, 0, 0]],
            [[0.0, d, 0.0], [4.0, d + R, 0.0], [8.0, d, 0.0]],
            new[] { $"R={R:0.##}m", $"F={burst:0.#}kN/m" });
        return new Result(L, xi, R, pMax, burst, report, drawOps);
    }

    /// <summary>
    /// Wave height 2 m with the record defaults T = 6 s, slope 0.5 and depth 8 m.
    /// </summary>
    public Result ComputeTypical() => Compute(new Input(2.0));

    public object ToIpc(Result r) => new
    {
        method = "wave-force",
        waveLength = RcFlexure.Round(r.WaveLength),
        iribarren = RcFlexure.Round(r.Iribarren),
        runup = RcFlexure.Round(r.Runup),
        pressure = RcFlexure.Round(r.Pressure),
        force = RcFlexure.Round(r.Force),
        reportText = r.ReportText,
        drawOps = r.DrawOps,
    };

    /// <summary>
    /// Rejects zero and negatives with the parameter's name; NaN is not caught.
    /// </summary>
    private static double RequirePositive(double v, string name)
    {
        if (v <= 0)
            throw new ArgumentOutOfRangeException(name, "须为正。");
        return v;
    }
}
