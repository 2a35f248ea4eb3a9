/*
 * Computes steady, gradually varied open-channel water-surface profiles. Each method steps depth
 * along a reach with dy/dx = (i − Sf)/(1 − Fr²), and Sf comes from Manning. Compute handles a
 * prismatic trapezoid. ComputeIrregular and ComputeNatural read cross-section point lists through
 * SectionHydraulics or CompoundHydraulics and interpolate the results linearly between stations.
 * All three start at the downstream end, march upstream, then reverse the list.
 * ComputeSpillwayChute instead marches downstream from an upstream control depth. Every method
 * returns stations upstream-first, a text report and a DrawOpsBuilder sketch, and ToIpc flattens a
 * Result.
 */
using QuateNo.Core.Drawing;
using QuateNo.Core.Services.Rc;

namespace QuateNo.Core.Services.Canal;

/// <summary>
/// 明渠恒定渐变流水面线（**标准步进法**）。
///   - 梯形 / 不规则 / 天然复式断面：缓流，下游控制、逆流步进
///   - 溢洪道陡槽：急流，上游控制、顺流步进
/// 输出计算书与 DrawOps 水面线。
/// </summary>
public sealed class WaterSurfaceProfileService
{
    /// <summary>
    /// Shared by every Froude number, friction step and the critical-depth bisection, in m/s².
    /// </summary>
    public const double Gravity = 9.81;

    /// <summary>
    /// One computed point on the profile: Chainage in m along the reach, Depth, mean Velocity Q/A,
    /// Froude number and Manning friction slope Sf at that depth.
    /// </summary>
    public sealed record Station(double Chainage, double Depth, double Velocity, double Froude, double Sf);

    /// <param name="ControlDepth">控制断面水深 m；溢洪道陡槽计算中 ≤0 时取 0.88·yc。</param>
    public sealed record Input(double Discharge,
                               double BottomWidth = 8,
                               double SideSlope = 1.5,
                               double ManningN = 0.025,
                               double BedSlope = 0.0005,
                               double ControlDepth = 2.0,
                               double Length = 200,
                               int Steps = 5);

    /// <summary>
    /// Stations are ordered upstream first in all four compute methods, so [0] is the upstream end
    /// and [^1] the downstream end. Each method yields at least one station.
    /// </summary>
    public sealed record Result(
        IReadOnlyList<Station> Stations,
        string ProfileType,
        string ReportText,
        object[] DrawOps);

