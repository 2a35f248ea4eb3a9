/*
 * Turns chainage key points into a densified longitudinal profile and packages it for IPC. Compute
 * sorts the rows and fills each gap between neighbours with evenly spaced interpolated points;
 * ComputeStub feeds it three fixed rows, and BuildIpcParams falls back to that stub when no points
 * are given.
 */
namespace QuateNo.Core.Services.Canal;

/// <summary>
/// 渠道纵断面计算服务。
/// 输入中心线关键点表（桩号/渠底标高/地面标高），输出按桩号排序并线性插值加密后的点集。
/// </summary>
public sealed class CanalVerticalSectionService
{
    /// <summary>纵断面点</summary>
    public sealed record VerticalPoint(double Chainage, double InvertElev, double GroundElev);

    /// <summary>
    /// 按桩号排序，在每对关键桩号之间线性插值加密。
    /// </summary>
    public IReadOnlyList<VerticalPoint> Compute(IReadOnlyList<(double Chainage, double InvertElev, double GroundElev)> rows)
    {
        if (rows.Count == 0) return Array.Empty<VerticalPoint>();
        // Sorting first makes input order irrelevant; equal chainages keep their input order.
        var sorted = rows.OrderBy(r => r.Chainage).ToList();
        if (sorted.Count == 1)
            return new[] { new VerticalPoint(sorted[0].Chainage, sorted[0].InvertElev, sorted[0].GroundElev) };

        var list = new List<VerticalPoint> { new(sorted[0].Chainage, sorted[0].InvertElev, sorted[0].GroundElev) };
        const int stepCount = 4; // 每段等分数
        for (var i = 0; i < sorted.Count - 1; i++)
        {
            var a = sorted[i];
            var b = sorted[i + 1];
            var segLen = b.Chainage - a.Chainage;
            // For a duplicate chainage the end row is not added to the output, though it still
            // starts the next segment's interpolation.
            if (segLen <= 0) continue;
            // Three interior points at quarter steps precede each endpoint; 0 to 100 gives 25, 50,
            // 75, 100, and the invert at 25 is 100 + (99.5 − 100) × 0.25 = 99.875.
            for (var s = 1; s < stepCount; s++)
            {
                var t = (double)s / stepCount;
                var ch = a.Chainage + segLen * t;
                list.Add(new(ch, Lerp(a.InvertElev, b.InvertElev, t), Lerp(a.GroundElev, b.GroundElev, t)));
            }
            list.Add(new(b.Chainage, b.InvertElev, b.GroundElev));
        }
        return list;
    }

    /// <summary>
    /// 样例关键桩号对，用于前端联调与单测。
    /// </summary>
    public IReadOnlyList<VerticalPoint> ComputeStub() => Compute(new[]
    {
        (0.0,   100.0, 102.0),
        (100.0, 99.5,  101.5),
        (200.0, 99.0,  101.0),
    });

    /// <summary>
    /// The stub yields nine points; the chainage list is a deferred Select over points.
    /// </summary>
    public object BuildIpcParams(int projectId, IReadOnlyList<VerticalPoint>? points = null)
    {
        points ??= ComputeStub();
        return new
        {
            status    = "ok",
            projectId,
            pointCount = points.Count,
            chainagePoints = points.Select(p => new { chainage = p.Chainage, invertElev = p.InvertElev, groundElev = p.GroundElev }),
        };
    }

    private static double Lerp(double a, double b, double t) => a + (b - a) * t;
}
