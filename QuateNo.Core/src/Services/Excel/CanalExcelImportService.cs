/*
 * Turns canal section sheets (xlsx, xls, or comma- or tab-delimited text) into CanalSectionRow
 * lists, and then into LsSectionRow database records. Every reader first yields a list of trimmed
 * string cell arrays, which ParseRows then classifies. If the first row names the known columns,
 * the rows go through ParseNamed and then Interpolate; otherwise each row is read as a legacy
 * chainage and invert pair. ToDbRows stores legacy rows as chainage and invert text and named rows
 * as JSON plus a template name, and TryFromDbRow reads either form back. EnsureTemplatesExist is a
 * separate check that callers run against the template names that exist.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using QuateNo.Core.Models;
using QuateNo.Core.Services.Canal;
using ClosedXML.Excel;
using ExcelDataReader;

namespace QuateNo.Core.Services.Excel;

public sealed class CanalExcelImportService
{
    public IReadOnlyList<LsSectionRow> ParseTabDelimited(string content, int projectId)
        => ToDbRows(ParseContent(content, projectId), projectId);

    public IReadOnlyList<LsSectionRow> ParseXlsx(string filePath, int projectId)
        => ToDbRows(ParseFileToRows(filePath), projectId);

    public IReadOnlyList<CanalSectionRow> ParseFileToRows(string filePath)
    {
        // The extension is lowercased so ".XLSX" and ".xlsx" take the same branch; the text
        // formats go through ParseContent, which picks tab or comma per line.
        string extension = Path.GetExtension(filePath).ToLowerInvariant();
        return extension switch
        {
            ".xlsx" => ParseRows(ReadXlsxLines(filePath), 0),
            ".xls" => ParseRows(ReadXlsLines(filePath), 0),
            ".csv" or ".txt" or ".tsv" => ParseContent(File.ReadAllText(filePath), 0),
            _ => throw new NotSupportedException("不支持的文件格式: " + extension)
        };
    }

    public async Task<IReadOnlyList<LsSectionRow>> ImportFileAsync(string filePath, int projectId, CancellationToken ct = default)
    {
        // Yield hands control back to the caller first; the parse itself then runs synchronously
        // in the continuation.
        await Task.Yield();
        return ToDbRows(ParseFileToRows(filePath), projectId);
    }

    /// <summary>
    /// Reverses ToDbRows: FreezeData starting with '{' is read as a JSON-serialised named row,
    /// otherwise as a legacy chainage string with the invert held in NoFreezeData.
    /// </summary>
    public static CanalSectionRow? TryFromDbRow(LsSectionRow row)
    {
        if (!string.IsNullOrWhiteSpace(row.FreezeData) && row.FreezeData.TrimStart().StartsWith('{'))
        {
            try
            {
                // A deserialisation failure is swallowed, so the row falls through to the legacy
                // reading below.
                CanalSectionRow? original = JsonSerializer.Deserialize<CanalSectionRow>(row.FreezeData);
                // RowIndex is taken from the database row rather than the JSON, and
                // LegacyTwoColumn stays false, so ToDbRows would write this row back as JSON
                // again.
                if (original is not null)
                    return new CanalSectionRow
                    {
                        RowIndex = row.RowIndex,
                        SurveyChainage = original.SurveyChainage,
                        DesignChainage = original.DesignChainage,
                        OriginalInvert = original.OriginalInvert,
                        DesignInvert = original.DesignInvert,
                        GroundType = original.GroundType,
                        TemplateName = original.TemplateName,
                        LeftOffset = original.LeftOffset,
                        RightOffset = original.RightOffset,
                        Remark = original.Remark,
                        Interpolated = original.Interpolated
                    };
            }
            catch
            {
            }
        }

        // Both inverts come from the single value in NoFreezeData and default to 100 when it is
        // null or not a number.
        double chainage = CanalCatalog.ParseChainage(row.FreezeData);
        return new CanalSectionRow
        {
            RowIndex = row.RowIndex,
            SurveyChainage = double.IsNaN(chainage) ? row.RowIndex * 20d : chainage,
            DesignChainage = double.IsNaN(chainage) ? row.RowIndex * 20d : chainage,
            DesignInvert = ParseNum(row.NoFreezeData ?? "", 100d),
            OriginalInvert = ParseNum(row.NoFreezeData ?? "", 100d),
            TemplateName = "",
            LegacyTwoColumn = true
        };
    }

    private static List<string[]> ReadXlsxLines(string filePath)
    {
        using XLWorkbook workbook = new(filePath);
        IXLWorksheet worksheet = workbook.Worksheet(1);
        // An empty sheet has no used range and yields no lines, which ParseRows turns into an
        // empty result.
        IXLRange? range = worksheet.RangeUsed();
        if (range is null)
            return new();
        List<string[]> lines = new();
        foreach (IXLRangeRow row in range.RowsUsed())
        {
            // Rows are padded to at least nine cells; cells beyond the sheet's content read as
            // empty strings.
            string[] cells = new string[Math.Max(9, range.ColumnCount())];
            for (int i = 1; i <= cells.Length; i++)
                cells[i - 1] = row.Cell(i).GetString().Trim();
            lines.Add(cells);
        }
        return lines;
    }

    public IReadOnlyList<CanalSectionRow> ParseContent(string content, int projectId)
    {
        List<string[]> lines = new();
        // Blank lines are dropped by RemoveEmptyEntries and by the whitespace check. A line
        // containing any tab is split on tabs only, otherwise on commas, so the delimiter can
        // differ from line to line.
        foreach (string raw in content.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;
            string[] cells = raw.Contains('\t') ? raw.Split('\t') : raw.Split(',');
            lines.Add(cells.Select(c => c.Trim()).ToArray());
        }
        return ParseRows(lines, projectId);
    }

    public IReadOnlyList<CanalSectionRow> ParseRows(IReadOnlyList<string[]> lines, int projectId)
    {
        // Empty input returns an empty list before lines[0] is touched.
        if (lines.Count == 0)
            return Array.Empty<CanalSectionRow>();
        // A cell mentioning design chainage, template name or original invert selects the
        // named-column format, in which MapHeader throws if any required column is missing.
        if (LooksLikeNamedHeader(lines[0]))
            return Interpolate(ParseNamed(lines));

        // In the legacy format the first row is skipped only when its first cell mentions chainage
        // or index; otherwise it is treated as data.
        bool header = LooksLikeHeader(lines[0]);
        List<CanalSectionRow> list = new();
        int index = 0;
        for (int r = header ? 1 : 0; r < lines.Count; r++)
        {
            string[] cols = lines[r];
            // Blank rows are skipped without advancing index, so RowIndex stays consecutive over
            // the kept rows.
            if (cols.Length == 0 || cols.All(string.IsNullOrWhiteSpace))
                continue;
            double chainage = CanalCatalog.ParseChainage(cols[0]);
            // Example: a second cell "85.3" gives both inverts 85.3; a missing or non-numeric
            // second cell gives 100.
            double invert = cols.Length > 1 && double.TryParse(cols[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : 100d;
            // An unreadable chainage falls back to RowIndex·20, as TryFromDbRow reads it back.
            list.Add(new CanalSectionRow
            {
                RowIndex = index,
                SurveyChainage = double.IsNaN(chainage) ? index * 20d : chainage,
                DesignChainage = double.IsNaN(chainage) ? index * 20d : chainage,
                DesignInvert = invert,
                OriginalInvert = invert,
                LegacyTwoColumn = true
            });
            index++;
        }
        return list;
    }

    /// <summary>
    /// The legacy binary workbook is read with the same rules as ReadXlsxLines: the first sheet,
    /// rows with any content, at least nine trimmed cells.
    /// </summary>
    private static List<string[]> ReadXlsLines(string filePath)
    {
        // The binary format stores its text in Windows code pages.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        using FileStream stream = File.OpenRead(filePath);
        using IExcelDataReader reader = ExcelReaderFactory.CreateBinaryReader(stream);
        List<string[]> lines = new();
        while (reader.Read())
        {
            string[] cells = new string[Math.Max(9, reader.FieldCount)];
            for (int i = 0; i < cells.Length; i++)
                cells[i] = i < reader.FieldCount ? Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture)?.Trim() ?? "" : "";
            if (cells.Any(c => c.Length > 0))
                lines.Add(cells);
        }
        return lines;
    }

    public IReadOnlyList<CanalSectionRow> Interpolate(IReadOnlyList<CanalSectionRow> rows)
    {
        // Rows are copied first so the caller's list is not modified; Interpolated and
        // LegacyTwoColumn are not carried into the copies.
        List<CanalSectionRow> list = rows.Select(r => new CanalSectionRow
        {
            RowIndex = r.RowIndex,
            SurveyChainage = r.SurveyChainage,
            DesignChainage = r.DesignChainage,
            OriginalInvert = r.OriginalInvert,
            DesignInvert = r.DesignInvert,
            GroundType = r.GroundType,
            TemplateName = r.TemplateName,
            LeftOffset = r.LeftOffset,
            RightOffset = r.RightOffset,
            Remark = r.Remark
        }).ToList();
        // Anchors are the rows that already have a design chainage, paired with their list
        // positions.
        List<(CanalSectionRow Row, int Index)> anchors = list.Select((n, i) => (n, i)).Where(t => !double.IsNaN(t.n.DesignChainage)).ToList();
        for (int i = 0; i < list.Count; i++)
        {
            if (!double.IsNaN(list[i].DesignChainage))
                continue;
            (CanalSectionRow? a, int ai) = anchors.LastOrDefault(k => k.Index < i);
            (CanalSectionRow? b, int bi) = anchors.FirstOrDefault(k => k.Index > i);
            if (a is null || b is null)
                continue;
            // Example: anchors at positions 2 (chainage 40, invert 10) and 5 (chainage 100, invert
            // 13); row 3 gets t = 1/3, chainage 60 and invert 11.
            double t = (double)(i - ai) / Math.Max(1, bi - ai);
            list[i].DesignChainage = Lerp(a.DesignChainage, b.DesignChainage, t);
            list[i].DesignInvert = Lerp(a.DesignInvert, b.DesignInvert, t);
            list[i].Interpolated = true;
        }
        foreach (CanalSectionRow row in list)
        {
            // The second pass copies the design invert into a missing original invert, and gives a
            // still-missing design chainage the survey chainage, which may itself be NaN.
            if (double.IsNaN(row.OriginalInvert))
                row.OriginalInvert = row.DesignInvert;
            if (double.IsNaN(row.DesignChainage))
                row.DesignChainage = row.SurveyChainage;
        }
        return list;
    }

    public void EnsureTemplatesExist(IReadOnlyList<CanalSectionRow> rows, IEnumerable<string> templateNames)
    {
        // Ordinal comparison makes template names case-sensitive; blank names are not checked, and
        // each missing name is reported once.
        HashSet<string> known = new(templateNames, StringComparer.Ordinal);
        List<string> missing = rows.Select(r => r.TemplateName).Where(n => !string.IsNullOrWhiteSpace(n) && !known.Contains(n)).Distinct().ToList();
        if (missing.Count > 0)
            throw new InvalidOperationException("找不到对应模板: " + string.Join("、", missing));
    }

    private List<CanalSectionRow> ParseNamed(IReadOnlyList<string[]> lines)
    {
        // Column positions are resolved once from the header; a row shorter than a mapped index
        // reads that cell as empty.
        Dictionary<string, int> map = MapHeader(lines[0]);
        List<CanalSectionRow> list = new();
        int index = 0;
        for (int r = 1; r < lines.Count; r++)
        {
            string[] cols = lines[r];
            string Cell(string key) => map.TryGetValue(key, out int i) && i < cols.Length ? cols[i] : "";
            list.Add(new CanalSectionRow
            {
                RowIndex = index++,
                SurveyChainage = CanalCatalog.ParseChainage(Cell("测量桩号")),
                DesignChainage = CanalCatalog.ParseChainage(Cell("设计桩号")),
                OriginalInvert = ParseNum(Cell("原始渠底高程"), double.NaN),
                DesignInvert = ParseNum(Cell("设计渠底高程"), double.NaN),
                GroundType = Cell("地面类型"),
                TemplateName = Cell("数据模板名称"),
                LeftOffset = ParseNum(Cell("左边距"), 0d),
                RightOffset = ParseNum(Cell("右边距"), 0d),
                Remark = Cell("备注")
            });
        }
        return list;
    }

    private static Dictionary<string, int> MapHeader(string[] header)
    {
        Dictionary<string, int> map = new(StringComparer.Ordinal);
        // For each required column, the first header cell that equals any of its aliases, ignoring
        // case, wins; matching is on the whole cell, not a substring.
        foreach (string column in CanalCatalog.ExcelColumns)
        {
            string[] aliases = CanalCatalog.ColumnAliases[column];
            for (int i = 0; i < header.Length; i++)
            {
                if (aliases.Any(a => a.Equals(header[i], StringComparison.OrdinalIgnoreCase)))
                {
                    map[column] = i;
                    break;
                }
            }
        }
        // The error lists both the missing columns and the full set of required columns.
        List<string> missing = CanalCatalog.ExcelColumns.Where(c => !map.ContainsKey(c)).ToList();
        if (missing.Count > 0)
            throw new InvalidOperationException("Excel 列名不对：缺少「" + string.Join("、", missing) + "」。规定列: " + string.Join("、", CanalCatalog.ExcelColumns));
        return map;
    }

    /// <summary>
    /// Unlike MapHeader, this is a substring test, so one of these texts anywhere in a cell is
    /// enough to choose the named format.
    /// </summary>
    private static bool LooksLikeNamedHeader(string[] cols)
        => cols.Any(c => c.Contains("设计桩号", StringComparison.OrdinalIgnoreCase) || c.Contains("数据模板名称", StringComparison.OrdinalIgnoreCase) || c.Contains("原始渠底", StringComparison.OrdinalIgnoreCase));

    private static bool LooksLikeHeader(string[] cols)
    {
        if (cols.Length == 0)
            return false;
        string first = cols[0].Trim();
        return first.Contains("桩号", StringComparison.OrdinalIgnoreCase) || first.Contains("chainage", StringComparison.OrdinalIgnoreCase) || first.Contains("index", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// NumberStyles.Float with invariant culture accepts signs, exponents and a dot decimal point;
    /// "1,5" fails and returns the fallback.
    /// </summary>
    private static double ParseNum(string s, double fallback = double.NaN) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : fallback;
    private static double Lerp(double a, double b, double t) => a + (b - a) * t;

    /// <summary>
    /// Legacy rows keep the two-column shape: the formatted survey chainage and the design invert
    /// as invariant text. Named rows store the whole row as JSON, with the template name beside it,
    /// and every record gets DirtyFlag 1.
    /// </summary>
    private static IReadOnlyList<LsSectionRow> ToDbRows(IReadOnlyList<CanalSectionRow> rows, int projectId)
        => rows.Select(r => new LsSectionRow
        {
            ProjectId = projectId,
            RowIndex = r.RowIndex,
            FreezeData = r.LegacyTwoColumn ? CanalCatalog.FormatChainage(r.SurveyChainage) : JsonSerializer.Serialize(r),
            NoFreezeData = r.LegacyTwoColumn ? r.DesignInvert.ToString(CultureInfo.InvariantCulture) : r.TemplateName,
            DirtyFlag = 1
        }).ToList();
}