    /// <summary>
    /// Depth is stepped one explicit step per interval using the values at the current station. For
    /// the typical input (Q=20, b=8, m=1.5, n=0.025, i=0.0005, y=2, dx=40), the first station gives
    /// A=22, R≈1.446, v≈0.909, Fr≈0.231 and Sf≈0.000316. The next depth upstream is then 2 −
    /// 40·(0.0005 − 0.000316)/0.946 ≈ 1.992.
    /// </summary>
    public Result Compute(Input input)
    {
        double Q = RequirePositive(input.Discharge, nameof(input.Discharge));
        double b = RequirePositive(input.BottomWidth, nameof(input.BottomWidth));
        // A negative side slope is clamped to 0, so the section becomes a rectangle rather than an
        // error.
        double m = Math.Max(0, input.SideSlope);
        double n = RequirePositive(input.ManningN, nameof(input.ManningN));
        double i = RequirePositive(input.BedSlope, nameof(input.BedSlope));
        double y = RequirePositive(input.ControlDepth, nameof(input.ControlDepth));
        double length = RequirePositive(input.Length, nameof(input.Length));
        // The step count is kept between 3 and 40 whatever the caller passes, so a request for 1
        // step still produces 3 intervals.
        int steps = Math.Clamp(input.Steps, 3, 40);
        double dx = length / steps;

        var list = new List<Station>();
        double depth = y;
        for (int k = 0; k <= steps; k++)
        {
            // k=0 is the downstream end at chainage = length, and each pass moves dx upstream.
            double s = length - k * dx;
            double area = (b + m * depth) * depth;
            double wetted = b + 2 * depth * Math.Sqrt(1 + m * m);
            double r = area / wetted;
            double v = Q / area;
            // The value named topW is A/T, the hydraulic depth, and Fr = v/√(g·A/T) uses it. When
            // the top width is effectively zero, the depth itself stands in.
            double topW = b + 2 * m * depth > 1e-9 ? area / (b + 2 * m * depth) : depth;
            double fr = v / Math.Sqrt(Gravity * topW);
            // Manning friction slope Sf = n²v²/R^(4/3).
            double sf = n * n * v * v / Math.Pow(r, 4.0 / 3.0);
            list.Add(new Station(s, depth, v, fr, sf));
            double den = 1 - fr * fr;
            // Near Fr = 1 the step denominator approaches zero. The loop stops there, so the list
            // can hold fewer than steps+1 stations.
            if (Math.Abs(den) < 1e-4) break;
            // Marching upstream subtracts the downstream-directed gradient. Depth is floored at
            // 0.15 m, so a step can never drive it to zero or negative.
            depth = Math.Max(0.15, depth - dx * (i - sf) / den);
        }
        // After reversal the first station is the upstream end. The upstream Froude number then
        // decides the profile label.
        list.Reverse();
        string profileType = list[0].Froude < 1 ? "缓流（下游控制，逆流步进）" : "急流";
        string report =
            $"水面线计算书（标准步进，梯形断面）\n" +
            $"Q={Q:0.###} m³/s，b={b:0.###} m，m={m:0.###}，n={n:0.###}，i={i:0.######}，控制水深 {input.ControlDepth:0.###} m\n" +
            $"{profileType}，站 {list.Count}，上游 y={list[0].Depth:0.###} m，下游 y={list[^1].Depth:0.###} m";
        // The sketch receives the water-surface polyline as (chainage, depth, 0) points, a bed
        // line at elevation 0 through the same chainages, and three label strings.
        object[] ops = DrawOpsBuilder.StructureRebarSketch("水面线",
            list.Select(s => new[] { s.Chainage, s.Depth, 0.0 }).ToArray(),
            new[]
            {
                list.Select(s => new[] { s.Chainage, 0.0, 0.0 }).ToArray(), // 渠底
            },
            new[]
            {
                profileType ?? "",
                $"y上={list[0].Depth:0.##}m",
                $"y下={list[^1].Depth:0.##}m",
            });
        return new Result(list, profileType, report, ops);
    }

    /// <summary>典型渡槽（闸后进水，亚临界下游控制）演示。</summary>
    public Result ComputeTypical() => Compute(new Input(
        Discharge: 20, BottomWidth: 8, SideSlope: 1.5, ManningN: 0.025, BedSlope: 0.0005,
        ControlDepth: 2.0, Length: 200, Steps: 5));

    /// <summary>
    /// **不规则断面**水面线（横断面站间线性插值）。
    /// 缓流：下游控制、逆流步进（Sf 按站 **Manning**）。
    /// </summary>
    public Result ComputeIrregular(double discharge = 20, double manningN = 0.03, double bedSlope = 0.0004,
        double controlDepth = 2.2, int steps = 6)
    {
        double Q = RequirePositive(discharge, nameof(discharge));
        double n = RequirePositive(manningN, nameof(manningN));
        double i = RequirePositive(bedSlope, nameof(bedSlope));
        double y = RequirePositive(controlDepth, nameof(controlDepth));
        // The geometry is the fixed two-section channel. Here depth is water-surface elevation
        // above the sections' zero-elevation bed.
        var sta = TypicalIrregularStations();
        // The reach length comes from the first and last station chainages, so the stations must
        // be in ascending chainage order.
        double length = sta[^1].Chainage - sta[0].Chainage;
        steps = Math.Clamp(steps, 3, 40);
        double dx = length / steps;

        var list = new List<Station>();
        double depth = y;
        for (int k = 0; k <= steps; k++)
        {
            double sRel = length - k * dx;
            // The relative distance sRel is passed as the chainage. It matches the absolute
            // chainage because the first typical station sits at 0.
            var (area, wetted, topW) = InterpolateHydraulics(sta, sRel, depth);
            // A dry or degenerate interpolated section stops the march before any division by area
            // or top width.
            if (area < 1e-6 || wetted < 1e-6 || topW < 1e-6) break;
            double r = area / wetted;
            double v = Q / area;
            // TopWidth here is the true water-surface width, so area/topW is the hydraulic depth.
            double fr = v / Math.Sqrt(Gravity * area / topW);
            double sf = n * n * v * v / Math.Pow(r, 4.0 / 3.0);
            list.Add(new Station(sta[0].Chainage + sRel, depth, v, fr, sf));
            double den = 1 - fr * fr;
            if (Math.Abs(den) < 1e-4) break;
            // The irregular march uses a 0.2 m depth floor.
            depth = Math.Max(0.2, depth - dx * (i - sf) / den);
        }
        // The list is empty only if the very first station was dry. A single zero-velocity station
        // at the first chainage keeps the [0] and [^1] reads below valid.
        if (list.Count == 0)
            list.Add(new Station(sta[0].Chainage, depth, 0, 0, 0));
        list.Reverse();
        string profileType = list.Count > 0 && list[0].Froude < 1 ? "缓流（不规则断面，下游控制）" : "急流（不规则断面）";
        string report =
            $"水面线计算书（不规则断面标准步进，非天然河道全家桶）\n" +
            $"Q={Q:0.###} m³/s，n={n:0.###}，i={i:0.######}，控制水深 {controlDepth:0.###} m\n" +
            $"{profileType}，站 {list.Count}，上游 y={list[0].Depth:0.###} m，下游 y={list[^1].Depth:0.###} m";
        object[] ops = DrawOpsBuilder.StructureRebarSketch("不规则水面线",
            list.Select(s => new[] { s.Chainage, s.Depth, 0.0 }).ToArray(),
            new[] { list.Select(s => new[] { s.Chainage, 0.0, 0.0 }).ToArray() },
            new[] { profileType ?? "", $"y上={list[0].Depth:0.##}m", $"y下={list[^1].Depth:0.##}m" });
        return new Result(list, profileType, report, ops);
    }

