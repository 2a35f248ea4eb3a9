/*
 * Computes a steady two-dimensional seepage head field on a rectangular grid by Gauss-Seidel
 * relaxation of Laplace's equation, with fixed heads on the left and right edges and no-flow top
 * and bottom rows. Compute validates and clamps the input, seeds a linear head profile, and
 * relaxes until the largest change falls below 1e-8 or 4000 sweeps pass. It then sums a discharge
 * across the middle column, picks five evenly spaced head levels, and extracts crossing points for
 * each level. These feed DrawOpsBuilder and a text report, and ToIpc flattens the Result.
 */
using System;
using System.Collections.Generic;
using QuateNo.Core.Drawing;

namespace QuateNo.Core.Services.Geo;

/// <summary>
/// 二维渗流计算（二维差分 Laplace 近似，分析级）。
/// 给出二维稳定渗流的总水头场与单位域宽流量，绘制等势线。
/// </summary>
public sealed class SeepageService
{
    public sealed record Input(
        double Length,                   // 计算域长度 m
        double Height,                   // 计算域高度 m
        double HeadLeft,                 // 左边界总水头 m
        double HeadRight,                // 右边界总水头 m
        double Permeability = 1.0e-5,    // 渗透系数 m/s
        int Nx = 21, int Ny = 11);

    public sealed record Result(
        double Length, double Height,
        double HeadLeft, double HeadRight,
        double Discharge,                // 单位域宽渗流量 q = k·i·A
        double[,] Heads,                 // [nx, ny]
        IReadOnlyList<double> EquipotentialLevels,
        string ReportText,
        object[] DrawOps);

    public Result Compute(Input input)
    {
        double L = RequirePositive(input.Length, nameof(input.Length));
        double H = RequirePositive(input.Height, nameof(input.Height));
        // The clamps keep midCol±1 inside the array and leave at least one interior row and
        // column; Nx=2 becomes 5, so midCol is 2.
        int nx = Math.Clamp(input.Nx, 5, 81);
        int ny = Math.Clamp(input.Ny, 4, 41);
        double k = RequirePositive(input.Permeability, nameof(input.Permeability));

        double dx = L / (nx - 1);
        double dy = H / (ny - 1);

        var phi = new double[nx, ny];

        // 初始化内部为线性渐变。
        for (int i = 0; i < nx; i++)
        {
            // The seed varies only by column: with heads 10 and 2 and nx 21, column 10 starts at
            // 6.
            for (int j = 0; j < ny; j++)
                phi[i, j] = input.HeadLeft + (input.HeadRight - input.HeadLeft) * i / (nx - 1);
        }

        // Gauss-Seidel 松弛迭代 Laplace：∇²φ = 0。
        for (int iter = 0; iter < 4000; iter++)
        {
            // Only interior updates count toward convergence; the boundary resets below are not
            // measured.
            double maxDelta = 0;
            for (int i = 1; i < nx - 1; i++)
            {
                for (int j = 1; j < ny - 1; j++)
                {
                    // Writing in place lets later nodes in the same sweep read neighbours already
                    // updated this sweep.
                    double newPhi = 0.25 *
                        (phi[i - 1, j] + phi[i + 1, j] + phi[i, j - 1] + phi[i, j + 1]);
                    maxDelta = Math.Max(maxDelta, Math.Abs(newPhi - phi[i, j]));
                    phi[i, j] = newPhi;
                }
            }

            // 上下边界无渗流（Neumann）：顶/底行各跟随相邻内部行。
            for (int i = 1; i < nx - 1; i++)
            {
                // Copying the adjacent interior row gives zero vertical gradient; the corner nodes
                // are then overwritten by the fixed-head loop.
                phi[i, 0] = phi[i, 1];
                phi[i, ny - 1] = phi[i, ny - 2];
            }
            // 左右（Dirichlet）：常数边界。
            for (int j = 0; j < ny; j++)
            {
                phi[0, j] = input.HeadLeft;
                phi[nx - 1, j] = input.HeadRight;
            }

            // If the threshold is never met, the field from the 4000th sweep is returned without
            // any signal.
            if (maxDelta < 1e-8) break;
        }

        // 单位域宽渗流量 q ≈ -k · (dφ/dx) · A。
        // 沿中间竖剖面逐行取水力坡度，×dy 累加得 q。
        double discharge = 0;
        int midCol = nx / 2;
        // Sums ny-1 strips of height dy with a central difference; for a linear 10→2 drop over 20
        // m with height 8, gradH is -0.4 and q = 1e-5·0.4·8 = 3.2e-5, positive when head falls to
        // the right.
        for (int j = 0; j < ny - 1; j++)
        {
            double gradH = (phi[midCol + 1, j] - phi[midCol - 1, j]) / (2 * dx);
            discharge += -k * gradH * dy;
        }

        // 等势线：按水头线性分布取内部若干线。
        var levels = new List<double>();
        double lo = Math.Min(input.HeadLeft, input.HeadRight);
        double hi = Math.Max(input.HeadLeft, input.HeadRight);
        // Levels sit at sixths of the head range: for 2..10 they are about 3.33, 4.67, 6, 7.33 and
        // 8.67; equal heads give five identical levels.
        for (int t = 1; t <= 5; t++)
            levels.Add(lo + (hi - lo) * t / 6);

        var contours = BuildContours(phi, nx, ny, dx, dy, levels);

        var report =
            $"渗流计算书（二维差分 Laplace，非有限元）\n" +
            $"域 {L:0.###}×{H:0.###} m，上游水头 {input.HeadLeft:0.###} m，下游 {input.HeadRight:0.###} m，" +
            $"k={k:0.###e+0} m/s\n" +
            $"单宽渗流量 q={discharge:0.###e+0} m²/s，等势线 {levels.Count} 条";

        var drawOps = DrawOpsBuilder.SeepageEquipotentials(L, H, contours, discharge);

        return new Result(L, H, input.HeadLeft, input.HeadRight, discharge, phi, levels, report, drawOps);
    }

