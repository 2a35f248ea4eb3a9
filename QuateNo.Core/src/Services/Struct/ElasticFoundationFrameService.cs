/*
 * Computes a portal frame on elastic column-foot springs through FrameFemService.ComputeWinkler.
 * It then flattens the result into an anonymous object for IPC, with rounded numbers.
 */
using QuateNo.Core.Services.Rc;

namespace QuateNo.Core.Services.Struct;

/// <summary>
/// 弹性地基框架：柱脚 Winkler 弹簧的门式刚架，模型见 <see cref="FrameFemService.ComputeWinkler"/>。
/// </summary>
public sealed class ElasticFoundationFrameService
{
    /// <summary>
    /// One solver instance per service, reused across calls.
    /// </summary>
    private readonly FrameFemService _frame = new();

    public FrameFemService.Result Compute(
        double span = 10.0, double height = 5.0, double udl = 20.0,
        double subgradeK = 20_000.0, double footingWidth = 1.5)
        => _frame.ComputeWinkler(span, height, udl, subgradeK: subgradeK, footingWidth: footingWidth);

    /// <summary>
    /// Report text and drawOps pass through unrounded; only the six numeric results go through
    /// RcFlexure.Round.
    /// </summary>
    public object ToIpc(FrameFemService.Result r) => new
    {
        solver = "elastic-foundation-frame",
        beamMomentKnm = RcFlexure.Round(r.BeamMoment),
        columnMomentKnm = RcFlexure.Round(r.ColumnMoment),
        beamShearKn = RcFlexure.Round(r.BeamShear),
        apexDeflectionM = RcFlexure.Round(r.ApexDeflection),
        settlementLeftM = RcFlexure.Round(r.SettlementLeft),
        settlementRightM = RcFlexure.Round(r.SettlementRight),
        reportText = r.ReportText,
        drawOps = r.DrawOps,
    };
}