    /// <summary>**天然复式河道**水面线（Horton 复合糙率，站间线性插值，下游控制）。</summary>
    public Result ComputeNatural(double discharge = 30, double bedSlope = 0.0003,
        double controlDepth = 2.4, int steps = 8)
    {
        double Q = RequirePositive(discharge, nameof(discharge));
        double i = RequirePositive(bedSlope, nameof(bedSlope));
        double y = RequirePositive(controlDepth, nameof(controlDepth));
        // The three-section compound channel spans chainages 0 to 300. With the default 8 steps,
        // each step is 37.5 m.
        var sta = TypicalNaturalStations();
        double length = sta[^1].Chainage - sta[0].Chainage;
        steps = Math.Clamp(steps, 3, 40);
        double dx = length / steps;
        var list = new List<Station>();
        double depth = y;
        for (int k = 0; k <= steps; k++)
        {
            double sRel = length - k * dx;
            double chain = sta[0].Chainage + sRel;
            // Besides area, wetted perimeter and top width, the natural section also returns a
            // Horton equivalent roughness, interpolated linearly like the others.
            var (area, wetted, topW, nEq) = InterpolateNatural(sta, chain, depth);
            if (area < 1e-6 || wetted < 1e-6 || topW < 1e-6) break;
            double r = area / wetted;
            double v = Q / area;
            double fr = v / Math.Sqrt(Gravity * area / topW);
            // Friction uses the station's composite nEq in place of a single Manning n.
            double sf = nEq * nEq * v * v / Math.Pow(r, 4.0 / 3.0);
            list.Add(new Station(chain, depth, v, fr, sf));
            double den = 1 - fr * fr;
            if (Math.Abs(den) < 1e-4) break;
            // The natural-channel march uses a 0.25 m depth floor.
            depth = Math.Max(0.25, depth - dx * (i - sf) / den);
        }
        if (list.Count == 0)
            list.Add(new Station(sta[0].Chainage, depth, 0, 0, 0));
        list.Reverse();
        string profileType = list.Count > 0 && list[0].Froude < 1 ? "缓流（天然河道，下游控制）" : "急流（天然河道）";
        string report =
            $"水面线计算书（天然河道 Horton 糙率，非不规则全家桶）\n" +
            $"Q={Q:0.###} m³/s，i={i:0.######}，控制水深 {controlDepth:0.###} m，断面 {sta.Count}\n" +
            $"{profileType}，站 {list.Count}，上游 y={list[0].Depth:0.###} m，下游 y={list[^1].Depth:0.###} m";
        object[] ops = DrawOpsBuilder.StructureRebarSketch("天然河道水面线",
            list.Select(s => new[] { s.Chainage, s.Depth, 0.0 }).ToArray(),
            new[] { list.Select(s => new[] { s.Chainage, 0.0, 0.0 }).ToArray() },
            new[] { profileType ?? "", $"y上={list[0].Depth:0.##}m", $"断面={sta.Count}" });
        return new Result(list, profileType, report, ops);
    }

