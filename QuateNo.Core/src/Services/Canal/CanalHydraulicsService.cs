/*
 * Computes uniform-flow hydraulics for a trapezoidal canal, optionally widened by a berm, using
 * Manning's formula. Compute validates the input and gets area, wetted perimeter, hydraulic radius
 * and top width from SectionAt. It passes these to Conveyance for discharge, then derives
 * velocity, Froude number and a regime label. Given a design discharge, SolveDepth bisects on
 * depth with the same two functions. ToIpc flattens the result, rounded to four decimals.
 */
using QuateNo.Core.Drawing;

namespace QuateNo.Core.Services.Canal;

/// <summary>
/// 渠道水力与过流能力（Manning 公式均匀流）。
/// </summary>
public sealed class CanalHydraulicsService
{
    public const double Gravity = 9.81;

    /// <param name="BottomWidth">底宽 (m)</param>
    /// <param name="SideSlope">断面内侧边坡 m:1（内侧坡长水平:垂直）</param>
    /// <param name="Depth">水深 (m)</param>
    /// <param name="BermWidth">马道宽度 (m)，0 = 无马道</param>
    /// <param name="BermHeight">马道高程 (m，从渠底起算)，0 = 无马道</param>
    /// <param name="FloodSideSlope">马道以上外侧坡 1:m | 0 沿用内侧边坡</param>
    public sealed record Input(
        double BottomWidth,
        double SideSlope,
        double Depth,
        double ManningN = 0.025,
        double BedSlope = 0.001,
        double? DesignDischarge = null,
        double BermWidth = 0,
        double BermHeight = 0,
        double FloodSideSlope = 0);

    public sealed record Result(
        double Depth,          // 实际水深 (m)
        double Area,          // 过水面积 A = (B + m·y)·y + Σ extra
        double WettedPerimeter, // 湿周 P = B + 2·y·√(1+m²) + Σ extra
        double HydraulicRadius, // 水力半径 R = A / P
        double TopWidth,       // 水面宽 T = B + 2·m·y + extra
        double Discharge,      // 过流量 Q = (1/n)·A·(R)^(2/3)·(i)^0.5
        double Velocity,        // 流速 V = Q / A
        double Froude,          // 弗劳德数 Fr = V / √(g·(A/T))
        double? RequiredDepthForQ, // 若给定设计流量，二分求所需水深
        string Regime,         // 缓流/急流/临界
        string ReportText,
        object[] DrawOps);

