/*
 * Computes a slope's factor of safety by cutting the soil between the ground line and a trial slip
 * surface into vertical slices of equal width. Three methods use a circular slip surface: the
 * ordinary-slice sum, and Bishop-style and Spencer-style fixed-point iterations. A fourth applies
 * the ordinary-slice sum to a polyline slip surface. Each method builds its slices from the Input
 * geometry and hands the factor, slices and slip points to Finish, which compares the factor with
 * MinFs, writes the report text and asks DrawOpsBuilder for sketch operations. The class holds no
 * state, so the methods can be called in any order.
 */
using QuateNo.Core.Drawing;

namespace QuateNo.Core.Services.Geo;

/// <summary>土方边坡稳定性（瑞典条分近似，JTS：F_S ≥ 1.25）。</summary>
public sealed class SlopeStabilityService
{
    /// <summary>
    /// Finish sets Ok when the factor is at least this value, and the report prints it as the
    /// limit.
    /// </summary>
    public const double MinFs = 1.25;

    // ---------------------------------------------------
    // 瑞典条分法 (Fellenius / Ordinary Method of Slices)
    // FS = Σ[c·L + W·cosα·tanφ] / Σ[W·sinα]
    // 输入：地面线与滑动面圆弧
    // ---------------------------------------------------
    public Result ComputeCircular(Input input)
    {
        // All three circle values must be present before their .Value is read below.
        if (input.CenterX is null || input.CenterY is null || input.Radius is null)
            throw new ArgumentException("圆弧滑面须提供圆心与半径。");

        var r = RequirePositive(input.Radius.Value, nameof(input.Radius));
        double cx = input.CenterX.Value;
        double cy = input.CenterY.Value;
        // A requested count outside 6..80 is pulled to the nearest bound, so 100 becomes 80 and 3
        // becomes 6.
        int n = Math.Clamp(input.SliceCount, 6, 80);
        // The span stops at 0.98 r on each side, so slice midpoints never reach the vertical ends
        // of the circle, where the root goes to zero and the angle to ±90°. For example, cx=16 and
        // r=16 give 0.32..31.68, and with n=20 that makes dx=1.568.
        double xMin = cx - r * 0.98;
        double xMax = cx + r * 0.98;
        double dx = (xMax - xMin) / n;
        double tanPhi = Math.Tan(input.FrictionAngleDeg * Math.PI / 180.0);
        var slices = new List<Slice>();
        var slip = new List<Point>();
        double sumResist = 0, sumDrive = 0;
        for (int i = 0; i < n; i++)
        {
            double xc = xMin + (i + 0.5) * dx;
            double d2 = r * r - (xc - cx) * (xc - cx);
            if (d2 <= 0) continue;
            // The lower root is taken, so the slip surface is the arc below the centre.
            double yBottom = cy - Math.Sqrt(d2);
            double groundY = GroundAt(input.Ground, xc);
            double h = groundY - yBottom;
            // Slices whose ground lies at or below the arc carry no soil and are dropped. The rest
            // keep the full width dx.
            if (h <= 1e-6) continue;
            // The base angle is positive for slices left of the centre and negative to the right.
            // The clamp keeps rounding from pushing the ratio past ±1 before Asin.
            double alpha = -Math.Asin(Math.Clamp((xc - cx) / r, -1.0, 1.0));
            // The weight per unit thickness uses the height at the slice midpoint for the whole
            // width.
            double w = input.UnitWeight * h * dx;
            // The base length is dx/cos α, with cos α held at 0.15 or more, so a steep base counts
            // as at most about 6.67 dx.
            double length = dx / Math.Max(0.15, Math.Cos(alpha));
            // Resistance is cohesion along the base plus the normal weight component times tan φ.
            // There is no pore-pressure term.
            sumResist += input.Cohesion * length + w * Math.Cos(alpha) * tanPhi;
            sumDrive += w * Math.Sin(alpha);
            slices.Add(new Slice(xc, dx, h, alpha * 180 / Math.PI, w));
            slip.Add(new Point(xc, yBottom));
        }
        if (slices.Count < 3 || Math.Abs(sumDrive) <= 1e-9)
            throw new InvalidOperationException("圆弧与地面相交不足，无法条分。");
        // Dividing by the absolute driving sum keeps the factor positive when the angles on the
        // negative side dominate the sum.
        var fs = sumResist / Math.Abs(sumDrive);
        return Finish("fellenius-circular", fs, slices, slip, input.Ground, "瑞典条分");
    }

