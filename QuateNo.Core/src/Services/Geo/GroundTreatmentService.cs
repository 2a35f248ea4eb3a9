/*
 * Computes a CFG pile composite foundation by the replacement-ratio method: Compute validates the
 * inputs, mixes pile and soil bearing capacity and modulus by the area ratio m, and estimates
 * settlement from the composite modulus. It then builds a text report and a sketch, and ToIpc
 * repackages a Result with rounded numbers for serialization.
 */
using System;
using QuateNo.Core.Drawing;

namespace QuateNo.Core.Services.Geo;

/// <summary>地基处理：CFG 桩复合地基（置换率法，非理正地基处理全模块）；输出简图 drawOps。</summary>
public sealed class GroundTreatmentService
{
    public sealed record Input(double PileDiameter = 0.5, double Spacing = 1.5, double PileBearing = 800,
        double SoilBearing = 120, double PileModulus = 8000, double SoilModulus = 8, double LayerThickness = 8,
        double AdditionalStress = 120);

    public sealed record Result(double ReplacementRatio, double CompositeBearing, double CompositeModulus,
        double Settlement, string ReportText, object[] DrawOps);

    public Result Compute(Input? input = null)
    {
        // A null input falls back to the default record, which is also what ComputeTypical relies
        // on.
        input ??= new Input();
        double d = RequirePositive(input.PileDiameter, nameof(input.PileDiameter));
        double s = RequirePositive(input.Spacing, nameof(input.Spacing));
        double fpk = RequirePositive(input.PileBearing, nameof(input.PileBearing));
        double fsk = RequirePositive(input.SoilBearing, nameof(input.SoilBearing));
        double ep = RequirePositive(input.PileModulus, nameof(input.PileModulus));
        double es = RequirePositive(input.SoilModulus, nameof(input.SoilModulus));
        double h = RequirePositive(input.LayerThickness, nameof(input.LayerThickness));
        // Negative additional stress is clamped to zero, giving zero settlement instead of an
        // exception.
        double p0 = Math.Max(0, input.AdditionalStress);
        double de = 1.05 * s;
        // With the defaults, de = 1.575 and m = 0.25 / 2.4806 ≈ 0.1008, so fspk ≈ 0.1008·800 +
        // 0.8992·120 ≈ 188.5 kPa and Esp ≈ 813.5 MPa.
        double m = d * d / (de * de);
        double fspk = m * fpk + (1 - m) * fsk;
        double esp = m * ep + (1 - m) * es;
        // Esp·1000 turns MPa into kPa to match p0, so the result is in metres; the defaults give
        // 120·8 / 813 500 ≈ 0.0012 m.
        double settlement = p0 * h / (esp * 1000);     // MPa -> kPa
        var report = $"复合地基计算书（CFG 置换率，非理正地基处理全模块）\n" +
                     $"d={d:0.###} m，s={s:0.###} m，de=1.05s={de:0.###} m，m={m:0.###}\n" +
                     $"fpk={fpk:0.###} kPa，fsk={fsk:0.###} kPa，fspk={fspk:0.###} kPa\n" +
                     $"Esp={esp:0.###} MPa，p0={p0:0.###} kPa，H={h:0.###} m，s={settlement:0.###} m";
        // The outline is a closed five-point polyline 3s wide and h deep, with two full-depth pile
        // lines at x = s and x = 2s.
        var drawOps = DrawOpsBuilder.StructureRebarSketch("复合地基", new[] { new[] { 0.0, 0, 0 }, new[] { s * 3.0, 0, 0 }, new[] { s * 3.0, h, 0 }, new[] { 0.0, h, 0 }, new[] { 0.0, 0, 0 } },
            new[] { new[] { new[] { s, 0.0, 0 }, new[] { s, h, 0 } }, new[] { new[] { s * 2, 0.0, 0 }, new[] { s * 2, h, 0 } } },
            new[] { $"m={m:0.###}", $"fspk={fspk:0.#}kPa", $"s={settlement:0.###}m" });
        return new Result(m, fspk, esp, settlement, report, drawOps);
    }

    public Result ComputeTypical() => Compute();

    /// <summary>IPC 序列化。</summary>
    public object ToIpc(Result r) => new
    {
        method = "cfg-composite",
        replacementRatio = Rc.RcFlexure.Round(r.ReplacementRatio),
        compositeBearing = Rc.RcFlexure.Round(r.CompositeBearing),
        compositeModulus = Rc.RcFlexure.Round(r.CompositeModulus),
        settlement = Rc.RcFlexure.Round(r.Settlement),
        reportText = r.ReportText,
        drawOps = r.DrawOps
    };

    private static double RequirePositive(double v, string name)
    {
        // Zero is rejected as well as negatives, so de is nonzero and m stays finite.
        if (v <= 0) throw new ArgumentOutOfRangeException(name, "须为正。");
        return v;
    }
}
