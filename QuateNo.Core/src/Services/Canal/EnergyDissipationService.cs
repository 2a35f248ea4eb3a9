/*
 * Sizes four energy-dissipation options from one inflow depth and velocity: a hydraulic-jump
 * stilling basin, a ski-jump throw, a drop structure and a steep chute. Compute checks the depth,
 * velocity and drop height, then runs each calculation in turn from those inputs. It also builds a
 * text report and a basin sketch. ToIpc flattens a Result into rounded fields for transport.
 */
using System;
using QuateNo.Core.Services.Rc;

namespace QuateNo.Core.Services.Canal;

/// <summary>消能：底流 / 挑流 / 跌水 / 陡坡。</summary>
public sealed class EnergyDissipationService
{
    public const double Gravity = 9.81;

    public sealed record JumpResult(double Y1, double Y2, double Length, double EnergyLoss, double Froude1);
    public sealed record SkiResult(double Velocity, double Range, double AngleDeg);
    public sealed record DropResult(double Drop, double Yc, double Y2);
    public sealed record SteepResult(double Slope, double Velocity, double Froude, bool Supercritical);

    public sealed record Result(
        JumpResult Jump, SkiResult Ski, DropResult Drop, SteepResult Steep,
        string ReportText, object[] DrawOps);

    public Result Compute(double y1, double velocity,
        double dropHeight = 4.0, double skiAngleDeg = 30.0, double steepSlope = 0.05)
    {
        var Y1 = RequirePositive(y1, nameof(y1));
        var v = RequirePositive(velocity, nameof(velocity));
        var hd = RequirePositive(dropHeight, nameof(dropHeight));
        var g = Gravity;

        // 底流：共轭水深、池长
        var fr1 = v / Math.Sqrt(g * Y1);
        // Bélanger conjugate depth. For the typical case, y1=0.6 and v=6 give Fr1≈2.47 and y2≈1.82
        // m, so the basin length is about 7.3 m.
        var y2 = 0.5 * Y1 * (Math.Sqrt(1 + 8 * fr1 * fr1) - 1);
        // Subcritical inflow forms no jump, so y2 equals y1 and both length and loss come out
        // zero.
        if (fr1 < 1) y2 = Y1;
        // Continuity per unit width (q = v·y) gives the downstream velocity.
        var v2 = y2 > 1e-9 ? v * Y1 / y2 : v;
        var len = 6 * (y2 - Y1);
        var e1 = Y1 + (v * v) / (2 * g);
        var e2 = y2 + (v2 * v2) / (2 * g);
        var jump = new JumpResult(Y1, y2, Math.Max(0, len), Math.Max(0, e1 - e2), fr1);

        // 挑流（跌落高度 hd）
        var v0 = Math.Sqrt(2 * g * hd);
        var th = skiAngleDeg * Math.PI / 180.0;
        // Projectile range on level ground, with the launch speed set by free fall through hd. For
        // hd=4 and 30°, the range is about 6.93 m. The angle is not validated.
        var range = (v0 * v0) * Math.Sin(2 * th) / g;
        var ski = new SkiResult(v0, range, skiAngleDeg);

        // 跌水：共轭水深（q = v*Y1 近似）
        var qUnit = v * Y1;
        // Critical depth for a rectangular channel, (q²/g)^(1/3). With q=3.6 m²/s, yc≈1.10 m.
        var yc = Math.Pow((qUnit * qUnit) / g, 1.0 / 3.0);
        // The nappe lands at the toe depth of Rand's drop formula, 0.54·hd·D^0.425 with the drop
        // number D = (yc/hd)³; the downstream depth is its conjugate.
        var yToe = 0.54 * hd * Math.Pow(yc / hd, 3 * 0.425);
        // The squared toe Froude number is written as the product of two equal factors,
        // q/(y·√(g·y)).
        var yPost = 0.5 * yToe * (Math.Sqrt(1 + 8 * (qUnit / (yToe * Math.Sqrt(g * yToe))) * (qUnit / Math.Max(1e-9, yToe * Math.Sqrt(g * yToe)))) - 1);
        var drop = new DropResult(hd, yc, yPost);

        // 陡坡：取 Y1 作水深
        var sw = Math.Max(steepSlope, 0.001);
        // Scales velocity by √(i/0.001). Because the slope is floored at 0.001, vSteep is never
        // below v.
        var vSteep = v * Math.Sqrt(sw / 0.001); // 粗略放大
        var frSteep = vSteep / Math.Sqrt(g * Y1);
        var steep = new SteepResult(steepSlope, vSteep, frSteep, frSteep > 1);

        var report = $"消能计算书（底流/挑流/跌水/陡坡）\n" +
                     $"底流：Fr1={fr1:0.###}，y1={Y1:0.###} m → y2={y2:0.###} m，池长≈{len:0.###} m，ΔE={jump.EnergyLoss:0.###} m\n" +
                     $"挑流：H={hd:0.###} m，θ={skiAngleDeg:0.#}°，v={v0:0.###} m/s，射程 {range:0.###} m\n" +
                     $"跌水：Δz={hd:0.###} m，yc={yc:0.###} m\n" +
                     $"陡坡：i={steepSlope:0.###}，Fr={frSteep:0.###}，{(frSteep > 1 ? "急流" : "缓流")}";

        // A closed outline of the basin, at least 8 m long, from the y1 wall to the y2 level.
        var poly = new[]
        {
            new[] { 0.0, 0.0, 0.0 },
            new[] { Math.Max(8.0, len), 0.0, 0.0 },
            new[] { Math.Max(8.0, len), y2, 0.0 },
            new[] { 0.0, Y1, 0.0 },
            new[] { 0.0, 0.0, 0.0 },
        };
        var ops = QuateNo.Core.Drawing.DrawOpsBuilder.StructureRebarSketch(
            "消能", poly, new[] { new[] { 0.0, Y1, 0.0 }, new[] { len, y2, 0.0 } },
            new[] { $"y2={y2:0.##}m", $"射程={range:0.#}m", $"ΔE={jump.EnergyLoss:0.##}m" });

        return new Result(jump, ski, drop, steep, report, ops);
    }

    public Result ComputeTypical() => Compute(0.6, 6.0, 4.0, 30.0, 0.05);

    public object ToIpc(Result r)
        => new
        {
            method = "energy-dissipation",
            jumpY2 = RcFlexure.Round(r.Jump.Y2),
            jumpLength = RcFlexure.Round(r.Jump.Length),
            energyLoss = RcFlexure.Round(r.Jump.EnergyLoss),
            skiRange = RcFlexure.Round(r.Ski.Range),
            dropYc = RcFlexure.Round(r.Drop.Yc),
            steepFroude = RcFlexure.Round(r.Steep.Froude),
            reportText = r.ReportText,
            drawOps = r.DrawOps,
        };

    private static double RequirePositive(double v, string name)
    {
        // Zero and negative values are rejected with the parameter's name.
        if (v <= 0) throw new ArgumentOutOfRangeException(name, "须为正。");
        return v;
    }
}
