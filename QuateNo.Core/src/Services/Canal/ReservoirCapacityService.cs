/*
 * Computes reservoir storage from a water level–area table by the trapezoidal rule and returns it
 * as a report string and drawing operations. ComputeTypical builds a table from a built-in one and
 * passes it to Compute, and ToIpc flattens a Result.
 */
using QuateNo.Core.Drawing;

namespace QuateNo.Core.Services.Canal;

/// <summary>水库库容曲线（水位–面积表），梯形积分。</summary>
public sealed class ReservoirCapacityService
{
    public sealed record LevelArea(double Elevation, double Area);

    public sealed record Result(IReadOnlyList<LevelArea> Curve, double Capacity, string ReportText, object[] DrawOps);

    public Result Compute(IReadOnlyList<LevelArea> curve)
    {
        // Below two points there is no interval to integrate.
        if (curve.Count < 2) throw new ArgumentException("水位–面积至少 2 点。");
        // Sorting by elevation keeps each height step non-negative whatever the input order, and
        // repeated elevations add a zero-height slice.
        var sorted = curve.OrderBy(p => p.Elevation).ToList();

        double vol = 0;
        for (var i = 0; i < sorted.Count - 1; i++)
        {
            var dh = sorted[i + 1].Elevation - sorted[i].Elevation;
            vol += 0.5 * (sorted[i].Area + sorted[i + 1].Area) * dh;
        }

        var report = $"水库库容计算书（水位–面积梯形积分）\n水位 {sorted.Count} 点，坝前水位 {sorted[^1].Elevation:0.###} m，库容 V={vol:0.###} m³";

        // The sketch's x axis is area divided by 8000, at least 8 wide; a top area of 80000 gives
        // 10.
        var maxA = Math.Max(8, sorted[^1].Area / 8000);
        var drawOps = DrawOpsBuilder.StructureRebarSketch("库容",
            [[0,sorted[0].Elevation,0],[maxA,sorted[0].Elevation,0],[maxA,sorted[^1].Elevation,0],[0,sorted[^1].Elevation,0],[0,sorted[0].Elevation,0]],
            [[.. sorted.Select(p=>new[]{p.Area/8000.0,p.Elevation,0.0})]],
            [$"V={vol:0.###e+0} m³"]);

        return new Result(sorted, vol, report, drawOps);
    }

    /// <summary>
    /// The typical table up to peakElevation, the area there interpolated between its neighbours (past
    /// the table, the nearest pair). Up to 108 the trapezoids sum to 8000+30000+67000+125000 = 230000 m³.
    /// </summary>
    public Result ComputeTypical(double peakElevation = 108)
    {
        LevelArea[] table = [new(100, 0), new(102, 8000), new(104, 22000), new(106, 45000), new(108, 80000)];
        var i = Array.FindIndex(table, p => p.Elevation >= peakElevation);
        // Above 108 the last pair is used, and at or below 100 the first pair; in that low case
        // only the peak point reaches Compute, which throws.
        i = Math.Max(1, i < 0 ? table.Length - 1 : i);
        var (a, b) = (table[i - 1], table[i]);
        // For a peak of 103, the pair 102 and 104 gives 8000 + 14000 × 0.5 = 15000.
        var area = a.Area + (b.Area - a.Area) * (peakElevation - a.Elevation) / (b.Elevation - a.Elevation);
        return Compute([.. table.Where(p => p.Elevation < peakElevation), new(peakElevation, area)]);
    }

    public object ToIpc(Result r) => new { method = "reservoir-capacity", levelCount = r.Curve.Count, capacity = r.Capacity, reportText = r.ReportText, drawOps = r.DrawOps };
}