    public Result Compute(Input input)
    {
        double B = RequirePositive(input.BottomWidth, nameof(input.BottomWidth));
        double m = input.SideSlope;
        // Side slope alone may be zero, giving a rectangular section; width, depth, roughness and
        // bed slope go through RequirePositive.
        if (m < 0) throw new ArgumentOutOfRangeException(nameof(input.SideSlope), "边坡系数不得为负。");
        double y = RequirePositive(input.Depth, nameof(input.Depth));
        double n = RequirePositive(input.ManningN, nameof(input.ManningN));
        double i = RequirePositive(input.BedSlope, nameof(input.BedSlope));

        // Example without berm: b=2, m=1, y=1 gives A=3, P≈4.83, R≈0.62, T=4, and with n=0.025,
        // i=0.001 Manning gives Q≈2.76 m³/s, V≈0.92 m/s.
        var (A, P, R, T) = SectionAt(B, m, y, input.BermWidth, input.BermHeight, input.FloodSideSlope);
        double Q = Conveyance(A, P, n, i);
        double V = Q / A;
        // Hydraulic depth A/T feeds the Froude number, falling back to y for a near-zero top
        // width; Fr is 0 for a near-zero depth.
        double hD = T > 1e-9 ? A / T : y;
        double Fr = hD > 1e-9 ? V / Math.Sqrt(Gravity * hD) : 0;
        // Froude numbers from 0.9 to 1.1 are labelled near-critical instead of being split at
        // exactly 1.
        string regime = Fr < 0.9 ? "缓流" : Fr > 1.1 ? "急流" : "近临界";

        double? hReq = null;
        // A null or non-positive design discharge leaves RequiredDepthForQ null, and the report
        // says no depth was back-calculated.
        if (input.DesignDischarge is double && input.DesignDischarge > 0)
        {
            hReq = SolveDepth(B, m, n, i, input.DesignDischarge!.Value, input.BermWidth, input.BermHeight, input.FloodSideSlope);
        }

        string report = $"渠道水力计算书（Manning）\n" +
                        $"底宽 b={B:0.###} m，边坡 m={m:0.###}，水深 y={y:0.###} m，n={n:0.###}，i={i:0.######}\n" +
                        $"面积 A={A:0.###} m²，湿周 P={P:0.###} m，水力半径 R={R:0.###} m\n" +
                        $"流量 Q={Q:0.###} m³/s，流速 V={V:0.###} m/s，Fr={Fr:0.###}（{regime}）\n" +
                        $"{(hReq is double hr ? $"设计流量 {input.DesignDischarge:0.###} m³/s 对应水深 {hr:0.###} m" : "未给设计流量，未反算水深")}";

        var ops = Sketch(B, m, y, Q, V, regime);
        return new Result(y, A, P, R, T, Q, V, Fr, hReq, regime, report, ops);
    }

    /// <summary>
    /// Parameter order is width, depth, slope, unlike Input's width, slope, depth; roughness and
    /// bed slope are fixed and no berm is used.
    /// </summary>
    public Result ComputeFromSection(double bottomWidth, double depth, double sideSlope, double? designDischarge = null)
        => Compute(new Input(bottomWidth, sideSlope, depth, ManningN: 0.025, BedSlope: 0.001, DesignDischarge: designDischarge));

    public object ToIpc(Result r) => new
    {
        method = "manning",
        depth = Round(r.Depth),
        area = Round(r.Area),
        wettedPerimeter = Round(r.WettedPerimeter),
        hydraulicRadius = Round(r.HydraulicRadius),
        topWidth = Round(r.TopWidth),
        discharge = Round(r.Discharge),
        velocity = Round(r.Velocity),
        froude = Round(r.Froude),
        requiredDepthForQ = r.RequiredDepthForQ is double hr ? Round(hr) : (double?)null,
        regime = r.Regime,
        reportText = r.ReportText,
        drawOps = r.DrawOps
    };

    private static object[] Sketch(double b, double m, double y, double q, double v, string regime)
    {
        // 断面 + 水深标注 + 文字表
        double tw = b + 2 * m * y;
        // Outline runs from the left water edge down to both bed corners and up to the right edge;
        // the plain trapezoid is drawn even when a berm is set.
        var pts = new double[][] { new double[] { 0, y, 0 }, new double[] { m * y, 0, 0 }, new double[] { m * y + b, 0, 0 }, new double[] { tw, y, 0 } };
        var lines = new double[][][] { new double[][] { new double[] { m * y, y * 0.5, 0 }, new double[] { m * y + b, y * 0.5, 0 } } };
        string[] labels = { $"Q={q:0.##}m³/s", $"V={v:0.##}m/s", regime };
        return DrawOpsBuilder.StructureRebarSketch("渠道水力", pts, lines, labels);
    }

    private static (double Area, double P, double R, double T) SectionAt(
        double b, double m, double y,
        double bermWidth, double bermHeight, double mFlood)
    {
        // The berm branch applies only when berm height and width are both positive and the water
        // stands above the berm.
        if (bermHeight <= 1e-9 || y <= bermHeight + 1e-9 || bermWidth <= 1e-9)
        {
            double a = (b + m * y) * y;
            double p = b + 2 * y * Math.Sqrt(1.0 + m * m);
            double t = b + 2 * m * y;
            return (a, p, a / p, t);
        }

        double h1 = bermHeight;
        double h2 = y - h1;
        double mUpper = mFlood > 0 ? mFlood : m;
        double bAtBerm = b + 2 * m * h1;
        // Example: b=2, m=1, berm at 1 m, berm width 1, y=1.5, no flood slope: bAtBerm=4,
        // aBelow=3+4·0.5=5, aUpper=(2+0.5)·0.5=1.25, area 6.25, top width 7.
        double aBelow = (b + m * h1) * h1 + bAtBerm * h2;
        double aUpper = (2 * bermWidth + mUpper * h2) * h2;
        double area = aBelow + aUpper;
        // Both berm treads count as wetted, giving about 8.24 m in that example.
        double peri = b + 2 * h1 * Math.Sqrt(1.0 + m * m) + 2 * bermWidth + 2 * h2 * Math.Sqrt(1.0 + mUpper * mUpper);
        double top = bAtBerm + 2 * bermWidth + 2 * mUpper * h2;
        return (area, peri, area / peri, top);
    }

    private static double Conveyance(double area, double peri, double n, double s)
    {
        double r = area / peri;
        return (1.0 / n) * area * Math.Pow(r, 2.0 / 3.0) * Math.Sqrt(s);
    }

    private static double SolveDepth(double b, double m, double n, double s, double qTarget,
        double bermWidth, double bermHeight, double mFlood)
    {
        double lo = 1e-4;
        // The upper bound starts at least 20 m above the berm height and doubles up to eight times
        // until it carries the target; conveyance is taken to grow with depth.
        double hi = Math.Max(0.5, bermHeight + 20);
        for (int k = 0; k < 8 && ConveyanceAt(hi) < qTarget; k++, hi *= 2) { }

        double ConveyanceAt(double y) {
            var (A, P, _, _) = SectionAt(b, m, y, bermWidth, bermHeight, mFlood);
            return Conveyance(A, P, n, s);
        }

        // If the target exceeds conveyance even at the final upper bound, lo keeps rising and the
        // result approaches that bound.
        for (int k = 0; k < 48; k++)
        {
            double mid = 0.5 * (lo + hi);
            if (ConveyanceAt(mid) < qTarget) lo = mid; else hi = mid;
        }
        return 0.5 * (lo + hi);
    }

    private static double RequirePositive(double v, string name) { if (v <= 0) throw new ArgumentOutOfRangeException(name, "须为正。"); return v; }
    private static double Round(double v) => Math.Round(v, 4);
}
