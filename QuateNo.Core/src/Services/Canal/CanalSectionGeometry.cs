/*
 * Builds closed cross-section outlines for canal types and lifts them to world elevations.
 * BuildProfile resolves the type to a catalog key and hands the width and top height to one
 * builder per shape family. Each builder centres its outline on X = 0 with the bottom at Y = 0 and
 * repeats its start vertex to close it.
 */
namespace QuateNo.Core.Services.Canal;

/// <summary>
/// 渠道横断面几何轮廓生成。
/// 坐标系与横剖视口一致：横向 +X 右，竖向 +Y 上，渠底参考 Y = 0。
/// 返回闭合多段线顶点（开口断面自动闭合渠底与顶线）。
/// </summary>
public static class CanalSectionGeometry
{
    public sealed record Point(double X, double Y);

    /// <summary>按断面型式构造几何轮廓（从渠底中心坐标原点起）。</summary>
    public static IReadOnlyList<Point> BuildProfile(
        string sectionType,
        double bottomWidth = 2.0,      // 渠底宽 B (m)
        double depth = 1.5,            // 正常水深 h (m)
        double sideSlope = 1.5,        // 边坡系数 m（1:m）
        double bermWidth = 0.3,        // 马道宽度 m (m)
        double freeboard = 0.2,        // 超高 (m)
        double wallThickness = 0.2,    // 墙厚 (m)
        double innerWidth = 0.0,       // 内宽（矩形/U型）
        double liningThickness = 0.1,  // 衬砌厚度 (m)
        double upperSlope = 1.0)       // 复合型上部边坡
    {
        // A type the catalog cannot find falls back to the plain trapezoid.
        var key = CanalCatalog.FindType(sectionType)?.Key ?? "trapezoid";
        // A positive innerWidth overrides bottomWidth for every shape; zero or less keeps
        // bottomWidth.
        var inner = innerWidth > 0 ? innerWidth : bottomWidth;
        var yTop = depth + freeboard;

        List<Point> pts = key switch
        {
            "rectangular" or "brick" => Rect(inner, yTop, wallThickness),
            "uChannel" or "precastU" => UShape(inner, yTop, wallThickness),
            "monolithic" or "masonry" => LinedTrapezoid(inner, yTop, sideSlope, liningThickness, bermWidth),
            "split" => LinedTrapezoid(inner, yTop, sideSlope, liningThickness, bermWidth, jointGap: 0.05),
            "compound" => Compound(inner, depth, sideSlope, bermWidth, upperSlope, freeboard),
            _ => Trapezoid(inner, yTop, sideSlope, bermWidth),
        };
        return pts;
    }

    // ========== 断面几何生成 ==========

    private static List<Point> Trapezoid(double bottomWidth, double yTop, double sideSlope, double berm)
    {
        var half = bottomWidth / 2.0;
        // Each side widens by yTop times the slope; B = 2, yTop = 1.7, m = 1.5 gives topHalf =
        // 3.55, and a berm of 0.3 pushes the top corners to ±3.85.
        var topHalf = half + yTop * sideSlope;
        return
        [
            new Point(-half - berm, 0), new Point(half + berm, 0),
            new Point(topHalf + berm, yTop), new Point(-topHalf - berm, yTop),
            new Point(-half - berm, 0),
        ];
    }

    private static List<Point> Rect(double width, double yTop, double t)
    {
        var half = width / 2.0;
        return
        [
            new Point(-half - t, 0), new Point(half + t, 0),
            new Point(half + t, yTop), new Point(-half - t, yTop),
            new Point(-half - t, 0),
        ];
    }

    private static List<Point> UShape(double inner, double yTop, double t)
    {
        var half = inner / 2.0;
        // The radius is floored at 0.05 so a zero width still yields a curve.
        var r = Math.Max(0.05, half);
        var pts = new List<Point> { new(-half - t, yTop) };
        const int segs = 8;
        for (var i = 0; i <= segs; i++)
        {
            // Angles run from π to 2π in nine steps, tracing the lower semicircle centred at (0,
            // r): it starts at (-r, r), touches Y = 0 midway and ends at (r, r).
            var ang = Math.PI + i * Math.PI / segs;
            pts.Add(new Point(r * Math.Cos(ang), r + r * Math.Sin(ang)));
        }
        pts.Add(new Point(half + t, yTop));
        pts.Add(new Point(-half - t, yTop));
        return pts;
    }

    private static List<Point> LinedTrapezoid(double bottomWidth, double yTop, double sideSlope, double t, double berm, double jointGap = 0)
    {
        var outer = Trapezoid(bottomWidth, yTop, sideSlope, berm);
        // With a lining or joint gap, the bottom widens by twice the thickness and the berm grows
        // by the gap; inner 2 with t 0.1 becomes 2.2.
        if (t <= 0 && jointGap <= 0) return outer;
        var lined = Trapezoid((bottomWidth / 2 + t) * 2, yTop, sideSlope, berm + jointGap);
        return lined;
    }

    private static List<Point> Compound(double bottomWidth, double depth, double sideSlope, double berm, double upperSlope, double freeboard)
    {
        var half = bottomWidth / 2.0;
        var bankY = depth;
        var bankX = half + depth * sideSlope;
        var topY = depth + freeboard;
        // The upper slope spans only the freeboard height; with B 2, depth 1.5, m 1.5, berm 0.3,
        // freeboard 0.2 and upper slope 1, bankX is 3.25 and topX 3.75.
        var topX = bankX + berm + freeboard * upperSlope;
        return
        [
            new Point(-topX, topY), new Point(-bankX - berm, bankY), new Point(-bankX, bankY),
            new Point(-half, 0), new Point(half, 0), new Point(bankX, bankY),
            new Point(bankX + berm, bankY), new Point(topX, topY), new Point(-topX, topY),
        ];
    }

    /// <summary>
    /// 以断面最低点对齐渠底标高，并加上地面偏移，返回世界坐标下的断面点。
    /// </summary>
    public static IReadOnlyList<Point> FitGroundLine(
        IReadOnlyList<Point> section,
        double invertElev,
        double groundOffset = 0.4)
    {
        if (section.Count == 0) return Array.Empty<Point>();
        var minY = section.Min(p => p.Y);
        // X is kept and every Y shifts equally, so the lowest vertex lands at invertElev +
        // groundOffset, 100.4 for invert 100.
        return section.Select(p => new Point(p.X, invertElev + (p.Y - minY) + groundOffset)).ToList();
    }
}