    /// <summary>
    /// **溢洪道陡槽急流**水面线（**标准步进法**，梯形断面）。
    /// 上游控制，计算方向从上游向下游；控制水深缺省取 0.88·yc。
    /// </summary>
    public Result ComputeSpillwayChute(Input? input = null)
    {
        // The default chute is rectangular (m = 0), and its zero control depth selects the 0.88·yc
        // start below.
        input ??= new Input(Discharge: 30, BottomWidth: 8, SideSlope: 0, ManningN: 0.014,
            BedSlope: 0.08, ControlDepth: 0, Length: 80, Steps: 10);
        double q = RequirePositive(input.Discharge, nameof(input.Discharge));
        double b = RequirePositive(input.BottomWidth, nameof(input.BottomWidth));
        double m = Math.Max(0, input.SideSlope);
        double n = RequirePositive(input.ManningN, nameof(input.ManningN));
        double i = RequirePositive(input.BedSlope, nameof(input.BedSlope));
        double length = RequirePositive(input.Length, nameof(input.Length));
        int steps = Math.Clamp(input.Steps, 3, 40);

        double yc = CriticalDepthTrapezoid(q, b, m);
        // ControlDepth at or below 1e-9 skips validation and takes 0.88·yc, floored at 0.12 m. For
        // Q=30 and b=8, yc = (3.75²/9.81)^(1/3) ≈ 1.128, so the start depth is ≈ 0.992 m.
        double y = input.ControlDepth > 1e-9
            ? RequirePositive(input.ControlDepth, nameof(input.ControlDepth))
            : Math.Max(0.12, 0.88 * yc);
        double dx = length / steps;
        var list = new List<Station>();
        for (int k = 0; k <= steps; k++)
        {
            // Chainage runs from 0 downstream, so the list is already upstream-first and needs no
            // reversal.
            double s = k * dx;
            double area = (b + m * y) * y;
            double wetted = b + 2 * y * Math.Sqrt(1 + m * m);
            // These guards keep the divisions finite if the depth floor leaves a very small
            // section.
            double r = area / Math.Max(1e-9, wetted);
            double v = q / Math.Max(1e-9, area);
            double topW = b + 2 * m * y > 1e-9 ? area / (b + 2 * m * y) : y;
            double fr = v / Math.Sqrt(Gravity * Math.Max(1e-6, topW));
            double sf = n * n * v * v / Math.Pow(r, 4.0 / 3.0);
            list.Add(new Station(s, y, v, fr, sf));
            double den = 1 - fr * fr;
            if (Math.Abs(den) < 1e-4) break;
            y = Math.Max(0.08, y + dx * (i - sf) / den); // 顺流步进（区别于逆流步进的 −）
        }
        string profileType = "急流（溢洪道陡槽，上游控制）";
        string report =
            $"溢洪道急流水面线计算书（标准步进，上游控制，非远盛不规则全家桶）\n" +
            $"Q={q:0.###} m³/s，b={b:0.###} m，m={m:0.###}，n={n:0.###}，i={i:0.######}\n" +
            $"yc={yc:0.###} m，控制水深 {list[0].Depth:0.###} m，{profileType}，站 {list.Count}\n" +
            $"上游 y={list[0].Depth:0.###} m Fr={list[0].Froude:0.###}，下游 y={list[^1].Depth:0.###} m Fr={list[^1].Froude:0.###}";
        object[] ops = DrawOpsBuilder.StructureRebarSketch("溢洪道水面线",
            list.Select(s => new[] { s.Chainage, s.Depth, 0.0 }).ToArray(),
            new[] { list.Select(s => new[] { s.Chainage, 0.0, 0.0 }).ToArray() },
            new[] { profileType, $"yc={yc:0.##}m", $"Fr上={list[0].Froude:0.##}" });
        return new Result(list, profileType, report, ops);
    }

