/*
 * Computes pumping discharge for fully penetrating wells with the Dupuit formula, taking the
 * radius of influence from Sichardt's rule. Compute validates and clamps the inputs, derives
 * drawdown, radius and per-well flow, multiplies by the well count, and builds a report and a
 * section sketch. ComputeTypical runs it with fixed sample values.
 */
using QuateNo.Core.Drawing;
using QuateNo.Core.Services.Rc;

namespace QuateNo.Core.Services.Geo;

/// <summary>Dupuit 完整井降水流量与影响半径计算书。</summary>
public sealed class DewateringService
{
    public sealed record Input(
        double Permeability,
        double AquiferHead,
        double WellHead,
        double WellRadius = 0.15,
        int WellCount = 1);

    public sealed record Result(
        double InfluenceRadius,
        double Discharge,
        double Drawdown,
        string ReportText,
        object[] DrawOps);

    public Result Compute(Input input)
    {
        var k = RequirePositive(input.Permeability, nameof(input.Permeability));
        var H = RequirePositive(input.AquiferHead, nameof(input.AquiferHead));
        // The well level is kept between 0.2 m and 0.05 m below the aquifer head, so drawdown
        // stays positive; for H under 0.25 m the bounds cross and Math.Clamp throws.
        var hw = Math.Clamp(input.WellHead, 0.2, H - 0.05);
        var rw = RequirePositive(input.WellRadius, nameof(input.WellRadius));
        var s = H - hw;
        // Sichardt: R = 3000·s·√k, with a 10 m floor; the typical case gives s=7 m, √k=0.01, R=210
        // m.
        var r = Math.Max(10.0, 3000.0 * s * Math.Sqrt(k));
        // Q = πk(H²−hw²)/ln(R/rw); for the typical case, per well ≈ π·1e-4·119/ln1400 ≈ 5.16e-3
        // m³/s, and four wells give ≈ 2.06e-2.
        var q = Math.PI * k * (H * H - hw * hw) / Math.Log(r / rw);
        // A well count below 1 is treated as one well.
        var totalQ = q * Math.Max(1, input.WellCount);
        var report =
            "降水计算书（Dupuit 完整井，Sichardt 影响半径）\n" +
            $"k={k:0.###e+0} m/s，H={H:0.###} m，hw={hw:0.###} m，rw={rw:0.###} m，井数 {Math.Max(1, input.WellCount)}\n" +
            $"降深 s={s:0.###} m，R={r:0.###} m，单井 Q={q:0.###e+0} m³/s，总流量 {totalQ:0.###e+0} m³/s";
        var drawOps = DrawOpsBuilder.StructureRebarSketch("降水",
            new[] { new[] { 0.0, 0, 0 }, new[] { Math.Min(40, r * 0.1), 0, 0 }, new[] { Math.Min(40, r * 0.1), H, 0 }, new[] { 0, H, 0 }, new[] { 0.0, 0, 0 } },
            new[] { new[] { 0, hw, 0 }, new[] { Math.Min(40, r * 0.1), H, 0 } },
            new[] { $"s={s:0.##}m", $"R={r:0.#}m", $"Q={totalQ:0.###e+0}" });
        return new Result(r, totalQ, s, report, drawOps);
    }

    public Result ComputeTypical() => Compute(new Input(0.0001, 12, 5, 0.15, 4));

    public object ToIpc(Result r) => new
    {
        method = "dupuit-well",
        influenceRadius = RcFlexure.Round(r.InfluenceRadius),
        discharge = r.Discharge,
        drawdown = RcFlexure.Round(r.Drawdown),
        reportText = r.ReportText,
        drawOps = r.DrawOps
    };

    private static double RequirePositive(double v, string name)
    {
        if (v <= 0)
            throw new ArgumentOutOfRangeException(name, "须为正。");
        return v;
    }
}
