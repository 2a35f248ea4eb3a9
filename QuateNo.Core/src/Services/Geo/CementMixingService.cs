/*
 * Validates cement-soil mixing column inputs and derives the area replacement ratio. It then mixes
 * column and soil strength and modulus by that ratio to get composite bearing capacity, composite
 * modulus and a one-layer settlement. Compute also builds a text report and a sketch, and ToIpc
 * rounds the numbers for transfer.
 */
using QuateNo.Core.Drawing;
using QuateNo.Core.Services.Rc;

namespace QuateNo.Core.Services.Geo;

/// <summary>
/// 水泥土搅拌桩（方形置换率近似）：复合地基承载力、压缩模量与沉降估算。
/// 与理正《地基处理》全模块不完全一致。
/// </summary>
public sealed class CementMixingService
{
    public sealed record Input(
        double Diameter = 0.6,
        double Spacing = 1.2,
        double UnconfinedMPa = 1.2,
        double SoilBearing = 90.0,
        double ColumnModulus = 120.0,
        double SoilModulus = 6.0,
        double LayerThickness = 8.0,
        double AdditionalStress = 80.0);
    public const double StrengthFactor = 0.33;

    public sealed record Result(
        double ReplacementRatio,
        double PileBearing,
        double CompositeBearing,
        double CompositeModulus,
        double Settlement,
        string ReportText,
        object[] DrawOps);

    public Result Compute(Input? input = null)
    {
        input ??= new Input();
        var d = RequirePositive(input.Diameter, nameof(Input.Diameter));
        var s = RequirePositive(input.Spacing, nameof(Input.Spacing));
        // The strength is entered in MPa and converted to kPa so fpk shares units with the soil
        // bearing value; for example 1.2 MPa becomes 1200 kPa.
        var fcuK = RequirePositive(input.UnconfinedMPa, nameof(Input.UnconfinedMPa)) * 1000.0;
        var fsk = RequirePositive(input.SoilBearing, nameof(Input.SoilBearing));
        var cEp = RequirePositive(input.ColumnModulus, nameof(Input.ColumnModulus));
        var sEp = RequirePositive(input.SoilModulus, nameof(Input.SoilModulus));
        var h = RequirePositive(input.LayerThickness, nameof(Input.LayerThickness));
        // A negative stress is floored at zero rather than rejected, which yields zero settlement.
        var q = Math.Max(0, input.AdditionalStress);

        // This is the column area over a square cell of side s. The defaults 0.6 and 1.2 give
        // about 0.196, and any result outside 0.05 to 0.50 is clamped.
        var m = Math.PI * d * d / (4 * s * s);
        m = Math.Clamp(m, 0.05, 0.50);
        var fpk = StrengthFactor * fcuK;
        // With the defaults, fpk = 0.33 × 1200 = 396 kPa, so fspk ≈ 0.196 × 396 + 0.804 × 90 ≈ 150
        // kPa.
        var fspk = m * fpk + (1 - m) * fsk;
        var esp = m * cEp + (1 - m) * sEp;
        // The composite modulus is in MPa, and the 1000 factor brings it to kPa to match q. The
        // defaults give 80 × 8 / 28380 ≈ 0.023 m.
        var settle = q * h / (esp * 1000.0);

        var report = $"水泥土搅拌桩计算书（方形置换率，fpk=η fcu，非理正地基处理全模块）\n" +
                     $"d={d:0.###} m，s={s:0.###} m，m=π(d/s)²/4={m:0.###}\n" +
                     $"fcu={input.UnconfinedMPa:0.###} MPa，η={StrengthFactor:0.###}，fpk={fpk:0.###} kPa\n" +
                     $"fsk={fsk:0.###} kPa，fspk={fspk:0.###} kPa，Esp={esp:0.###} MPa，s={settle:0.###} m";
        // The outline is three spacings wide and h tall, with vertical lines at s and 2s marking
        // the columns.
        var ops = DrawOpsBuilder.StructureRebarSketch("搅拌桩",
            new[] { new[] { 0.0, 0, 0 }, new[] { s * 3, 0, 0 }, new[] { s * 3, h, 0 }, new[] { 0.0, h, 0 }, new[] { 0.0, 0, 0 } },
            new[] { new[] { new[] { s, 0.0, 0 }, new[] { s, h, 0 } }, new[] { new[] { s * 2, 0.0, 0 }, new[] { s * 2, h, 0 } } },
            new[] { $"m={m:0.###}", $"fspk={fspk:0.#}kPa", $"s={settle:0.###}m" });
        return new Result(m, fpk, fspk, esp, settle, report, ops);
    }

    public Result ComputeTypical() => Compute();

    public object ToIpc(Result r) => new
    {
        kind = "cement-mixing",
        replacementRatio = RcFlexure.Round(r.ReplacementRatio),
        pileBearing = RcFlexure.Round(r.PileBearing),
        compositeBearing = RcFlexure.Round(r.CompositeBearing),
        compositeModulus = RcFlexure.Round(r.CompositeModulus),
        settlement = RcFlexure.Round(r.Settlement),
        reportText = r.ReportText,
        drawOps = r.DrawOps
    };

    /// <summary>
    /// Zero is rejected too, which keeps the later divisions by s and esp away from zero.
    /// </summary>
    private static double RequirePositive(double v, string name)
    {
        if (v <= 0) throw new ArgumentOutOfRangeException(name, "须为正。");
        return v;
    }
}