    /// <summary>简化 Bishop 法（圆弧滑面，迭代求安全系数）。</summary>
    public Result ComputeBishopCircular(Input input)
    {
        if (input.CenterX is null || input.CenterY is null || input.Radius is null)
            throw new ArgumentException("圆弧滑面须提供圆心与半径。");
        var r = RequirePositive(input.Radius.Value, nameof(input.Radius));
        double cx = input.CenterX.Value, cy = input.CenterY.Value;
        int n = Math.Clamp(input.SliceCount, 6, 80);
        double xMin = cx - r * 0.98, xMax = cx + r * 0.98;
        double dx = (xMax - xMin) / n;
        double tanPhi = Math.Tan(input.FrictionAngleDeg * Math.PI / 180.0);
        var slices = new List<Slice>();
        var slip = new List<Point>();
        // The slices are built exactly as in ComputeCircular, but the sums are left to the
        // iteration below.
        for (int i = 0; i < n; i++)
        {
            double xc = xMin + (i + 0.5) * dx;
            double d2 = r * r - (xc - cx) * (xc - cx);
            if (d2 <= 0) continue;
            double yBottom = cy - Math.Sqrt(d2);
            double groundY = GroundAt(input.Ground, xc);
            double h = groundY - yBottom;
            if (h <= 1e-6) continue;
            double alpha = -Math.Asin(Math.Clamp((xc - cx) / r, -1.0, 1.0));
            double w = input.UnitWeight * h * dx;
            slices.Add(new Slice(xc, dx, h, alpha * 180 / Math.PI, w));
            slip.Add(new Point(xc, yBottom));
        }
        if (slices.Count < 3)
            throw new InvalidOperationException("圆弧与地面相交不足，无法条分。");

        // Bishop 迭代求 FS
        double fs = 1.30;
        // This is a fixed-point iteration from 1.30, capped at 30 passes. It stops when a step
        // changes the factor by less than 1e-4. Otherwise the value from the last pass is
        // returned.
        for (int iter = 0; iter < 30; iter++)
        {
            double num = 0, den = 0;
            foreach (var s in slices)
            {
                double alpha = s.AlphaDeg * Math.PI / 180.0;
                // m_α = cos α + sin α·tan φ / Fs depends on the current estimate, which is why the
                // factor must be iterated.
                double mGamma = Math.Cos(alpha) + Math.Sin(alpha) * tanPhi / fs;
                // The magnitude is raised to 0.2 while the sign is kept, with zero treated as
                // positive. For example, -0.05 becomes -0.2. This limits how much one steep slice
                // can add to the numerator.
                if (Math.Abs(mGamma) < 0.2) mGamma = 0.2 * Math.CopySign(1, mGamma == 0 ? 1 : mGamma);
                // c·l·cosα is c times the slice width b.
                num += (input.Cohesion * s.Width + s.Weight * tanPhi) / mGamma;
                den += s.Weight * Math.Sin(alpha);
            }
            // With a near-zero driving sum the estimate is kept, so the next check breaks out
            // immediately.
            var newFs = Math.Abs(den) < 1e-9 ? fs : num / Math.Abs(den);
            if (Math.Abs(newFs - fs) < 1e-4) { fs = newFs; break; }
            fs = newFs;
        }
        return Finish("bishop-simplified", fs, slices, slip, input.Ground, "简化 Bishop");
    }