    /// <summary>梯形断面临界水深 yc（A³/B = Q²/g 二分）。</summary>
    public static double CriticalDepthTrapezoid(double discharge, double bottomWidth, double sideSlope)
    {
        // The bracket is 0.05 to 20 m. Forty halvings shrink it to about 2e-11 m. A true yc
        // outside the bracket returns a value pinned near the nearer bound.
        double yLo = 0.05, yHi = 20;
        for (int k = 0; k < 40; k++)
        {
            double mid = 0.5 * (yLo + yHi);
            double area = (bottomWidth + sideSlope * mid) * mid;
            double topW = bottomWidth + 2 * sideSlope * mid;
            double K = discharge * discharge / Gravity;
            // A³/T grows with depth for a positive bottom width. Below K = Q²/g the midpoint is
            // too shallow, so the lower bound moves up. With zero top width, left is 0 and the
            // search keeps raising the lower bound.
            double left = topW > 1e-9 ? area * area * area / topW : 0;
            if (left < K) yLo = mid;
            else yHi = mid;
        }

        // The midpoint of the final bracket is returned as yc.
        return 0.5 * (yLo + yHi);
    }
    // ===================== 不规则断面 =====================

    public sealed record OffsetPoint(double Offset, double Elev);
    /// <summary>
    /// One surveyed cross-section: its chainage plus (offset, elevation) points that need not
    /// arrive sorted.
    /// </summary>
    public sealed record IrregularStation(double Chainage, IReadOnlyList<OffsetPoint> Points);

    /// <summary>IPC 输出字段（method 缺省 gvf-standard-step）。</summary>
    public object ToIpc(Result r, string method = "gvf-standard-step") => new
    {
        method,
        profileType = r.ProfileType,
        stationCount = r.Stations.Count,
        upstreamDepth = QuateNo.Core.Services.Rc.RcFlexure.Round(r.Stations[0].Depth),
        downstreamDepth = QuateNo.Core.Services.Rc.RcFlexure.Round(r.Stations[^1].Depth),
        reportText = r.ReportText,
        drawOps = r.DrawOps,
    };

    /// <summary>典型不规则渠道（两断面）。</summary>
    public static IReadOnlyList<IrregularStation> TypicalIrregularStations() => new[]
    {
        new IrregularStation(0, new[]
        {
            new OffsetPoint(-10, 3.2), new OffsetPoint(-4, 0.6), new OffsetPoint(-1.2, 0),
            new OffsetPoint(1.2, 0), new OffsetPoint(5, 0.8), new OffsetPoint(12, 3.5),
        }),
        new IrregularStation(200, new[]
        {
            new OffsetPoint(-8, 3.0), new OffsetPoint(-3, 0.5), new OffsetPoint(-0.8, 0),
            new OffsetPoint(0.8, 0), new OffsetPoint(4, 0.7), new OffsetPoint(9, 3.2),
        }),
    };

    /// <summary>横断面水力要素：A / 湿周 / 水面宽（含水面与边线交点）。</summary>
    public static (double Area, double Wetted, double TopWidth) SectionHydraulics(
        IReadOnlyList<OffsetPoint> pts, double depth)
    {
        // Fewer than two points, or a non-positive depth, gives a dry section of all zeros.
        if (pts.Count < 2 || depth <= 0) return (0, 0, 0);
        // Points are sorted by offset so that consecutive pairs form the bank line from left to
        // right.
        var ord = pts.OrderBy(p => p.Offset).ToList();
        double area = 0, wetted = 0, top = 0;
        for (int i = 0; i < ord.Count - 1; i++)
        {
            double x0 = ord[i].Offset, y0 = ord[i].Elev;
            double x1 = ord[i + 1].Offset, y1 = ord[i + 1].Elev;
            double dx = x1 - x0;
            // Only repeated points are skipped. A vertical wall adds no area or top width, and its
            // wet height to the wetted perimeter.
            if (Math.Abs(dx) < 1e-9 && Math.Abs(y1 - y0) < 1e-9) continue;
            // d0 and d1 are the water depths above each segment end. A segment where both are
            // non-positive is dry and contributes nothing.
            double d0 = depth - y0, d1 = depth - y1;
            if (d0 <= 0 && d1 <= 0) continue;
            double u0 = x0, w0 = d0, u1 = x1, w1 = d1;
            if (d0 <= 0)
            {
                // When the left end is dry, t is the fraction along the segment where the depth
                // reaches zero. For (−10, 3.2)–(−4, 0.6) at depth 2, t = −1.2/−2.6 ≈ 0.462, so the
                // waterline meets the bank at offset ≈ −7.23.
                double t = d0 / (d0 - d1);
                u0 = x0 + t * dx; w0 = 0;
            }
            if (d1 <= 0)
            {
                double t = d0 / (d0 - d1);
                u1 = x0 + t * dx; w1 = 0;
            }
            // Each wet piece adds a trapezoid of depths times width, its sloped length and its
            // horizontal width. In the example above the area is 0.5·1.4·3.23 ≈ 2.26. Water beyond
            // the outermost points is not counted.
            area += 0.5 * (w0 + w1) * (u1 - u0);
            wetted += Math.Sqrt((u1 - u0) * (u1 - u0) + (w1 - w0) * (w1 - w0));
            top += u1 - u0;
        }
        return (Math.Max(0, area), Math.Max(0, wetted), Math.Max(0, top));
    }

