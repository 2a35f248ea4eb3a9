/*
 * Routes an inflow hydrograph through a reach with the Muskingum method and returns the outflow
 * series, both peaks, their ratio, a text report and sketch draw operations. Muskingum validates
 * its inputs, derives three routing coefficients, steps the outflow recursion, and then builds the
 * report and sketch from the same series. ComputeTypical feeds a fixed eight-point hydrograph into
 * it, and ToIpc flattens a Result into an anonymous object with rounded figures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuateNo.Core.Drawing;

namespace QuateNo.Core.Services.Canal;

/// <summary>城建/水利：Muskingum 调洪演算。</summary>
public sealed class FloodRoutingService
{
    /// <summary>G4 Muskingum 演算（K、x 双参数）。</summary>
    public Result Muskingum(IReadOnlyList<double> inflow, double kHours = 2.0, double x = 0.2, double dtHours = 1.0)
    {
        if (inflow.Count < 2) throw new ArgumentException("入流过程至少 2 点。");
        double kk = RequirePositive(kHours, nameof(kHours));
        double dt = RequirePositive(dtHours, nameof(dtHours));
        // x is silently limited to 0..0.5, and the report shows the clamped value.
        x = Math.Clamp(x, 0.0, 0.5);

        // The coefficients share denominator d, which stays positive because K(1-x) ≥ 0.5K > 0,
        // and they sum to 1. With K=2, x=0.2 and Δt=1: d=2.1, c0=0.1/2.1≈0.048, c1=0.9/2.1≈0.429,
        // c2=1.1/2.1≈0.524.
        double d = kk - kk * x + 0.5 * dt;
        double c0 = (-kk * x + 0.5 * dt) / d;
        double c1 = (kk * x + 0.5 * dt) / d;
        double c2 = (kk - kk * x - 0.5 * dt) / d;

        int n = inflow.Count;
        var outflow = new double[n];
        // Outflow starts equal to the first inflow. c0 goes negative when 2Kx > Δt, so each step
        // is clamped at zero.
        outflow[0] = inflow[0];
        for (int i = 1; i < n; i++)
            outflow[i] = Math.Max(0.0, c0 * inflow[i] + c1 * inflow[i - 1] + c2 * outflow[i - 1]);

        double peakIn = inflow.Max();
        double peakOut = outflow.Max();
        // Falls back to 1 when the inflow peak is effectively zero, avoiding a division by zero.
        double att = peakIn > 1e-9 ? peakOut / peakIn : 1.0;

        string report =
            $"调洪演算计算书（Muskingum，K={kk:0.###} h，x={x:0.###}，Δt={dt:0.###} h）\n" +
            $"洪峰入流 {peakIn:0.###} m³/s → 出流 {peakOut:0.###} m³/s，削峰比 {att:0.###}";

        int tn = inflow.Count;
        var floodFrame = new double[][]
        {
            new[] { 0.0, 0.0, 0.0 }, new[] { tn * 2.0, 0, 0 }, new[] { tn * 2.0, 8.0, 0 },
            new[] { 0.0, 8.0, 0 }, new[] { 0.0, 0, 0 }
        };
        // Each step is drawn 2 units apart to match the frame width. Flows are scaled so the
        // inflow peak reaches the frame height of 8, but peaks below 1 are not enlarged.
        var floodCurveIn = inflow.Select((q, i) => new[] { i * 2.0, 8.0 * q / Math.Max(peakIn, 1), 0.0 }).ToArray();
        var floodCurveOut = outflow.Select((q, i) => new[] { i * 2.0, 8.0 * q / Math.Max(peakIn, 1), 0.0 }).ToArray();
        var drawOps = DrawOpsBuilder.StructureRebarSketch("调洪", floodFrame,
            [floodCurveIn, floodCurveOut],
            [$"Qin={peakIn:0.#}", $"Qout={peakOut:0.#}", $"η={att:0.##}"]);

        return new Result(Inflow: inflow.ToArray(), Outflow: outflow, PeakIn: peakIn, PeakOut: peakOut,
            Attenuation: att, ReportText: report, DrawOps: drawOps);
    }

    /// <summary>
    /// The inflow peaks at 100 m³/s on the fourth step.
    /// </summary>
    public Result ComputeTypical()
        => Muskingum(new[] { 10.0, 30.0, 70.0, 100.0, 80.0, 40.0, 20.0, 10.0 });

    public object ToIpc(Result r) => new
    {
        method = "muskingum",
        peakIn = Rc.RcFlexure.Round(r.PeakIn),
        peakOut = Rc.RcFlexure.Round(r.PeakOut),
        attenuation = Rc.RcFlexure.Round(r.Attenuation),
        stepCount = r.Inflow.Count,
        reportText = r.ReportText,
        drawOps = r.DrawOps
    };

    private static double RequirePositive(double v, string name)
    {
        if (v <= 0.0) throw new ArgumentOutOfRangeException(name, "须为正。");
        return v;
    }

    public sealed record Result(
        IReadOnlyList<double> Inflow,
        IReadOnlyList<double> Outflow,
        double PeakIn,
        double PeakOut,
        double Attenuation,
        string ReportText,
        object[] DrawOps);
}