    /// <summary>简化 Spencer 法（圆弧滑面，迭代求安全系数）。</summary>
    public Result ComputeSpencerCircular(Input input)
    {
        if (input.CenterX is null || input.CenterY is null || input.Radius is null)
            throw new ArgumentException("圆弧滑面须提供圆心与半径。");
        var r = RequirePositive(input.Radius.Value, nameof(input.Radius));
        double cx = input.CenterX.Value, cy = input.CenterY.Value;
        int n = Math.Clamp(input.SliceCount, 6, 80);
        double xMin = cx - r * 0.98, xMax = cx + r * 0.98;
        double dx = (xMax - xMin) / n;
        double phiRad = input.FrictionAngleDeg * Math.PI / 180.0;
        double tanPhi = Math.Tan(phiRad);
        // The interslice force angle is fixed at half the friction angle rather than solved for.
        // For example, φ=20° gives δ=10°.
        double deltaRad = 0.5 * phiRad;
        var slices = new List<Slice>();
        var slip = new List<Point>();
        for (int i = 0; i < n; i++)
        {
            double xc = xMin + (i + 0.5) * dx;
            double d2 = r * r - (xc - cx) * (xc - cx);
            if (d2 <= 0) continue;
            double yBottom = cy - Math.Sqrt(d2);
            double groundY = GroundAt(input.Ground, xc);
            double h = groundY - yBottom;
            if (h <= 1e-6) continue;
            double alpha = -Math.Asin(Math.Clamp((xc - cx) / r, -1.0, 1.0));
            double w = input.UnitWeight * h * dx;
            slices.Add(new Slice(xc, dx, h, alpha * 180 / Math.PI, w));
            slip.Add(new Point(xc, yBottom));
        }
        if (slices.Count < 3)
            throw new InvalidOperationException("圆弧与地面相交不足，无法条分。");

        // Spencer 简化：考虑条间力倾角 δ，M_γ 分母用 cos(α - δ)
        double fs = 1.30;
        for (int iter = 0; iter < 30; iter++)
        {
            double num = 0, den = 0;
            foreach (var s in slices)
            {
                double alpha = s.AlphaDeg * Math.PI / 180.0;
                // Only m_α is shifted by δ. With φ=0, both δ and tan φ vanish, so m_α reduces to
                // cos α.
                double mGamma = Math.Cos(alpha - deltaRad) + Math.Sin(alpha - deltaRad) * tanPhi / fs;
                if (Math.Abs(mGamma) < 0.2) mGamma = 0.2 * Math.CopySign(1, mGamma == 0 ? 1 : mGamma);
                // c·l·cosα is c times the slice width b.
                num += (input.Cohesion * s.Width + s.Weight * tanPhi) / mGamma;
                // The driving term still uses the unshifted base angle.
                den += s.Weight * Math.Sin(alpha);
            }
            var newFs = Math.Abs(den) < 1e-9 ? fs : num / Math.Abs(den);
            if (Math.Abs(newFs - fs) < 1e-4) { fs = newFs; break; }
            fs = newFs;
        }
        return Finish("spencer-simplified", fs, slices, slip, input.Ground, "简化 Spencer");
    }

    /// <summary>折线滑面瑞典条分（显式滑弧折点）。</summary>
    public Result ComputePolyline(Input input)
    {
        var poly = input.SlipPolyline ?? throw new ArgumentException("折线滑面须提供 SlipPolyline。");
        if (poly.Count < 2) throw new ArgumentException("折线滑面至少两个点。");
        // Sorting by X means vertex order in the input does not matter. The slices span from the
        // smallest X to the largest.
        var pts = poly.OrderBy(p => p.X).ToList();
        int n = Math.Clamp(input.SliceCount, 6, 80);
        double x0 = pts[0].X, x1 = pts[pts.Count - 1].X;
        double dx = (x1 - x0) / n;
        double tanPhi = Math.Tan(input.FrictionAngleDeg * Math.PI / 180.0);
        var slices = new List<Slice>();
        double sumResist = 0, sumDrive = 0;
        for (int i = 0; i < n; i++)
        {
            double xc = x0 + (i + 0.5) * dx;
            // 滑面 y
            double yBottom = PolyAt(pts, xc);
            double groundY = GroundAt(input.Ground, xc);
            double h = groundY - yBottom;
            if (h <= 1e-6) continue;
            // The base angle comes from the polyline segment that contains the midpoint. It is
            // positive where the slip line rises with increasing x.
            var (ax0, ay0, ax1, ay1) = SegmentAt(pts, xc);
            double alpha = Math.Atan2(ay1 - ay0, ax1 - ax0);
            double w = input.UnitWeight * h * dx;
            double length = dx / Math.Max(0.15, Math.Cos(alpha));
            sumResist += input.Cohesion * length + w * Math.Cos(alpha) * tanPhi;
            sumDrive += w * Math.Sin(alpha);
            slices.Add(new Slice(xc, dx, h, alpha * 180 / Math.PI, w));
        }
        // Two slices are enough here, unlike the circular methods, which need three.
        if (slices.Count < 2 || Math.Abs(sumDrive) <= 1e-9)
            throw new InvalidOperationException("折线滑面条分失败。");
        var fs = sumResist / Math.Abs(sumDrive);
        // The sorted vertices themselves are passed as slip points, not the slice base points.
        return Finish("fellenius-polyline", fs, slices, pts, input.Ground, "瑞典条分");
    }

    /// <summary>JTS 均质土坡示例（附录 A.3）。</summary>
    public Result ComputeHomogeneousExample()
        => ComputeCircular(new Input(
            Ground: [new Point(0, 8), new Point(8, 8), new Point(24, 0), new Point(40, 0)],
            Cohesion: 15,
            FrictionAngleDeg: 20,
            UnitWeight: 19,
            CenterX: 16,
            CenterY: 18,
            Radius: 16,
            SliceCount: 20));

    /// <summary>
    /// Only the summary fields are exposed, with the factor rounded to 4 decimals. The slices and
    /// slip points are left out.
    /// </summary>
    public object ToIpc(Result r) => new
    {
        method = r.Method,
        fs = Round(r.Fs),
        ok = r.Ok,
        sliceCount = r.SliceCount,
        reportText = r.ReportText,
        drawOps = r.DrawOps,
    };

