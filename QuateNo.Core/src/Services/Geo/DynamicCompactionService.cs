/*
 * Estimates the soil depth improved by dynamic compaction with the Menard formula D = α√(W·H),
 * plus per-blow and per-area impact energy. Compute validates the inputs, derives the three
 * values, formats a text report and builds sketch drawing operations, all returned in one Result.
 * ToIpc then rounds the numeric fields into an anonymous object for transport.
 */
namespace QuateNo.Core.Services.Geo;

using QuateNo.Core.Drawing;
using QuateNo.Core.Services.Rc;

/// <summary>
/// 强夯 — Menard 影响深度估算（有限元动力计算未纳入）。
/// </summary>
public sealed class DynamicCompactionService
{
    public const double MenardAlpha = 0.5;

    /// <param name="RamWeightTon">锤重 W（t）</param>
    /// <param name="DropHeight">落距 H（m）</param>
    /// <param name="Blows">击数 N</param>
    /// <param name="PointArea">夯点面积 A（m²）</param>
    /// <param name="Alpha">Menard 系数，随土质 0.3–0.8（默认 0.5）</param>
    public sealed record Input(
        double RamWeightTon = 15.0,
        double DropHeight = 15.0,
        int Blows = 8,
        double PointArea = 4.0,
        double Alpha = 0.5);

    public sealed record Result(
        double InfluenceDepth,
        double EnergyPerBlow,
        double UnitEnergy,
        string ReportText,
        object[] DrawOps);

    public Result Compute(Input? input = null)
    {
        input ??= new Input();
        double w = RequirePositive(input.RamWeightTon, nameof(input.RamWeightTon));
        double h = RequirePositive(input.DropHeight, nameof(input.DropHeight));
        // Blows is clamped to 1–40 rather than rejected, so 0 becomes 1 and 50 becomes 40.
        int n = Math.Clamp(input.Blows, 1, 40);
        double area = RequirePositive(input.PointArea, nameof(input.PointArea));
        // Zero, negative or tiny Alpha falls back to MenardAlpha instead of throwing.
        double alpha = input.Alpha > 1e-9 ? input.Alpha : MenardAlpha;

        // With the defaults: W·H = 15×15 = 225, so D = 0.5×√225 = 7.5 m, E = 225 t·m and unit
        // energy = 8×225/4 = 450 t·m/m².
        double depth = alpha * Math.Sqrt(w * h);
        double energyPerBlow = w * h;
        double unitEnergy = n * energyPerBlow / area;
        string report = $"强夯计算书（Menard 影响深度，非理正地基处理全模块）\n" +
                        $"W={w:0.###} t，H={h:0.###} m，α={alpha:0.###}，N={n}，A={area:0.###} m²\n" +
                        $"D=α√(WH)={depth:0.###} m，单击能 E={energyPerBlow:0.###} t·m，单位夯击能 {unitEnergy:0.###} t·m/m²";
        // The outline is an 8-wide box of height D, closed by repeating its first point. A single
        // segment at x = 4 rises 0.15·H above it.
        var dr = DrawOpsBuilder.StructureRebarSketch("强夯", new[] {
            new[] { 0.0, 0.0, 0.0 }, new[] { 8.0, 0.0, 0.0 }, new[] { 8.0, depth, 0.0 }, new[] { 0.0, depth, 0.0 }, new[] { 0.0, 0.0, 0.0 } },
            new[] { new[] { new[] { 4.0, depth, 0.0 }, new[] { 4.0, depth + h * 0.15, 0.0 } } },
            new[] { $"D={depth:0.##}m", $"E={energyPerBlow:0.#}t·m", $"N={n}" });
        return new Result(depth, energyPerBlow, unitEnergy, report, dr);
    }

    public Result ComputeTypical() => Compute(null);

    public object ToIpc(Result r) => new {
        method = "dynamic-compaction",
        influenceDepth = RcFlexure.Round(r.InfluenceDepth),
        energyPerBlow = RcFlexure.Round(r.EnergyPerBlow),
        unitEnergy = RcFlexure.Round(r.UnitEnergy),
        reportText = r.ReportText,
        drawOps = r.DrawOps
    };

    /// <summary>
    /// Zero or negative values throw ArgumentOutOfRangeException, naming the offending field.
    /// </summary>
    private static double RequirePositive(double v, string name)
    {
        if (v <= 0) throw new ArgumentOutOfRangeException(name, "须为正。");
        return v;
    }
}
