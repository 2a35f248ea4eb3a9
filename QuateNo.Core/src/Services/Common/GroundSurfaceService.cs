/*
 * Generates a synthetic ground profile of evenly spaced points whose elevation falls linearly with
 * chainage.
 */
namespace QuateNo.Core.Services.Common;

/// <summary>纵断面/横断面地面数据。</summary>
public sealed class GroundSurfaceService
{
    public object BuildGroundSurface(string module, double startChainage, double endChainage, int pointCount = 15)
    {
        // Two points is the minimum, so the step divisor pointCount-1 is never zero.
        pointCount = Math.Max(2, pointCount);
        var step = (endChainage - startChainage) / (pointCount - 1);
        var points = new List<object>();
        for (var i = 0; i < pointCount; i++)
        {
            var x = startChainage + step * i;
            // Elevation drops 0.001 per unit of chainage, so chainage 500 gives 101.5.
            var y = 102.0 - x * 0.001;
            points.Add(new { chainage = x, elevation = Math.Round(y, 3) });
        }
        return new { status = "ok", module, pointCount = points.Count, points };
    }
}
