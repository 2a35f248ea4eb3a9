/*
 * Fills, flags and exports the rows of a canal longitudinal slope, passing them along as immutable
 * SlopeNode records in which NaN marks a missing value. InterpolateEmptyDesign fills missing
 * design values from neighbouring known rows. ApplyControlNodes flags rows at control chainages,
 * and ApplyHdmGround takes ground levels from HDM stations. The results then go to an anonymous
 * IPC object, CSV text or an xlsx sheet. Each step builds a new list instead of changing the
 * caller's.
 */
using System.Text;
using ClosedXML.Excel;
using QuateNo.Core.Services.Common;
namespace QuateNo.Core.Services.Canal;

/// <summary>
/// 渠道纵坡服务：空白坡插值、控制点识别、地面高程/设计内底赋值、IPC 数据构建。
/// </summary>
public sealed class CanalVerticalSlopeService
{
    public sealed record SlopeNode(double SurveyChainage, double DesignChainage,
        double GroundElev, double DesignInvert, bool IsControl, string Remark = "");

    public sealed record BaseInfo(double DefaultGrade, double StationInterval,
        IReadOnlyList<double> ControlChainages);

    /// <summary>按里程线性插值空白行的设计里程和设计内底。</summary>
    public IReadOnlyList<SlopeNode> InterpolateEmptyDesign(IReadOnlyList<SlopeNode> rows)
    {
        // A copy, so the rows can be replaced by index without touching the caller's list.
        var result = rows.ToList();

        // 线性插值空缺里程
        var chainagePoints = result.Select((n, i) => (n, i))
            .Where(t => !double.IsNaN(t.n.DesignChainage))
            .ToList();

        // With fewer than two rows that have a design chainage there is nothing to interpolate
        // between, and the copy is returned as is.
        if (chainagePoints.Count >= 2)
        {
            for (var i = 0; i < result.Count; i++)
            {
                if (double.IsNaN(result[i].DesignChainage))
                {
                    // With no match these return a default tuple whose n is null. The check below
                    // then leaves rows before the first or after the last known design chainage as
                    // NaN.
                    var prev = chainagePoints.LastOrDefault(k => k.i < i);
                    var next = chainagePoints.FirstOrDefault(k => k.i > i);
                    if (prev.n != null && next.n != null)
                    {
                        // The ratio is taken along the survey chainage, so unevenly spaced
                        // stations get their own share of the span. Without survey chainages it
                        // falls back to row positions.
                        var span = next.n.SurveyChainage - prev.n.SurveyChainage;
                        // Example: the neighbours have survey chainages 100 and 140, and this row
                        // has 110, so the ratio is 0.25. Design chainages 0 and 40 then give 10. A
                        // NaN invert or ground level on a neighbour carries NaN into this row.
                        var ratio = Math.Abs(span) > 1e-9 && !double.IsNaN(result[i].SurveyChainage)
                            ? (result[i].SurveyChainage - prev.n.SurveyChainage) / span
                            : (double)(i - prev.i) / (next.i - prev.i);
                        var dc = prev.n.DesignChainage + ratio * (next.n.DesignChainage - prev.n.DesignChainage);
                        var di = prev.n.DesignInvert + ratio * (next.n.DesignInvert - prev.n.DesignInvert);
                        var ge = prev.n.GroundElev + ratio * (next.n.GroundElev - prev.n.GroundElev);
                        // A ground level or invert the row already has is kept.
                        result[i] = result[i] with
                        {
                            DesignChainage = dc,
                            DesignInvert = double.IsNaN(result[i].DesignInvert) ? di : result[i].DesignInvert,
                            GroundElev = double.IsNaN(result[i].GroundElev) ? ge : result[i].GroundElev
                        };
                    }
                }
            }
        }

        return result;
    }

    /// <summary>标记控制节点。</summary>
    public IReadOnlyList<SlopeNode> ApplyControlNodes(IReadOnlyList<SlopeNode> rows, BaseInfo info)
    {
        // Both sides are rounded to three decimals, so 1000.0004 matches a control chainage of
        // 1000. Every row's flag is set again, so earlier flags are not kept.
        var ccSet = new HashSet<double>(info.ControlChainages.Select(c => Math.Round(c, 3)));
        return rows.Select(n => n with { IsControl = ccSet.Contains(Math.Round(n.DesignChainage, 3)) }).ToList();
    }