    /// <summary>
    /// 典型天然复式河道（三断面）。
    /// 坐标 offset 左负右正；底面高程 0。
    /// </summary>
    public static IReadOnlyList<IrregularStation> TypicalNaturalStations() => new[]
    {
        new IrregularStation(0, new[]
        {
            new OffsetPoint(-18, 4.5), new OffsetPoint(-10, 2.2), new OffsetPoint(-4, 0.5),
            new OffsetPoint(-1.5, 0), new OffsetPoint(1.5, 0), new OffsetPoint(6, 0.6),
            new OffsetPoint(12, 2.4), new OffsetPoint(20, 4.8),
        }),
        new IrregularStation(150, new[]
        {
            new OffsetPoint(-16, 4.2), new OffsetPoint(-9, 2), new OffsetPoint(-3.5, 0.4),
            new OffsetPoint(-1.2, 0), new OffsetPoint(1.2, 0), new OffsetPoint(5, 0.5),
            new OffsetPoint(11, 2.2), new OffsetPoint(18, 4.5),
        }),
        new IrregularStation(300, new[]
        {
            new OffsetPoint(-14, 4.0), new OffsetPoint(-8, 1.8), new OffsetPoint(-3, 0.4),
            new OffsetPoint(-1, 0), new OffsetPoint(1, 0), new OffsetPoint(4.5, 0.5),
            new OffsetPoint(10, 2.0), new OffsetPoint(16, 4.2),
        }),
    };

    /// <summary>
    /// 复式横断面水力（A/P/T + Horton 复合 n）。主槽 |offset|≤mainHalf 用 nMain，
    /// 滩地左负右正分别用 nLeft / nRight。
    /// </summary>
    public static (double Area, double Wetted, double TopWidth, double NEquiv) CompoundHydraulics(
        IReadOnlyList<OffsetPoint> pts, double depth,
        double nLeft = 0.045, double nMain = 0.03, double nRight = 0.045, double mainHalf = 4.0)
    {
        // A dry section reports nMain as its equivalent roughness, so the friction formula keeps a
        // finite n.
        if (pts.Count < 2 || depth <= 0) return (0, 0, 0, nMain);
        var ord = pts.OrderBy(p => p.Offset).ToList();
        double aL = 0, pL = 0;
        double aM = 0, pM = 0;
        double aR = 0, pR = 0;
        double top = 0;
        for (int i = 0; i < ord.Count - 1; i++)
        {
            double x0 = ord[i].Offset, y0 = ord[i].Elev;
            double x1 = ord[i + 1].Offset, y1 = ord[i + 1].Elev;
            double dx = x1 - x0;
            if (Math.Abs(dx) < 1e-9 && Math.Abs(y1 - y0) < 1e-9) continue;
            double d0 = depth - y0, d1 = depth - y1;
            if (d0 <= 0 && d1 <= 0) continue;
            double u0 = x0, w0 = d0, u1 = x1, w1 = d1;
            if (d0 <= 0)
            {
                double t = d0 / (d0 - d1);
                u0 = x0 + t * dx; w0 = 0;
            }
            if (d1 <= 0)
            {
                double t = d0 / (d0 - d1);
                u1 = x0 + t * dx; w1 = 0;
            }
            double a = 0.5 * (w0 + w1) * (u1 - u0);
            double p = Math.Sqrt((u1 - u0) * (u1 - u0) + (w1 - w0) * (w1 - w0));
            top += u1 - u0;
            // Each wet piece is assigned to the left bank, the main channel or the right bank by
            // its midpoint offset compared with ±mainHalf.
            double mid = 0.5 * (u0 + u1);
            if (mid < -mainHalf)
            {
                aL += a; pL += p;
            }
            else if (mid > mainHalf)
            {
                aR += a; pR += p;
            }
            else
            {
                aM += a; pM += p;
            }
        }
        double area = aL + aM + aR;
        double wetted = pL + pM + pR;
        // Horton's composite is nEq = (Σ Pᵢ·nᵢ^1.5 / P)^(2/3). For example, pL=2 at 0.045 and pM=8
        // at 0.03 give (0.0607/10)^(2/3) ≈ 0.0333.
        double sumKinv = pL * Math.Pow(nLeft, 1.5) + pM * Math.Pow(nMain, 1.5) + pR * Math.Pow(nRight, 1.5);
        // Zero wetted perimeter falls back to nMain. If only the main channel is wet, the formula
        // also reduces to nMain.
        double nEq = wetted > 1e-9 ? Math.Pow(sumKinv / wetted, 2.0 / 3.0) : nMain;
        return (Math.Max(0, area), Math.Max(0, wetted), Math.Max(0, top), nEq);
    }

