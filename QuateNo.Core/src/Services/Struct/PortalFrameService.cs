/*
 * Approximates two structures in one call: a fixed-base portal frame under a full-span uniform
 * load and, independently, a long-span parallel-chord truss under a uniform load. Compute turns
 * both input sets into result records, then writes the report text and sketch operations from the
 * same numbers. ToIpc rounds the selected fields with RcFlexure.Round.
 */
using QuateNo.Core.Drawing;
using QuateNo.Core.Services.Rc;

namespace QuateNo.Core.Services.Struct;

/// <summary>
/// 框架/钢桁架超静定——门式刚架近似计算；
/// 文字 ReportText + DrawOps + IPC `report` 形状一致；
/// 取整统一使用 RcFlexure.Round。
/// </summary>
public sealed class PortalFrameService
{
    /// <summary>
    /// 简化门式刚架（横梁上作用满跨均布 q，两根等截面柱高度一致、固端）— 梁端弯矩取固端弯矩近似。
    /// </summary>
    public Result Compute(double span = 10.0, double height = 5.0, double beamUdl = 20.0,
                          double trussSpan = 24.0, double trussHeight = 3.0, double trussUdl = 8.0)
    {
        double l = RequirePositive(span, nameof(span));
        double hc = RequirePositive(height, nameof(height));
        // Only the magnitude of the load is used, so a negative input gives the same results as a
        // positive one, and zero is accepted.
        double q = Math.Abs(beamUdl);
        // 横梁满跨荷载 q：梁端弯矩取固端值 qL²/12（kN·m）
        double m1 = q * l * l / 12.0;
        double m2 = q * l / 2.0; // 柱轴力：每柱承担梁上竖向荷载一半 qL/2
        // The column moment is set equal to the beam end moment.
        var frame = new FrameResult(m1, m2, m1);

        double lTruss = RequirePositive(trussSpan, nameof(trussSpan));
        double hTruss = RequirePositive(trussHeight, nameof(trussHeight));
        double qTruss = Math.Abs(trussUdl);
        // The midspan moment qL²/8 divided by the depth gives the chord force. The defaults give
        // 8×576/8/3 = 192 kN.
        double chord = qTruss * lTruss * lTruss / 8.0 / hTruss; // 上下弦等量
        // The end shear qL/2 is divided by the sine of a diagonal whose horizontal run is L/6. The
        // defaults give atan(3/4) with sine 0.6, so 96/0.6 = 160 kN.
        double diag = qTruss * lTruss / 2.0 / Math.Sin(Math.Atan(hTruss / (lTruss / 6)));
        // The top chord is stored negative for compression and the bottom chord positive for
        // tension.
        var longSpan = new ChordResult(-chord, chord, diag);

        string report = $"超静定门式刚架 + 大跨平行弦钢桁架计算书\n" +
            $"刚架：L={l:0.###} m，H={hc:0.###} m，q={q:0.###} kN/m，梁端 M={m1:0.###} kN·m，柱轴力 {m2:0.###} kN（铰支座近似）\n" +
            $"钢桁架：跨径 {lTruss:0.###} m，高 {hTruss:0.###} m，q={qTruss:0.###} kN/m，上弦 {longSpan.TopCompression:0.###} kN，下弦 {longSpan.BottomTension:0.###} kN，斜杆 {diag:0.###} kN";

        // The outline traces column, beam and column, but only the beam is drawn as a segment. The
        // truss appears only in the labels.
        var draw = DrawOpsBuilder.StructureRebarSketch("刚架/钢桁架",
            new double[][]
            {
                new double[] { 0, 0, 0 },
                new double[] { 0, hc, 0 },
                new double[] { l, hc, 0 },
                new double[] { l, 0, 0 },
            },
            new[] { new[] { new double[] { 0, hc, 0 }, new double[] { l, hc, 0 } } },
            new[] { $"M梁={m1:0.#}", $"上弦={chord:0.#}kN", $"斜杆={diag:0.#}kN" });

        return new Result(frame, longSpan, report, draw);
    }

    /// <summary>便捷重载：SKILL 风格参数。</summary>
    public Result ComputeTypical() => Compute();

    /// <summary>将 Result 转为 IPC `struct.report` Data 形状。</summary>
    public object ToIpc(Result r) => new
    {
        method = "portal-and-chord-truss",
        beamMoment = RcFlexure.Round(r.Frame.BeamMoment),
        columnAxial = RcFlexure.Round(r.Frame.ColumnAxial),
        topChord = RcFlexure.Round(r.LongSpan.TopCompression),
        bottomChord = RcFlexure.Round(r.LongSpan.BottomTension),
        diagonal = RcFlexure.Round(r.LongSpan.Diagonal),
        reportText = r.ReportText,
        drawOps = r.DrawOps,
    };

    /// <summary>
    /// Checks the spans and heights of both structures and throws on zero or negative values, while
    /// the load magnitudes are never checked.
    /// </summary>
    private static double RequirePositive(double v, string name)
    {
        if (v <= 0) throw new ArgumentOutOfRangeException(name, "须为正。");
        return v;
    }

    /// <summary>门式刚架计算结果。</summary>
    public sealed record FrameResult(double BeamMoment, double ColumnAxial, double ColumnMoment);

    /// <summary>大跨平行弦钢桁架计算结果。</summary>
    public sealed record ChordResult(double TopCompression, double BottomTension, double Diagonal);

    /// <summary>复合计算结果；ReportText/DrawOps/IPC 同形状。</summary>
    public sealed record Result(FrameResult Frame, ChordResult LongSpan, string ReportText, object[] DrawOps);
}
