/*
 * Turns bar items into a rebar schedule: each item becomes a row with count, total length and
 * weight, then the rows are summed and a text report and sketch draw ops are built from them.
 * FromSample and FromMembers only shape their input into bar items before calling Compute. ToIpc
 * flattens a Result into an anonymous payload.
 */
using QuateNo.Core.Drawing;

namespace QuateNo.Core.Services.Rc;

/// <summary>汇总为钢筋表（第一刀：条目重量按长度×密度估算）。</summary>
public sealed class RebarScheduleService
{
    public sealed record BarItem(string Number, int DiaMm, int Count, double LengthM, string Grade = "HRB400");
    public sealed record Row(string Number, int DiaMm, int Count, double LengthM, double TotalLengthM, double WeightKg, string Spec);
    public sealed record Result(IReadOnlyList<Row> Rows, double TotalWeightKg, string ReportText, object[] DrawOps);

    public Result Compute(IReadOnlyList<BarItem> items)
    {
        // An empty list is rejected, so every result has at least one row.
        if (items.Count == 0) throw new ArgumentException("钢筋表不能为空。");
        var rows = items.Select(ToRow).ToList();
        double total = rows.Sum(r => r.WeightKg);
        string report = $"钢筋材料表（{RcFlexure.Grade}，γ={RcFlexure.SteelDensityKgM3:0} kg/m³）\n" +
                        $"{string.Join("；", rows.Select(r => $"{r.Number} {r.Spec} L={r.TotalLengthM:0.##}m {r.WeightKg:0.###}kg"))}\n" +
                        $"合计 {total:0.###} kg";
        // The frame is a closed rectangle 12 wide, with height 1.2 per row plus 1 and at least 2,
        // so three rows give a height of 4.6.
        var draw = DrawOpsBuilder.StructureRebarSketch(
            "钢筋表",
            new[] { new[] { 0.0, 0, 0 }, new[] { 12.0, 0, 0 }, new[] { 12, Math.Max(2, rows.Count * 1.2 + 1), 0 }, new[] { 0, Math.Max(2, rows.Count * 1.2 + 1), 0 }, new[] { 0.0, 0, 0 } },
            [new[] { 0.4, 0.4, 0.0 }, new[] { 11.6, 0.4, 0.0 }],
            rows.Select(r => $"{r.Number} {r.Spec} {r.WeightKg:0.#}kg").Append($"合计 {total:0.#}kg").ToArray());
        return new Result(rows, total, report, draw);
    }

    /// <summary>
    /// A barCount below 1 still yields one bar, N1.
    /// </summary>
    public Result FromSample(int barCount, double lengthM = 6.0, int diaMm = 16) => Compute(
        Enumerable.Range(1, Math.Max(1, barCount))
            .Select(i => new BarItem($"N{i}", diaMm, 1, lengthM))
            .ToArray());

    /// <summary>按本段钢筋明细（来自 IR 的 members 快照）汇总为钢筋表第一刀。</summary>
    public Result FromMembers(IEnumerable<RcFlexure.MemberRebar> members) => Compute(
        members.Select((m, i) => new BarItem(m.Name, m.Layout.DiaMm, m.Layout.Count, m.LengthM)).ToArray());

    /// <summary>
    /// Totals and row lengths and weights pass through RcFlexure.Round; counts and diameters go out
    /// unchanged.
    /// </summary>
    public object ToIpc(Result r) => new
    {
        method = "rebar-schedule",
        grade = "HRB400",
        rowCount = r.Rows.Count,
        totalWeightKg = RcFlexure.Round(r.TotalWeightKg),
        rows = r.Rows.Select(x => new { number = x.Number, spec = x.Spec, diaMm = x.DiaMm, count = x.Count, totalLengthM = RcFlexure.Round(x.TotalLengthM), weightKg = RcFlexure.Round(x.WeightKg) }),
        reportText = r.ReportText,
        drawOps = r.DrawOps
    };

    private static Row ToRow(BarItem item)
    {
        double d = item.DiaMm / 1000.0;
        double a = Math.PI * d * d / 4.0;
        // A count of zero or less is treated as one bar.
        int n = Math.Max(1, item.Count);
        double len = RequirePositive(item.LengthM, nameof(item.LengthM));
        double totalLen = n * len;
        // Weight is cross-section area times total length times steel density, so a 16 mm bar
        // gives about 2.01e-4 m², and 6 m of it gives about 1.206e-3 m³.
        double weight = a * totalLen * RcFlexure.SteelDensityKgM3;
        return new Row(item.Number, item.DiaMm, n, len, totalLen, weight, $"{n}Φ{item.DiaMm}");
    }

    private static double RequirePositive(double v, string name)
    {
        if (v <= 0) throw new ArgumentOutOfRangeException(name, "须为正。");
        return v;
    }
}
