/*
 * Builds a batch print package from one input: numbered sheets, one plot job per sheet carrying
 * the default PDF print settings, a strip mask layout for the frame, and a contents table. The
 * frame size is resolved first and feeds the strip mask computation. Only when OutputPath is given
 * are the jobs also written as a CSV plot list; otherwise nothing touches disk. ToIpc then
 * flattens a Result into an anonymous object for the IPC caller.
 */
using QuateNo.Core.Drawing;
using QuateNo.Core.Pdf;

namespace QuateNo.Core.Services.Common;

/// <summary>
/// 批量打印计算书（先算后画，非远盛打印内核）。
///
/// 立项不变量：**作业排队 + 图纸目录 + 带状掩盖矩形 + `plot-jobs.csv`**（不启动系统打印机）。
/// </summary>
public sealed class BatchPrintService
{
    /// <summary>
    /// FrameWidth and FrameHeight matter only when FrameType is not A0 to A4. SheetCount is clamped
    /// to 1..80, and a blank OutputPath skips the CSV.
    /// </summary>
    public sealed record Input(
        string FrameType = "A3",
        double FrameWidth = 420,
        double FrameHeight = 297,
        double StripWidth = 180,
        double MarginLeft = 25,
        double MarginOther = 10,
        double AlignmentLength = 2000,
        double Overlap = 40,
        int SheetCount = 3,
        string ProjectName = "示例工程",
        string DrawingName = "平面图",
        string Scale = "1:1000",
        string Designer = "LS",
        string OutputPath = "");

    public sealed record Sheet(string SheetNo, string DrawingName, string Scale, string Designer);

    public sealed record PlotJob(
        string SheetNo,
        string DrawingName,
        string Printer,
        string PaperSize,
        bool Landscape,
        string? Pc3Path,
        string FileName);

    public sealed record Result(
        string FrameType,
        string ProjectName,
        IReadOnlyList<Sheet> Sheets,
        IReadOnlyList<PlotJob> PlotJobs,
        StripMapMaskService.Result StripMask,
        string? PlotListPath,
        string ReportText,
        object[] ContentsDrawOps,
        object[] DrawOps)
    {
    }

    public Result Compute(Input? input = null)
    {
        input ??= new Input();
        // A named size wins over the given width and height, so "a1 " becomes (841, 594) whatever
        // FrameWidth holds.
        var (w, h) = NormalizeFrame(input.FrameType, input.FrameWidth, input.FrameHeight);
        // A SheetCount of 0 or less yields one sheet, and 200 yields 80.
        int n = Math.Clamp(input.SheetCount, 1, 80);
        // Numbers are two-digit, so i = 3 gives SheetNo "03" and DrawingName "平面图-03" with the
        // defaults.
        var sheets = Enumerable.Range(1, n)
            .Select(i => new Sheet(
                SheetNo: $"{i:00}",
                DrawingName: $"{input.DrawingName}-{i:00}",
                Scale: input.Scale,
                Designer: input.Designer))
            .ToList();

        // The settings are fetched once and shared by every job, so all jobs name the same printer
        // and paper.
        var defaults = new PdfPrintService().GetDefaultSettings();
        // The file name joins the sheet number and the cleaned drawing name, such as
        // "01_平面图-01.pdf".
        var plotJobs = sheets.Select(s => new PlotJob(
                s.SheetNo,
                s.DrawingName,
                defaults.PrinterName,
                defaults.PaperSize,
                defaults.Landscape,
                defaults.Pc3Path,
                s.SheetNo + "_" + Sanitize(s.DrawingName) + ".pdf"))
            .ToList();

        var strip = new StripMapMaskService().Compute(new StripMapMaskService.Input(
            FrameWidth: w,
            FrameHeight: h,
            StripWidth: input.StripWidth,
            MarginLeft: input.MarginLeft,
            MarginOther: input.MarginOther,
            AlignmentLength: input.AlignmentLength,
            Overlap: input.Overlap));

        string[] headers = { "图号", "图名", "比例", "设计" };
        // Cell order must match the headers, and ToIpc reports colCount 4 to match.
        var rows = sheets.Select(s => (IReadOnlyList<string>)new[] { s.SheetNo, s.DrawingName, s.Scale, s.Designer }).ToList();
        var contents = DrawOpsBuilder.TableGrid(
            title: input.ProjectName + " 图纸目录",
            headers: headers,
            rows: rows,
            originX: 0,
            originY: 0,
            colWidth: 48,
            rowHeight: 8,
            layer: "LS-材料表");

        string? plotPath = null;
        // A path of only whitespace counts as absent, so PlotListPath stays null.
        if (!string.IsNullOrWhiteSpace(input.OutputPath))
            plotPath = WritePlotList(input.OutputPath, plotJobs);

        string report =
            $"批量打印计算书（作业清单 + 图纸目录 + 带状掩盖，非远盛打印内核）\n" +
            $"工程 {input.ProjectName}，图幅 {input.FrameType} {w:0.#}×{h:0.#} mm，图纸 {sheets.Count} 张\n" +
            $"打印机 {defaults.PrinterName}，纸张 {defaults.PaperSize}，pc3={defaults.Pc3Path ?? "默认"}\n" +
            $"带状分幅 {strip.SheetCount}，掩盖矩形 {strip.Masks.Count}\n" +
            (plotPath == null ? "未写出作业文件（未给 outputPath）" : $"作业清单 {plotPath}");

        // The contents table ops come first, followed by the strip mask ops.
        var combined = contents.Concat(strip.DrawOps).ToArray();
        return new Result(
            input.FrameType,
            input.ProjectName,
            sheets,
            plotJobs,
            strip,
            plotPath,
            report,
            contents,
            combined);
    }

