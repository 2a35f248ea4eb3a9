/*
 * Computes a single pile's vertical capacity as shaft friction over the perimeter and length plus
 * tip resistance over the circular end area, then divides by a fixed safety factor. It also builds
 * a report string and an outline sketch, and ToIpc rounds the results for export.
 */
using System;
using QuateNo.Core.Drawing;
using QuateNo.Core.Services.Rc;

namespace QuateNo.Core.Services.Geo;

/// <summary>单桩竖向承载力。</summary>
public sealed class PileFoundationService
{
    public const double SafetyFactor = 2.0;

    public Result Compute(Input input)
    {
        double d = RequirePositive(input.Diameter, nameof(Input.Diameter));
        double l = RequirePositive(input.Length, nameof(Input.Length));
        double qsk = RequirePositive(input.ShaftFriction, nameof(Input.ShaftFriction));
        double qpk = RequirePositive(input.TipResistance, nameof(Input.TipResistance));

        double perim = Math.PI * d;
        double area = Math.PI * d * d / 4;
        // With ComputeTypical's defaults (D = 0.8, L = 18, qs = 40), shaft = 40 × 2.513 × 18 ≈
        // 1809.6 kN.
        double shaft = qsk * perim * l;
        // Tip = 1800 × 0.5027 ≈ 904.8 kN, giving an ultimate value of about 2714.3 kN and a design
        // value of about 1357.2 kN.
        double tip = qpk * area;
        double ultimate = shaft + tip;
        double design = ultimate / SafetyFactor;
        var report = $"桩基竖向承载力计算书（Quk=qpAp+qs u L，K={SafetyFactor:0.#}）\nD={d:0.###} m，L={l:0.###} m，qs={qsk:0.###} kPa，qp={qpk:0.###} kPa\n侧阻 {shaft:0.###} kN，端阻 {tip:0.###} kN，Quk={ultimate:0.###} kN，Qd={design:0.###} kN";
        var draw = DrawOpsBuilder.StructureRebarSketch("桩基",
            new[] { new[] { 0d, 0, 0 }, new[] { d, 0, 0 }, new[] { d, l, 0 }, new[] { 0d, l, 0 }, new[] { 0d, 0, 0 } },
            [new[] { new[] { d * 0.3, 0.2, 0 }, new[] { d * 0.3, l - 0.2, 0 } }],
            [$"Quk={ultimate:0.#}kN", $"Qd={design:0.#}kN"]);
        return new Result(ultimate, design, shaft, tip, report, draw);
    }

    /// <summary>
    /// Only the diameter is supplied; length, shaft friction and tip resistance take the record's
    /// defaults.
    /// </summary>
    public Result ComputeTypical() => Compute(new Input(0.8));

    public object ToIpc(Result r) => new
    {
        method = "single-pile",
        ultimate = RcFlexure.Round(r.Ultimate),
        design = RcFlexure.Round(r.Design),
        shaft = RcFlexure.Round(r.Shaft),
        tip = RcFlexure.Round(r.Tip),
        reportText = r.ReportText,
        drawOps = r.DrawOps
    };

    private static double RequirePositive(double v, string name)
    {
        if (v <= 0) throw new ArgumentOutOfRangeException(name, "须为正。");
        return v;
    }

    public sealed record Input(double Diameter, double Length = 18, double ShaftFriction = 40, double TipResistance = 1800);

    public sealed record Result(double Ultimate, double Design, double Shaft, double Tip, string ReportText, object[] DrawOps);
}
