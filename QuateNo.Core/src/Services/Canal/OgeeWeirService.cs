using QuateNo.Core.Drawing;
using QuateNo.Core.Services.Rc;

namespace QuateNo.Core.Services.Canal;

/// <summary>
/// 溢流堰（WES 顶部曲线)：剖面坐标 + 应用 IPC 形状/标注。
/// </summary>
public sealed class OgeeWeirService
{
    public const double Gravity = 9.81;
    public const double WesCd = 0.49;

    public sealed record Input(double Breadth = 12.0, double DesignHead = 2.4,
        double OperatingHead = 2.0, double PierHeight = 6.0);

    public sealed record Result(double Discharge, double DesignHead,
        IReadOnlyList<(double X, double Y)> Profile, string ReportText, object[] DrawOps);

    public Result Compute(Input? input = null)
    {
        input ??= new Input();
        var b = RequirePositive(input.Breadth, nameof(input.Breadth));
        var hd = RequirePositive(input.DesignHead, nameof(input.DesignHead));
        var h = RequirePositive(input.OperatingHead, nameof(input.OperatingHead));
        var pier = RequirePositive(input.PierHeight, nameof(input.PierHeight));
        // Discharge uses operating head H; Hd only shapes the profile. With the defaults,
        // 0.49·12·√19.62·2^1.5 ≈ 73.67 m³/s.
        var q = WesCd * b * Math.Sqrt(2.0 * Gravity) * Math.Pow(h, 1.5);

        // 上游 1/4 圆，下游 y = 0.5·Hd·(x/Hd)^1.85
        var pts = new List<(double X, double Y)>(18);
        var radius = 0.5 * hd;
        // Counting i down runs the arc from (-r, -r) up to the crest at the origin, so points stay
        // ordered upstream to downstream and the crest is the highest point.
        for (var i = 4; i >= 0; i--)
        {
            var ang = i / 4.0 * (Math.PI / 2.0);
            pts.Add((-radius * Math.Sin(ang), -radius * (1.0 - Math.Cos(ang))));
        }
        // Starting at 1 avoids repeating the crest point. Twelve steps of Hd/8 reach 1.5·Hd,
        // giving 17 points in all. Hd=2.4 ends near (3.6, -2.54).
        for (var x = 1; x <= 12; x++)
        {
            var ax = hd * x / 8.0;
            var ay = hd * 0.5 * Math.Pow(ax / hd, 1.85);
            pts.Add((ax, -ay));
        }

        var report =
            $"溢流堰曲线计算书（WES，Cd={WesCd:0.###}，非远盛堰曲线内核）\n" +
            $"堰宽 b={b:0.###} m，设计水头 Hd={hd:0.###} m，运行水头 H={h:0.###} m，堰高 P={pier:0.###} m\n" +
            $"Q=Cd b sqrt(2g) H^1.5={q:0.###} m3/s，下游 y=0.5 Hd (x/Hd)^1.85，轮廓 {pts.Count} 点";
        // Lifts the profile by P so the crest sits at height P, then adds points along the base
        // and up the face at x=-r to where the arc starts.
        var sketch = pts.Select(p => new[] { p.X, p.Y + pier, 0.0 }).ToList();
        sketch.Add(new[] { pts[^1].X, 0.0, 0.0 });
        sketch.Add(new[] { -radius, 0.0, 0.0 });
        sketch.Add(new[] { -radius, pier - radius, 0.0 });

        var ops = DrawOpsBuilder.StructureRebarSketch(
            "WES溢流堰",
            sketch.ToArray(),
            new[] { new[] { 0.0, pier, 0.0 }, new[] { 0.0, pier + h, 0.0 } },
            new[] { $"Q={q:0.#}m³/s", $"Hd={hd:0.##}m", $"H={h:0.##}m" });
        return new Result(q, hd, pts, report, ops);
    }

    public Result ComputeTypical() => Compute(null);

    public object ToIpc(Result r) => new
    {
        method = "wes-ogee",
        discharge = RcFlexure.Round(r.Discharge),
        designHead = RcFlexure.Round(r.DesignHead),
        pointCount = r.Profile.Count,
        reportText = r.ReportText,
        drawOps = r.DrawOps
    };

    private static double RequirePositive(double v, string name)
    {
        if (v <= 0)
            throw new ArgumentOutOfRangeException(name, "须为正。");
        return v;
    }
}