    /// <summary>均质算例（供测试）。</summary>
    public Result ComputeHomogeneousExample()
    {
        // Ny 9 and the default Nx 21 give a 1 m spacing both ways.
        return Compute(new Input(Length: 20, Height: 8, HeadLeft: 10, HeadRight: 2, Ny: 9));
    }

    /// <summary>
    /// The head grid and level values are left out; only the level count is sent, and discharge is
    /// not rounded.
    /// </summary>
    public object ToIpc(Result r)
    {
        return new
        {
            method = "fd-laplace",
            length = Round(r.Length),
            height = Round(r.Height),
            headLeft = Round(r.HeadLeft),
            headRight = Round(r.HeadRight),
            discharge = r.Discharge,
            equipotentialCount = r.EquipotentialLevels.Count,
            reportText = r.ReportText,
            drawOps = r.DrawOps
        };
    }

    /// <summary>按水平网格边上的等势线跨越判据提取点列（近似）。</summary>
    private static List<(double Level, double[][] Lines)> BuildContours(
        double[,] phi, int nx, int ny, double dx, double dy, IReadOnlyList<double> levels)
    {
        var all = new List<(double Level, double[][] Lines)>();

        foreach (var level in levels)
        {
            var points = new List<double[]>();
            for (int j = 0; j < ny; j++)
            {
                double y = j * dy;
                for (int i = 0; i < nx - 1; i++)
                {
                    double p0 = phi[i, j];
                    double p1 = phi[i + 1, j];
                    double pMin = Math.Min(p0, p1), pMax = Math.Max(p0, p1);
                    // Skips edges that do not bracket the level or are flat, which also guards the
                    // division below.
                    if (level < pMin || level > pMax) continue;
                    if (Math.Abs(pMax - pMin) < 1e-15) continue;
                    double t = (level - p0) / (p1 - p0);
                    double x = (i + t) * dx;
                    points.Add(new[] { x, y, 0.0 });
                }
            }
            // Points are gathered row by row rather than joined into ordered lines, and a level
            // needs at least two of them to be kept.
            if (points.Count >= 2) all.Add((level, points.ToArray()));
        }

        return all;
    }

    private static double RequirePositive(double v, string name)
    {
        if (v <= 0) throw new System.ArgumentOutOfRangeException(name, "须为正。");
        return v;
    }

    private static double Round(double v) => System.Math.Round(v, 4);
}