    /// <summary>导入 HDM 地面高程。</summary>
    public IReadOnlyList<SlopeNode> ApplyHdmGround(IReadOnlyList<SlopeNode> rows, IReadOnlyList<HdmExportService.HdmStation> hdm)
    {
        // With no HDM stations the same list instance is returned.
        if (hdm.Count == 0) return rows;
        return rows.Select(n =>
        {
            // Rows without a design chainage are looked up by their survey chainage.
            var chainage = double.IsNaN(n.DesignChainage) ? n.SurveyChainage : n.DesignChainage;
            var ge = HdmExportService.InterpolateGround(hdm, chainage);
            // A NaN result keeps the row's existing ground level.
            if (!double.IsNaN(ge)) return n with { GroundElev = ge };
            return n;
        }).ToList();
    }

    /// <summary>构建 IPC 返回数据。</summary>
    public object BuildIpc(IReadOnlyList<SlopeNode> nodes, BaseInfo? info = null)
        => new
        {
            status = "ok",
            pointCount = nodes.Count,
            defaultGrade = info?.DefaultGrade ?? 0.001,
            stationInterval = info?.StationInterval ?? 20.0,
            controlCount = nodes.Count(n => n.IsControl),
            points = nodes.Select(n => new
            {
                n.SurveyChainage,
                n.DesignChainage,
                n.GroundElev,
                invertElev = n.DesignInvert,
                n.IsControl,
                n.Remark
            })
        };

    /// <summary>导出 CSV。</summary>
    public string ExportToCsv(IReadOnlyList<SlopeNode> nodes)
    {
        var sb = new StringBuilder();
        // Each row writes nine fields to line up with the header: four values, four empty columns
        // and the remark.
        sb.AppendLine(string.Join(",", CanalCatalog.ExcelColumns));
        foreach (var n in nodes)
        {
            sb.Append(CanalCatalog.FormatChainage(n.SurveyChainage)).Append(',');
            sb.Append(CanalCatalog.FormatChainage(n.DesignChainage)).Append(',');
            // F writes with the invariant culture, so a decimal comma can never split a field.
            sb.Append(F(n.GroundElev)).Append(',');
            sb.Append(F(n.DesignInvert)).Append(',');
            sb.Append(',');
            sb.Append(',');
            sb.Append(',');
            sb.Append(',');
            // The remark is quoted only when it contains a comma, quote or line break, with inner
            // quotes doubled. For example, a"b becomes "a""b".
            sb.Append(n.Remark.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + n.Remark.Replace("\"", "\"\"") + "\"" : n.Remark).AppendLine();
        }
        return sb.ToString();
    }

    /// <summary>
    /// Uses the CSV layout. Columns 5 to 8 stay blank and the elevations are written as numbers
    /// rather than text.
    /// </summary>
    public void ExportToXlsx(IReadOnlyList<SlopeNode> nodes, string path)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("纵坡");
        for (var c = 0; c < CanalCatalog.ExcelColumns.Count; c++)
            ws.Cell(1, c + 1).Value = CanalCatalog.ExcelColumns[c];

        var row = 2;
        foreach (var n in nodes)
        {
            ws.Cell(row, 1).Value = CanalCatalog.FormatChainage(n.SurveyChainage);
            ws.Cell(row, 2).Value = CanalCatalog.FormatChainage(n.DesignChainage);
            ws.Cell(row, 3).Value = n.GroundElev;
            ws.Cell(row, 4).Value = n.DesignInvert;
            ws.Cell(row, 9).Value = n.Remark;
            row++;
        }
        // Creates the target folder first, because SaveAs needs an existing directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        wb.SaveAs(path);
    }

    /// <summary>
    /// Up to three decimals with no trailing zeros: 12.5 gives "12.5" and 12.3456 gives "12.346".
    /// </summary>
    private static string F(double v) => v.ToString("0.###",
        System.Globalization.CultureInfo.InvariantCulture);
}
