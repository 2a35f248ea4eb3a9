using System;
using System.Collections.Generic;
using QuateNo.Core.Drawing;
using QuateNo.Core.Services.Rc;

namespace QuateNo.Core.Services.Geo;

/// <summary>
/// 基础沉降（分层总和法 + Boussinesq 矩形荷载基底中心竖向应力）。
/// </summary>
public sealed class FoundationSettlementService
{
    public FoundationSettlementService() { }

    public sealed record Input(
        double LoadKPa = 180, double Width = 12, double Length = 16,
        double Layer1H = 4, double Layer1E = 12.0,
        double Layer2H = 6, double Layer2E = 18.0,
        double Layer3H = 8, double Layer3E = 30.0);

    public sealed record Result(double Settlement, double Stress, double CompressibleH, string ReportText, object[] DrawOps);

    /// <summary>
    /// Each layer is treated as one slice loaded at its mid-depth, and the slice settlements are
    /// summed. Negative loads become zero, and any non-positive size, thickness or modulus throws
    /// before any calculation runs.
    /// </summary>
    public Result Compute(Input? input = null)
    {
        input ??= new Input();
        double p = Math.Max(0, input.LoadKPa);
        double B = RequirePositive(input.Width, "Width");
        double L = RequirePositive(input.Length, "Length");
        var layers = new[]
        {
            (H: RequirePositive(input.Layer1H, "Layer1H"), E: RequirePositive(input.Layer1E, "Layer1E")),
            (H: RequirePositive(input.Layer2H, "Layer2H"), E: RequirePositive(input.Layer2E, "Layer2E")),
            (H: RequirePositive(input.Layer3H, "Layer3H"), E: RequirePositive(input.Layer3E, "Layer3E"))
        };

        double z0 = 0, total = 0;
        var bd = new List<string>();
        foreach (var (H, E) in layers)
        {
            // This is the mid-depth of the layer. With the defaults, layer 1 gives z = 2, layer 2
            // gives z = 7 and layer 3 gives z = 14.
            double z = z0 + H / 2.0;
            double alpha = Influence(B, L, z);
            // The modulus is multiplied by 1000 before dividing. For layer 1 with the defaults, α
            // ≈ 0.982, so Δs = 0.982·180·4/12000 ≈ 0.059 m.
            double ds = alpha * p * H / (E * 1000.0);
            total += ds;
            bd.Add($"  z={z:0.###} m，α={alpha:0.###}，Δs={ds:0.###} m");
            z0 += H;
        }

        string report = $"基础分层沉降计算书（分层总和，非远盛水闸沉降内核）\n基底 p={p:0.###} kPa，B×L={B:0.###}×{L:0.###} m，压缩层 {z0:0.###} m\n{string.Join(Environment.NewLine, bd)}\n总沉降 s={total:0.###} m";
        // The sketch draws the compressible zone as a rectangle B wide and z0 deep. The two lines
        // inside it mark the depths where one layer meets the next.
        var ops = DrawOpsBuilder.StructureRebarSketch("分层沉降",
            new[] { new double[] { 0, 0, 0 }, new[] { B, 0, 0 }, new[] { B, -z0, 0 }, new[] { 0, -z0, 0 }, new double[] { 0, 0, 0 } },
            new[]
            {
                new[] { new[] { 0, -layers[0].H, 0 }, new[] { B, -layers[0].H, 0 } },
                new[] { new[] { 0, -(layers[0].H + layers[1].H), 0 }, new[] { B, -(layers[0].H + layers[1].H), 0 } }
            },
            new[] { $"s={total:0.###}m", $"p={p:0.#}kPa", $"H={z0:0.#}m" });

        // The Stress field holds the base pressure p, not the stress at depth.
        return new Result(total, p, z0, report, ops);
    }

    public Result ComputeTypical() => Compute();

    public object ToIpc(Result r) => new
    {
        method = "layered-settlement",
        settlement = RcFlexure.Round(r.Settlement),
        stress = RcFlexure.Round(r.Stress),
        compressibleH = RcFlexure.Round(r.CompressibleH),
        reportText = r.ReportText,
        drawOps = r.DrawOps
    };

    /// <summary>角点法矩形均布荷载竖向应力系数（均质弹性半空间，深度 z 处基底中心 α）。</summary>
    public static double Influence(double width, double length, double z)
    {
        // The minimum half-widths and minimum depth keep the later division by z² and by R away
        // from zero.
        double a = Math.Max(width, 0.1) / 2.0;
        double b = Math.Max(length, 0.1) / 2.0;
        double zz = Math.Max(z, 0.05);
        // Four equal corner rectangles meeting at the centre add up to the centre value.
        return 4.0 * CornerInfluence(a, b, zz);
    }

    private static double CornerInfluence(double a, double b, double z)
    {
        double R = Math.Sqrt(a * a + b * b + z * z);
        double part1 = Math.Atan2(a * b * z / R, z * z);
        double part2 = a * b * z / R * (1.0 / (z * z + a * a) + 1.0 / (z * z + b * b));
        // Clamping the corner factor to 0.02–0.25 keeps α from Influence between 0.08 and 1.0.
        return Math.Clamp((part1 + part2) / (2.0 * Math.PI), 0.02, 0.25);
    }

    private static double RequirePositive(double v, string name)
    {
        if (v <= 0) throw new ArgumentOutOfRangeException(name, "须为正。");
        return v;
    }
}
