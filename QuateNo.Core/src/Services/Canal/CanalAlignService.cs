/*
 * Moves canal cross-section records sideways, either each to its own target X or all by one shared
 * offset, and wraps the result as an anonymous object for IPC. Records are copied with `with`, so
 * the input lists are left unchanged and Id and InvertY carry through.
 */
namespace QuateNo.Core.Services.Canal;

public sealed class CanalAlignService
{
    public sealed record SectionRef(string Id, double CenterX, double InvertY);

    public sealed record AlignResult(string Mode, double DeltaX, int AdjustedCount, IReadOnlyList<SectionRef> Sections);

    public AlignResult AlignSequential(IReadOnlyList<SectionRef> sections, IReadOnlyList<double> targetXs)
    {
        var adjusted = new List<SectionRef>();
        // Only pairs present in both lists are aligned. Extra targets are ignored, and extra
        // sections are appended unchanged below.
        int count = Math.Min(sections.Count, targetXs.Count);
        for (int i = 0; i < count; i++)
        {
            var s = sections[i];
            var nx = targetXs[i];
            adjusted.Add(s with { CenterX = nx });
        }
        for (int i = count; i < sections.Count; i++) adjusted.Add(sections[i]);
        // DeltaX reports only the first section's shift. For example, target 105 against a center
        // of 100 gives 5. It is 0 when nothing was aligned.
        var dx = count > 0 ? targetXs[0] - sections[0].CenterX : 0;
        return new AlignResult("sequential", dx, count, adjusted);
    }

    public AlignResult AlignBatch(IReadOnlyList<SectionRef> sections, double baseX, double targetX)
    {
        var dx = targetX - baseX;
        // Every section moves by the same dx. For example, base 10 and target 12 move a center of
        // 50 to 52.
        var adjusted = sections.Select(s => s with { CenterX = s.CenterX + dx }).ToList();
        return new AlignResult("batch", dx, adjusted.Count, adjusted);
    }

    public object ToIpc(AlignResult r) => new
    {
        status = "ok",
        mode = r.Mode,
        deltaX = r.DeltaX,
        adjustedCount = r.AdjustedCount,
        sections = r.Sections.Select(s => new { s.Id, s.CenterX, s.InvertY })
    };
}
