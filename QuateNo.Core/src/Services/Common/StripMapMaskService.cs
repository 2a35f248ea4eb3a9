/*
 * Computes a paper mask for a strip map from sheet size, margins, strip height, route length and
 * overlap. It centers a horizontal strip band in the frame, covers everything outside it with four
 * mask rectangles, and counts how many sheets the route needs. Compute returns the counts, the
 * masks, a text report and drawing operations: frame, strip outline and a solid hatch per
 * non-empty mask. ToIpc flattens a Result into a plain object with rounded numbers.
 */
using QuateNo.Core.Drawing;
using QuateNo.Core.Services.Rc;

namespace QuateNo.Core.Services.Common;

/// <summary>
/// 带状图掩盖/分幅计算（纸面遮罩）。
/// </summary>
public sealed class StripMapMaskService
{
    public Result Compute(Input? input = null)
    {
        // A null input falls back to the same values as the Input record's defaults.
        input ??= new Input(
            FrameWidth: 420,
            FrameHeight: 297,
            StripWidth: 180,
            MarginLeft: 25,
            MarginOther: 10,
            AlignmentLength: 2000,
            Overlap: 40);

        double w = RequirePositive(input.FrameWidth, nameof(Input.FrameWidth));
        double h = RequirePositive(input.FrameHeight, nameof(Input.FrameHeight));
        double strip = RequirePositive(input.StripWidth, nameof(Input.StripWidth));
        // Margins and overlap are clamped to zero instead of rejected, while sizes and route
        // length must be positive.
        double left = Math.Max(0, input.MarginLeft);
        double other = Math.Max(0, input.MarginOther);
        double align = RequirePositive(input.AlignmentLength, nameof(Input.AlignmentLength));
        double overlap = Math.Max(0, input.Overlap);

        // Strip height is capped by the frame height minus top and bottom margins, with a floor of
        // 1, and y0 centers it vertically. With defaults, min(180, 277) = 180 and y0 = (297 − 180)
        // / 2 = 58.5.
        double innerH = Math.Min(strip, Math.Max(1, h - other * 2));
        double y0 = (h - innerH) / 2;
        double usable = Math.Max(1, w - left - other);
        // Each sheet advances the route by usable length minus overlap. With defaults, usable =
        // 385, effective = 345 and sheets = ceil(2000 / 345) = 6. The floors of 1 keep the
        // division finite.
        double effective = Math.Max(1, usable - overlap);
        int sheets = Math.Max(1, (int)Math.Ceiling(align / effective));

        // Top and bottom bands span the full width. The left and right bands span only the strip
        // height.
        var masks = new List<MaskRect>
        {
            new(0, 0, w, y0),
            new(0, y0 + innerH, w, Math.Max(0, h - y0 - innerH)),
            new(0, y0, left, innerH),
            new(w - other, y0, other, innerH),
        };

        string report = $"带状图掩盖计算书（纸面遮罩，非远盛批量打印内核）\n图幅 {w:0.###}×{h:0.###} mm，条带高 {innerH:0.###} mm，左右边 {left:0.###}/{other:0.###} mm\n可用长 {usable:0.###} mm，重叠 {overlap:0.###} mm，路线 {align:0.###} mm，分幅 {sheets}";

        double[][] frame =
        [
            [0, 0, 0],
            [w, 0, 0],
            [w, h, 0],
            [0, h, 0],
            [0, 0, 0],
        ];
        double[][] strip0 =
        [
            [left, y0, 0],
            [w - other, y0, 0],
            [w - other, y0 + innerH, 0],
            [left, y0 + innerH, 0],
            [left, y0, 0],
        ];

        var ops = DrawOpsBuilder
            .StructureRebarSketch("带状图掩盖", frame, [strip0], [$"分幅={sheets}", $"条带={innerH:0.#}mm", $"可用={usable:0.#}mm"])
            .ToList();
        foreach (var m in masks)
        {
            // A zero-size mask, such as a top band when the strip fills the frame height, gets no
            // hatch.
            if (m.Width < 1e-6 || m.Height < 1e-6)
            {
                continue;
            }

            ops.AddRange(DrawOpsBuilder.HatchPreview(m.X, m.Y, m.Width, m.Height, "SOLID", "LS-掩盖"));
        }

        return new Result(sheets, usable, masks, report, [.. ops]);
    }

    public Result ComputeTypical() => Compute();

    public object ToIpc(Result r) => new
    {
        method = "strip-mask",
        sheetCount = r.SheetCount,
        usableLength = RcFlexure.Round(r.UsableLength),
        maskCount = r.Masks.Count,
        masks = r.Masks.Select(m => new
        {
            x = RcFlexure.Round(m.X),
            y = RcFlexure.Round(m.Y),
            width = RcFlexure.Round(m.Width),
            height = RcFlexure.Round(m.Height),
        }).ToArray(),
        reportText = r.ReportText,
        drawOps = r.DrawOps,
    };

    private static double RequirePositive(double v, string name)
    {
        // Both zero and negative values throw.
        if (v <= 0)
        {
            throw new ArgumentOutOfRangeException(name, "须为正。");
        }

        return v;
    }

    public sealed record MaskRect(double X, double Y, double Width, double Height);

    public sealed record Input(
        double FrameWidth = 420,
        double FrameHeight = 297,
        double StripWidth = 180,
        double MarginLeft = 25,
        double MarginOther = 10,
        double AlignmentLength = 2000,
        double Overlap = 40);

    public sealed record Result(
        int SheetCount,
        double UsableLength,
        IReadOnlyList<MaskRect> Masks,
        string ReportText,
        object[] DrawOps);
}
