/*
 * Finds a slope's factor of safety by the residual-thrust transfer method: Compute bisects on Fs,
 * calling Remaining for each trial to push thrust from the first slice to the last. The last
 * slice's thrust is the quantity driven towards zero. The result carries the per-slice thrusts, a
 * text report and a sketch, and ToIpc flattens it to an anonymous object with rounded numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuateNo.Core.Drawing;
using QuateNo.Core.Services.Rc;

namespace QuateNo.Core.Services.Geo;

/// <summary>滑坡传递系数法（剩余推力）。</summary>
public sealed class LandslideService
{
    public const double MinFs = 1.25;

    public Result Compute(Input? input = null)
    {
        input ??= TypicalInput();
        if (input.Slices.Count < 2)
            throw new ArgumentException("至少 2 个条块。");

        // Negative cohesion is treated as zero.
        double c = Math.Max(0, input.Cohesion);
        double tanPhi = Math.Tan(input.FrictionAngleDeg * Math.PI / 180);
        // Fs is searched only inside [0.8, 3.5], so the first trial is 0.5 × (0.8 + 3.5) = 2.15.
        double lo = 0.8, hi = 3.5;
        double[] thr = Array.Empty<double>();
        double fs = MinFs;
        for (int it = 0; it < 40; it++)
        {
            fs = 0.5 * (lo + hi);
            thr = Remaining(input.Slices, c, tanPhi, fs);
            // A larger Fs shrinks resistance and raises the exit thrust, so a positive exit thrust
            // means the trial Fs is too high.
            if (thr[^1] > 0) hi = fs; else lo = fs;
            // Stops early once the exit thrust is within 1 kN/m of zero; otherwise the last of 40
            // midpoints is kept.
            if (Math.Abs(thr[^1]) < 1.0) break;
        }
        var ok = fs >= MinFs;
        var report = $"滑坡计算书（传递系数法剩余推力，非理正 HuaTan）\n条块 {input.Slices.Count}，c={c:0.###} kPa，φ={input.FrictionAngleDeg:0.###}°\nFs={fs:0.###}（≥{MinFs}，{(ok ? "满足" : "不满足")}），出口剩余推力 {thr[^1]:0.###} kN/m";
        var draw = DrawOpsBuilder.StructureRebarSketch("滑坡推力",
            new[] { new[] { 0d, 0, 0 }, new[] { input.Slices.Count * 4.0, 0, 0 } },
            [thr.Select((t, i) => new[] { i * 4.0, Math.Max(0, t) / 80, 0 }).ToArray()],
            [$"Fs={fs:0.##}", $"E出={thr[^1]:0.#}kN/m", ok ? "满足" : "不满足"]);
        return new Result(fs, ok, thr, thr[^1], report, draw);
    }

    public Result ComputeTypical() => Compute();

    public static Input TypicalInput() => new(
        new[] { new Slice(420, 32, 7), new Slice(510, 24, 8), new Slice(460, 16, 8), new Slice(280, 8, 7) },
        Cohesion: 15, FrictionAngleDeg: 18);

    public object ToIpc(Result r) => new
    {
        method = "transfer-coefficient",
        fs = RcFlexure.Round(r.Fs),
        ok = r.Ok,
        exitThrust = RcFlexure.Round(r.ExitThrust),
        sliceCount = r.Thrusts.Count,
        reportText = r.ReportText,
        drawOps = r.DrawOps
    };

    private static double[] Remaining(IReadOnlyList<Slice> slices, double c, double tanPhi, double fs)
    {
        var thr = new double[slices.Count];
        double prevAlpha = slices[0].AlphaDeg * Math.PI / 180;
        for (int i = 0; i < slices.Count; i++)
        {
            double w = RequirePositive(slices[i].Weight, nameof(Slice.Weight));
            double a = slices[i].AlphaDeg * Math.PI / 180;
            double l = RequirePositive(slices[i].BaseLength, nameof(Slice.BaseLength));
            // The transfer coefficient carries the previous slice's thrust across the change in
            // base angle; the first slice receives none.
            double psi = i == 0 ? 0 : Math.Cos(prevAlpha - a) - Math.Sin(prevAlpha - a) * tanPhi / fs;
            double r = (w * Math.Cos(a) * tanPhi + c * l) / fs;
            // Negative thrust from a slice is passed on unclamped.
            double cur = w * Math.Sin(a) - r + psi * (i == 0 ? 0 : thr[i - 1]);
            thr[i] = cur;
            prevAlpha = a;
        }
        return thr;
    }

    private static double RequirePositive(double v, string name)
    {
        if (v <= 0) throw new ArgumentOutOfRangeException(name, "须为正。");
        return v;
    }

    public sealed record Slice(double Weight, double AlphaDeg, double BaseLength);

    public sealed record Input(IReadOnlyList<Slice> Slices, double Cohesion = 15, double FrictionAngleDeg = 18);

    public sealed record Result(
        double Fs, bool Ok, IReadOnlyList<double> Thrusts, double ExitThrust,
        string ReportText, object[] DrawOps);
}
