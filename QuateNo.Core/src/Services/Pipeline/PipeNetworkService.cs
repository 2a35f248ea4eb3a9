/*
 * Balances flows in a water pipe network by the Hardy-Cross method. Each pipe gets a resistance
 * from its length and diameter. Flows are then corrected loop by loop until the signed head loss
 * around every loop is close to zero. The result holds each pipe's flow and head loss, a text
 * report, and drawing operations for a schematic sketch. The two sample-network methods build pipe
 * lists and hand them to the single-loop or multi-loop solver, and ToIpc flattens any result into
 * an anonymous object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuateNo.Core.Services.Rc;

namespace QuateNo.Core.Services.Pipeline;

/// <summary>市政管网水力平差：Hardy-Cross（哈代-克罗斯）。</summary>
public sealed class PipeNetworkService
{
    public const double Gravity = 9.81;
    /// <summary>
    /// Only the report strings read this value; Resistance writes 8·f directly as the literal 0.16.
    /// </summary>
    public const double FrictionFactor = 0.02;

    public sealed record PipeInput(string Name, double Length, double Diameter, double InitialFlow);
    public sealed record PipeResult(string Name, double Length, double Diameter, double Resistance, double Flow, double HeadLoss);
    /// <summary>
    /// Each member is an index into the pipe list plus a sign: +1 when the pipe's positive flow
    /// runs along the loop direction, −1 when it runs against it.
    /// </summary>
    public sealed record LoopSpec(string Name, IReadOnlyList<(int PipeIndex, int Sign)> Members);

    /// <summary>
    /// BalanceLoop leaves LoopCount at its default of 1; BalanceLoops passes the real number of
    /// loops.
    /// </summary>
    public sealed record Result(IReadOnlyList<PipeResult> Pipes, int Iterations, double ResidualHead, double Inflow, string ReportText, object[] DrawOps, int LoopCount = 1);

    /// <summary>
    /// Treats every pipe as one closed loop with sign +1, so the sign of each InitialFlow gives its
    /// direction around the loop.
    /// </summary>
    public Result BalanceLoop(IReadOnlyList<PipeInput> pipes, int maxIter = 40)
    {
        if (pipes.Count < 3) { throw new ArgumentException("环路至少 3 根管。"); }
        var q = pipes.Select(p => p.InitialFlow).ToArray();
        // A zero or negative length or diameter throws before any iteration starts.
        var r = pipes.Select(p => Resistance(RequirePositive(p.Length, p.Name), RequirePositive(p.Diameter, p.Name))).ToArray();
        double residual = double.PositiveInfinity;
        int it = 0;
        for (; it < maxIter; it++)
        {
            double num = 0, den = 0;
            for (int i = 0; i < q.Length; i++)
            {
                // Multiplying by |q| instead of q keeps the sign of the flow, so head loss along
                // the loop and head loss against it cancel out.
                double hf = r[i] * q[i] * Math.Abs(q[i]);
                num += hf;
                // This is the derivative of r·q·|q|, which is 2r|q|; a pipe with zero flow adds
                // nothing to it.
                if (Math.Abs(q[i]) > 1e-12) { den += 2 * r[i] * Math.Abs(q[i]); }
            }
            residual = num;
            // Stops when every flow is zero or the closure error is below 1e-5 m; if maxIter runs
            // out, residual is the error measured before the last correction.
            if (den < 1e-18 || Math.Abs(num) < 1e-5) { break; }
            // For ComputeTypical (r ≈ 68.0, 169.2, 68.0, 516.4 and |q| = 0.02), num ≈ −0.139 and
            // den ≈ 32.9, which gives dq ≈ +0.0042.
            double dq = -num / den;
            for (int i = 0; i < q.Length; i++) { q[i] += dq; }
        }
        var results = new List<PipeResult>();
        for (int i = 0; i < pipes.Count; i++)
        {
            results.Add(new PipeResult(pipes[i].Name, pipes[i].Length, pipes[i].Diameter, r[i], q[i], r[i] * q[i] * Math.Abs(q[i])));
        }
        // Net flow leaving node A through AB and DA: 0.02 − (−0.02) = 0.04. Adding the same dq to
        // both pipes leaves this value unchanged.
        double inflow = q[0] - q[^1];
        string report = $"管网平差计算书（Hardy-Cross 单环，f={FrictionFactor}）\n管段 {results.Count}，迭代 {it} 次，环路闭合差 Σhf={residual:0.###e+0} m\n{string.Join("；", results.Select(p => $"{p.Name} Q={p.Flow:0.####} m³/s hf={p.HeadLoss:0.###} m"))}";
        var ops = NetworkSketch(results);
        return new Result(results, it, residual, inflow, report, ops);
    }

    /// <summary>多环（回路）Hardy-Cross；环由管段序号及方向定义。</summary>
    public Result BalanceLoops(IReadOnlyList<PipeInput> pipes, IReadOnlyList<LoopSpec> loops, int maxIter = 80)
    {
        if (pipes.Count < 3) { throw new ArgumentException("环路至少 3 根管。"); }
        if (loops.Count < 1) { throw new ArgumentException("至少 1 个环。"); }
        var q = pipes.Select(p => p.InitialFlow).ToArray();
        var r = pipes.Select(p => Resistance(RequirePositive(p.Length, p.Name), RequirePositive(p.Diameter, p.Name))).ToArray();
        double residual = double.PositiveInfinity;
        int it = 0;
        for (; it < maxIter; it++)
        {
            double maxR = 0;
            foreach (var loop in loops)
            {
                double num = 0, den = 0;
                foreach (var (pi, sign) in loop.Members)
                {
                    double v = q[pi];
                    // The sign turns each pipe's head loss into its contribution along this loop's
                    // direction.
                    num += sign * r[pi] * v * Math.Abs(v);
                    if (Math.Abs(v) > 1e-12) { den += 2 * r[pi] * Math.Abs(v); }
                }
                maxR = Math.Max(maxR, Math.Abs(num));
                // If no member has flow, the derivative is zero, so this loop gets no correction
                // in this pass.
                if (den < 1e-18) { continue; }
                double dq = -num / den;
                foreach (var (pi, sign) in loop.Members)
                {
                    // Corrections are applied at once, so later loops in the same pass see them; a
                    // shared pipe such as BE is adjusted by both loops, with opposite signs.
                    q[pi] += sign * dq;
                }
            }
            // The residual is the largest loop error, measured before that loop's own correction.
            residual = maxR;
            if (residual < 1e-5) { break; }
        }
        var results = new List<PipeResult>();
        for (int i = 0; i < pipes.Count; i++)
        {
            results.Add(new PipeResult(pipes[i].Name, pipes[i].Length, pipes[i].Diameter, r[i], q[i], r[i] * q[i] * Math.Abs(q[i])));
        }
        // Adds pipes 0 and 4, which are AB and AD at node A in the two-loop sample; with four or
        // fewer pipes this counts |q[0]| twice.
        double inflow = Math.Abs(q[0]) + Math.Abs(q[q.Length > 4 ? 4 : 0]);
        string label = loops.Count <= 1 ? "单环" : "双环";
        string report = $"管网平差计算书（Hardy-Cross {label}，f={FrictionFactor}）\n管段 {results.Count}，环 {loops.Count}，迭代 {it} 次，最大闭合差 Σhf={residual:0.###e+0} m\n{string.Join("；", results.Select(p => $"{p.Name} Q={p.Flow:0.####} m³/s hf={p.HeadLoss:0.###} m"))}";
        var ops = NetworkSketch(results);
        return new Result(results, it, residual, inflow, report, ops, loops.Count);
    }

    /// <summary>典型单环：长度 100 m，A/B/C/D 节点。</summary>
    public Result ComputeTypical(double inflow = 0.04)
    {
        // Inflow enters at A, splits as ±inflow/2 between the paths A–B–C and A–D–C, and leaves at
        // C.
        var pipes = new List<PipeInput>
        {
            new("AB", 100, 0.30, inflow/2),
            new("BC", 100, 0.25, inflow/2),
            new("CD", 100, 0.30, -inflow/2),
            new("DA", 100, 0.20, -inflow/2),
        };
        return BalanceLoop(pipes);
    }

    /// <summary>典型双环（案例库）：6 节点 AB BC DE EF + 横管 AD BE CF。</summary>
    public Result ComputeTypicalTwoLoop(double inflow = 0.04)
    {
        // The inflow has a floor of 0.0001. The split keeps each node balanced: A sends out 0.6 +
        // 0.4, B gives 0.6 = 0.45 + 0.15, and F receives 0.55 + 0.45.
        double q = Math.Max(0.0001, inflow);
        var pipes = new List<PipeInput>
        {
            new("AB", 100, 0.30, q*0.6),
            new("BC", 100, 0.25, q*0.45),
            new("DE", 100, 0.25, q*0.4),
            new("EF", 100, 0.30, q*0.55),
            new("AD", 80, 0.25, q*0.4),
            new("BE", 80, 0.20, q*0.15),
            new("CF", 80, 0.25, q*0.45),
        };
        // L1 runs A→B→E→D→A and L2 runs B→C→F→E→B; BE is +1 in L1 and −1 in L2.
        var loops = new List<LoopSpec>
        {
            new("L1", new List<(int,int)> { (0,1),(5,1),(2,-1),(4,-1) }),
            new("L2", new List<(int,int)> { (1,1),(6,1),(3,-1),(5,-1) }),
        };
        var result = BalanceLoops(pipes, loops, 80);
        // Replaces the node-A estimate from BalanceLoops with the floored input inflow.
        return result with { Inflow = q };
    }

    /// <summary>
    /// The method name depends on LoopCount; inflow and diameter pass through RcFlexure.Round,
    /// while flow and head loss stay unrounded.
    /// </summary>
    public object ToIpc(Result r) => new
    {
        method = r.LoopCount > 1 ? "hardy-cross-two-loop" : "hardy-cross",
        loopCount = r.LoopCount,
        iterations = r.Iterations,
        residualHead = r.ResidualHead,
        inflow = RcFlexure.Round(r.Inflow),
        pipes = r.Pipes.Select(p => new { name = p.Name, diameter = RcFlexure.Round(p.Diameter), flow = p.Flow, headLoss = p.HeadLoss }),
        reportText = r.ReportText,
        drawOps = r.DrawOps,
    };

    /// <summary>
    /// Equals 8fL/(gπ²D⁵), so head loss is r·Q·|Q|; for L = 100 and D = 0.30 this gives r ≈ 68.0.
    /// </summary>
    public static double Resistance(double length, double diameter) => 0.16 * length / (Gravity * Math.PI * Math.PI * Math.Pow(diameter, 5));

    private static object[] NetworkSketch(IReadOnlyList<PipeResult> pipes)
    {
        // 单环默认 4 点；双环（7 管、6 点）用 6 节点草图
        if (pipes.Count >= 7)
        {
            // Top row A, B, C at y = 16 and bottom row D, E, F at y = 0; edges6 follows the pipe
            // order AB BC DE EF AD BE CF.
            var pos6 = new double[][] { new[] { 0.0, 16, 0 }, new[] { 20.0, 16, 0 }, new[] { 40.0, 16, 0 }, new[] { 0.0, 0, 0 }, new[] { 20.0, 0, 0 }, new[] { 40.0, 0, 0 } };
            var edges6 = new[] { (0, 1), (1, 2), (3, 4), (4, 5), (0, 3), (1, 4), (2, 5) };
            var list6 = new List<object>();
            list6.Add(new { op = "polyline", layer = "LS-管网", points = new[] { pos6[0], pos6[1], pos6[2], pos6[5], pos6[4], pos6[3], pos6[0] } });
            list6.Add(new { op = "polyline", layer = "LS-管网", points = new[] { pos6[1], pos6[4] } });
            list6.Add(new { op = "text", layer = "HDG-标注", pos = new[] { 20.0, 18, 0.0 }, height = 2.0, text = "管网平差（双环）" });
            for (int i = 0; i < pipes.Count && i < edges6.Length; i++)
            {
                var (a, b) = edges6[i];
                // Each label sits at the midpoint of its edge; pipes beyond the edge table get no
                // label.
                list6.Add(new { op = "text", layer = "LS-管网", pos = new[] { (pos6[a][0] + pos6[b][0]) / 2, (pos6[a][1] + pos6[b][1]) / 2, 0.0 }, height = 1.2, text = $"{pipes[i].Name}:{pipes[i].Flow:0.###}" });
            }
            return list6.ToArray();
        }
        // A four-node square; only the first four pipes get labels, in the order AB BC CD DA.
        var pos = new double[][] { new[] { 0.0, 0, 0 }, new[] { 20.0, 0, 0 }, new[] { 20.0, 16, 0 }, new[] { 0.0, 16, 0 } };
        var edges = new[] { (0, 1), (1, 2), (2, 3), (3, 0) };
        var list = new List<object>();
        list.Add(new { op = "polyline", layer = "LS-管网", points = new[] { pos[0], pos[1], pos[2], pos[3], pos[0] } });
        list.Add(new { op = "text", layer = "HDG-标注", pos = new[] { 10.0, 18, 0.0 }, height = 2.0, text = "管网平差" });
        for (int i = 0; i < pipes.Count && i < edges.Length; i++)
        {
            var (a, b) = edges[i];
            list.Add(new { op = "text", layer = "LS-管网", pos = new[] { (pos[a][0] + pos[b][0]) / 2, (pos[a][1] + pos[b][1]) / 2, 0.0 }, height = 1.2, text = $"{pipes[i].Name}:{pipes[i].Flow:0.###}" });
        }
        return list.ToArray();
    }

    /// <summary>
    /// The pipe name is passed as the parameter name, so the exception identifies which pipe
    /// failed.
    /// </summary>
    private static double RequirePositive(double v, string name) => v <= 0 ? throw new ArgumentOutOfRangeException(name, "须为正。") : v;
}