    private static (double Area, double Wetted, double TopWidth, double NEquiv) InterpolateNatural(
        IReadOnlyList<IrregularStation> sta, double chainage, double depth)
    {
        // A single station is used as is at any chainage.
        if (sta.Count == 1) return CompoundHydraulics(sta[0].Points, depth);
        // Chainages outside the surveyed range are clamped to the end sections.
        double s = Math.Clamp(chainage, sta[0].Chainage, sta[^1].Chainage);
        for (int i = 0; i < sta.Count - 1; i++)
        {
            if (s <= sta[i + 1].Chainage)
            {
                double span = sta[i + 1].Chainage - sta[i].Chainage;
                // w is the linear weight toward the downstream section. Chainage 50 between
                // sections at 0 and 150 gives w = 1/3. A zero-length span uses the upstream
                // section alone.
                double w = span < 1e-9 ? 0 : (s - sta[i].Chainage) / span;
                var h0 = CompoundHydraulics(sta[i].Points, depth);
                var h1 = CompoundHydraulics(sta[i + 1].Points, depth);
                return (h0.Area * (1 - w) + h1.Area * w,
                        h0.Wetted * (1 - w) + h1.Wetted * w,
                        h0.TopWidth * (1 - w) + h1.TopWidth * w,
                        h0.NEquiv * (1 - w) + h1.NEquiv * w);
            }
        }
        // This is reached only when the stations are not in ascending chainage order. The last
        // section is then used.
        return CompoundHydraulics(sta[^1].Points, depth);
    }

    private static (double Area, double Wetted, double TopWidth) InterpolateHydraulics(
        IReadOnlyList<IrregularStation> sta, double chainage, double depth)
    {
        // Same interpolation rule as InterpolateNatural, without roughness. Both sections are
        // evaluated at the same depth before their results are blended.
        if (sta.Count == 1) return SectionHydraulics(sta[0].Points, depth);
        double s = Math.Clamp(chainage, sta[0].Chainage, sta[^1].Chainage);
        for (int i = 0; i < sta.Count - 1; i++)
        {
            if (s <= sta[i + 1].Chainage)
            {
                double span = sta[i + 1].Chainage - sta[i].Chainage;
                double w = span < 1e-9 ? 0 : (s - sta[i].Chainage) / span;
                var h0 = SectionHydraulics(sta[i].Points, depth);
                var h1 = SectionHydraulics(sta[i + 1].Points, depth);
                return (h0.Area * (1 - w) + h1.Area * w,
                        h0.Wetted * (1 - w) + h1.Wetted * w,
                        h0.TopWidth * (1 - w) + h1.TopWidth * w);
            }
        }
        return SectionHydraulics(sta[^1].Points, depth);
    }

    /// <summary>
    /// A zero or negative value throws ArgumentOutOfRangeException with the parameter name.
    /// Comparisons with NaN are false, so NaN is returned unchanged.
    /// </summary>
    private static double RequirePositive(double value, string name)
    {
        if (value <= 0) throw new ArgumentOutOfRangeException(name, "须为正。");
        return value;
    }
}