    private static Result Finish(string method, double fs, List<Slice> slices, IReadOnlyList<Point> slip, IReadOnlyList<Point> ground, string title = "瑞典条分")
    {
        bool ok = fs >= MinFs;
        // The report prints the factor to three decimals and states whether it meets MinFs.
        var report = $"边坡稳定计算书（{title} / {method}）\n条分数 {slices.Count}，安全系数 Fs={fs:0.###}（≥{MinFs}，{(ok ? "满足" : "不满足")}）";
        // Points are passed to the sketch as [x, y, 0] triples.
        var draw = DrawOpsBuilder.SlopeStabilitySketch(
            ground.Select(p => new[] { p.X, p.Y, 0.0 }).ToArray(),
            slip.Select(p => new[] { p.X, p.Y, 0.0 }).ToArray(),
            fs);
        return new Result(method, fs, ok, slices.Count, slices, slip, report, draw);
    }

    /// <summary>
    /// The ground points are re-sorted on every call, so unsorted input is accepted. An empty
    /// ground line throws.
    /// </summary>
    private static double GroundAt(IReadOnlyList<Point> ground, double x)
    {
        if (ground.Count == 0) throw new ArgumentException("须提供地面线。");
        var sorted = ground.OrderBy(p => p.X).ToList();
        return PolyAt(sorted, x);
    }

    /// <summary>
    /// Linear interpolation over points sorted by X. Outside the range the end heights extend flat.
    /// In the example ground, x=16 lies between (8,8) and (24,0), so t=0.5 gives 4.
    /// </summary>
    private static double PolyAt(IReadOnlyList<Point> pts, double x)
    {
        if (x <= pts[0].X) return pts[0].Y;
        if (x >= pts[pts.Count - 1].X) return pts[pts.Count - 1].Y;
        for (int i = 0; i < pts.Count - 1; i++)
        {
            var a = pts[i]; var b = pts[i + 1];
            if (x >= a.X && x <= b.X)
            {
                // A zero-width segment gives t=0 instead of dividing by zero.
                double t = (b.X - a.X) < 1e-12 ? 0 : (x - a.X) / (b.X - a.X);
                return a.Y + t * (b.Y - a.Y);
            }
        }
        return pts[pts.Count - 1].Y;
    }

    /// <summary>
    /// Returns the first segment whose X range contains x, falling back to the last segment.
    /// ComputePolyline only asks for midpoints inside the range, and at least two points are
    /// required.
    /// </summary>
    private static (double, double, double, double) SegmentAt(IReadOnlyList<Point> pts, double x)
    {
        for (int i = 0; i < pts.Count - 1; i++)
            if (x >= pts[i].X && x <= pts[i + 1].X)
                return (pts[i].X, pts[i].Y, pts[i + 1].X, pts[i + 1].Y);
        var a = pts[pts.Count - 2]; var b = pts[pts.Count - 1];
        return (a.X, a.Y, b.X, b.Y);
    }

    private static double RequirePositive(double v, string name)
    {
        // Zero counts as invalid, and the exception carries the parameter name.
        if (v <= 0) throw new ArgumentOutOfRangeException(name, "须为正。");
        return v;
    }

    private static double Round(double v) => Math.Round(v, 4);

    public sealed record Point(double X, double Y);

    /// <summary>
    /// Ground is used by every method. The circle values are needed by the circular methods and
    /// SlipPolyline by ComputePolyline. SliceCount defaults to 16 and is clamped to 6..80 when
    /// used.
    /// </summary>
    public sealed record Input(
        IReadOnlyList<Point> Ground,
        double Cohesion,
        double FrictionAngleDeg,
        double UnitWeight,
        double? CenterX = null,
        double? CenterY = null,
        double? Radius = null,
        IReadOnlyList<Point>? SlipPolyline = null,
        int SliceCount = 16);

    /// <summary>
    /// X is the slice midpoint, Height is measured there, AlphaDeg is the base angle in degrees,
    /// and Weight is per unit thickness.
    /// </summary>
    public sealed record Slice(double X, double Width, double Height, double AlphaDeg, double Weight);

    /// <summary>
    /// Ok mirrors Fs ≥ MinFs, and SliceCount equals the number of entries in Slices.
    /// </summary>
    public sealed record Result(
        string Method,
        double Fs,
        bool Ok,
        int SliceCount,
        IReadOnlyList<Slice> Slices,
        IReadOnlyList<Point> SlipPoints,
        string ReportText,
        object[] DrawOps);
}