    public Result ComputeTypical() => Compute(new Input());

    /// <summary>
    /// RowCount equals sheetCount because the table has one row per sheet. The drawOps field
    /// carries the combined ops, and ContentsDrawOps is not sent separately.
    /// </summary>
    public object ToIpc(Result r)
    {
        return new
        {
            method = "batch-print",
            frameType = r.FrameType,
            projectName = r.ProjectName,
            sheetCount = r.Sheets.Count,
            rowCount = r.Sheets.Count,
            colCount = 4,
            plotJobCount = r.PlotJobs.Count,
            plotJobs = r.PlotJobs.Select(j => new
            {
                sheetNo = j.SheetNo,
                drawingName = j.DrawingName,
                printer = j.Printer,
                paperSize = j.PaperSize,
                landscape = j.Landscape,
                pc3Path = j.Pc3Path,
                fileName = j.FileName,
            }).ToArray(),
            sheets = r.Sheets.Select(s => new
            {
                sheetNo = s.SheetNo,
                drawingName = s.DrawingName,
                scale = s.Scale,
                designer = s.Designer,
            }).ToArray(),
            stripMask = new StripMapMaskService().ToIpc(r.StripMask),
            plotListPath = r.PlotListPath,
            maskHatchCount = CountHatch(r.StripMask.DrawOps),
            reportText = r.ReportText,
            drawOps = r.DrawOps,
        };
    }

    public static int CountHatch(IEnumerable<object> ops) =>
        ops.Count(IsHatch);

    /// <summary>
    /// The op is matched by reflection on a public property named "op", compared
    /// case-insensitively. Objects without that property, or with a null value, do not count.
    /// </summary>
    private static bool IsHatch(object op) =>
        string.Equals(op.GetType().GetProperty("op")?.GetValue(op)?.ToString(), "hatch", StringComparison.OrdinalIgnoreCase);

    private static (double W, double H) NormalizeFrame(string frameType, double width, double height)
    {
        // A4 is returned portrait (210 × 297) while the other named sizes are landscape. For other
        // types, each non-positive side falls back on its own, so (0, 500) gives (420, 500).
        return frameType.Trim().ToUpperInvariant() switch
        {
            "A0" => (1189, 841),
            "A1" => (841, 594),
            "A2" => (594, 420),
            "A4" => (210, 297),
            "A3" => (420, 297),
            _ => (width > 0 ? width : 420, height > 0 ? height : 297),
        };
    }

    private static string Sanitize(string name)
    {
        // The invalid set comes from the running platform, so the same name can be cleaned
        // differently on different systems.
        var invalid = Path.GetInvalidFileNameChars();
        return new string(name.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
    }

    private static string WritePlotList(string outputPath, IReadOnlyList<PlotJob> jobs)
    {
        var finalPath = outputPath;
        // The path is treated as a folder if it exists as one or ends with a separator; then
        // "plot-jobs.csv" is placed inside it.
        if (Directory.Exists(finalPath) || finalPath.EndsWith(Path.DirectorySeparatorChar) ||
            finalPath.EndsWith(Path.AltDirectorySeparatorChar))
            finalPath = Path.Combine(finalPath, "plot-jobs.csv");
        var dir = Path.GetDirectoryName(finalPath);
        // A bare file name has no directory part, so nothing is created and the file lands in the
        // working directory.
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        // Only five columns are written; Landscape and Pc3Path stay out of the CSV, and SheetNo
        // goes in unquoted.
        var lines = new List<string> { "sheetNo,drawingName,printer,paperSize,fileName" };
        // A field holding a comma, quote or line break is quoted, its quotes doubled.
        static string Csv(string? v) => v is not null && v.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v ?? "";
        lines.AddRange(jobs.Select(j => $"{j.SheetNo},{Csv(j.DrawingName)},{Csv(j.Printer)},{Csv(j.PaperSize)},{Csv(j.FileName)}"));
        // Any existing file at this path is overwritten.
        File.WriteAllLines(finalPath, lines);
        return finalPath;
    }
}
