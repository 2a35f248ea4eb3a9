/*
 * Two services for simply supported bridges, beam and slab, each turn an input record into a line
 * load q, a midspan moment qL²/8 and an end shear qL/2, then ask RcFlexure.Member for midspan
 * rebar. A null input falls back to the record defaults, geometry must be positive, and negative
 * loads are floored at zero. Each Compute builds a report string and drawing ops through
 * DrawOpsBuilder.StructureDetail and packs them into a Result record. ToIpc flattens a Result into
 * an anonymous object with rounded numbers. The classes keep no fields, so calls need no order.
 */
using System;
using QuateNo.Core.Drawing;
using QuateNo.Core.Services.Rc;

namespace QuateNo.Core.Services.Bridge;

/// <summary>简支梁桥：横向分布系数法 + qL²/8。</summary>
public sealed class BeamBridgeService
{
    /// <param name="Span">计算跨径 L（m）。</param>
    /// <param name="GirderCount">主梁片数 n。</param>
    /// <param name="Spacing">主梁间距 s（m）。</param>
    /// <param name="GirderDepth">主梁高 h（m）。</param>
    /// <param name="WebWidth">腹板/当量宽 b（m），判筋近似用。</param>
    /// <param name="DeadLoad">永久荷载线荷载（kN/m）。</param>
    /// <param name="LiveLoad">可变线荷载等效（kN/m，含系数工程近似）。</param>
    public sealed record Input(
        double Span = 16.0,
        int GirderCount = 5,
        double Spacing = 2.2,
        double GirderDepth = 1.2,
        double WebWidth = 0.22,
        double DeadLoad = 8.0,
        double LiveLoad = 12.0);

    /// <summary>
    /// DistFactor is the clamped η and LineLoad the per-girder q in kN/m; DrawOps holds what
    /// DrawOpsBuilder returned.
    /// </summary>
    public sealed record Result(
        double DistFactor,
        double LineLoad,
        double MidMoment,
        double EndShear,
        RcFlexure.MemberRebar Girder,
        string ReportText,
        object[] DrawOps);

    public Result Compute(Input? input = null)
    {
        input ??= new Input();
        var l = RequirePositive(input.Span, nameof(input.Span));
        // Girder count is clamped to 2..12 instead of rejected, so 0 or 20 still computes; the
        // clamped value appears in the report.
        var n = Math.Clamp(input.GirderCount, 2, 12);
        var s = RequirePositive(input.Spacing, nameof(input.Spacing));
        var h = RequirePositive(input.GirderDepth, nameof(input.GirderDepth));
        var b = RequirePositive(input.WebWidth, nameof(input.WebWidth));
        // A negative load gives the same result as zero rather than throwing.
        var g = Math.Max(0.0, input.DeadLoad);
        var p = Math.Max(0.0, input.LiveLoad);

        // 横向分布系数 η（工程近似，非细规则全查表）。
        var dist = Math.Clamp(0.15 + 0.5 * (s / l), 0.22, 0.75);
        // Dead load is multiplied by spacing before live load is added, then the sum is scaled by
        // η. With defaults L=16 and s=2.2, η=0.15+0.5·0.1375=0.21875, clamped up to 0.22;
        // q=0.22·(8·2.2+12)=6.512 kN/m, M=6.512·16²/8≈208.38 kN·m, V=6.512·8≈52.10 kN.
        var q = dist * (g * s + p);
        var mid = q * l * l / 8.0;
        var shear = q * l / 2.0;

        // 主梁按跨中弯矩近似配筋。
        var girderBw = Math.Max(b, 0.6 * s);
        // Section width is the larger of b and 0.6·s, which is 1.32 m with defaults; the moment
        // goes in kN·m with dimensions and span in metres.
        var girder = RcFlexure.Member("T梁跨中", mid, girderBw, h, l);

        var report =
            "简支梁桥计算书（横向分布η + qL²/8，非远盛梁桥/墩族内核）\n" +
            $"L={l:0.###} m，n={n}，s={s:0.###} m，h={h:0.###} m\n" +
            $"η=0.15+0.5(s/L)={dist:0.###}，q={q:0.###} kN/m\n" +
            $"跨中 M={mid:0.###} kN·m，支座 V={shear:0.###} kN\n" +
            $"梁筋 {girder.Layout.Spec}，As={girder.AsReqMm2:0} mm²，约 {girder.WeightKg:0.###} kg";

        // The first closed five-point polyline is the l×h girder elevation, with one bar line
        // inset 0.2 m from each end at 0.08 m height. The second is a 1.6 m-high frame that does
        // not depend on h, with verticals 0.5 m in from each end.
        var draw = DrawOpsBuilder.StructureDetail(
            "梁桥",
            new double[][]
            {
                new double[] { 0.0, 0.0, 0.0 },
                new double[] { l, 0.0, 0.0 },
                new double[] { l, h, 0.0 },
                new double[] { 0.0, h, 0.0 },
                new double[] { 0.0, 0.0, 0.0 },
            },
            [
                new double[][] { new double[] { 0.2, 0.08, 0.0 }, new double[] { l - 0.2, 0.08, 0.0 } },
            ],
            [girder.Layout.Spec, $"η={dist:0.##}", $"M={mid:0.#}kN·m"],
            new double[][]
            {
                new double[] { 0.0, 0.0, 0.0 },
                new double[] { l, 0.0, 0.0 },
                new double[] { l, 1.6, 0.0 },
                new double[] { 0.0, 1.6, 0.0 },
                new double[] { 0.0, 0.0, 0.0 },
            },
            [
                new double[][] { new double[] { 0.5, 0.0, 0.0 }, new double[] { 0.5, 1.6, 0.0 } },
                new double[][] { new double[] { l - 0.5, 0.0, 0.0 }, new double[] { l - 0.5, 1.6, 0.0 } },
            ],
            null,
            null,
            true);
        return new Result(dist, q, mid, shear, girder, report, draw);
    }

    /// <summary>
    /// Same as Compute with every record default.
    /// </summary>
    public Result ComputeTypical() => Compute();

    /// <summary>
    /// Numeric fields go through RcFlexure.Round; rebar carries the layout spec string, and the
    /// report and draw ops are passed as they are.
    /// </summary>
    public object ToIpc(Result r) => new
    {
        method = "simply-supported-beam",
        distFactor = RcFlexure.Round(r.DistFactor),
        lineLoad = RcFlexure.Round(r.LineLoad),
        midMoment = RcFlexure.Round(r.MidMoment),
        endShear = RcFlexure.Round(r.EndShear),
        rebar = r.Girder.Layout.Spec,
        asReqMm2 = RcFlexure.Round(r.Girder.AsReqMm2),
        reportText = r.ReportText,
        drawOps = r.DrawOps,
    };

    private static double RequirePositive(double v, string name)
    {
        // Zero is rejected along with negatives; the exception carries the field name from nameof,
        // for example "Span".
        if (v <= 0.0)
        {
            throw new ArgumentOutOfRangeException(name, "须为正。");
        }

        return v;
    }
}

/// <summary>简支板桥：qL²/8 工程近似。</summary>
public sealed class SlabBridgeService
{
    public sealed record Input(
        double Span = 8.0,
        double Width = 6.0,
        double SlabThickness = 0.35,
        double UniformLoad = 12.0,
        double LiveLoad = 10.0);

    public sealed record Result(
        double MidMoment,
        double EndShear,
        double Reaction,
        RcFlexure.MemberRebar Slab,
        string ReportText,
        object[] DrawOps);

    public Result Compute(Input? input = null)
    {
        input ??= new Input();
        var l = RequirePositive(input.Span, nameof(input.Span));
        var b = RequirePositive(input.Width, nameof(input.Width));
        var h = RequirePositive(input.SlabThickness, nameof(input.SlabThickness));
        // Permanent and live area loads are each floored at zero and summed in kPa, then
        // multiplied by width for a kN/m line load. Defaults: 12+10=22 kPa, times 6 m gives 132
        // kN/m, M=132·8²/8=1056 kN·m, V=132·4=528 kN.
        var wLoad = Math.Max(0.0, input.UniformLoad) + Math.Max(0.0, input.LiveLoad);
        var qLine = wLoad * b;
        var mid = qLine * l * l / 8.0;
        var shear = qLine * l / 2.0;
        // Under a symmetric uniform load each support takes half the total, so the reaction equals
        // the end shear.
        var reaction = shear;
        // The full deck width b is the section width, unlike the beam service's 0.6·s rule.
        var slab = RcFlexure.Member("板跨中", mid, b, h, l);

        var report =
            "简支板桥计算书（qL²/8，非远盛梁桥内核）\n" +
            $"L={l:0.###} m，B={b:0.###} m，h={h:0.###} m，q={wLoad:0.###} kPa\n" +
            $"跨中 M={mid:0.###} kN·m，支座 V={shear:0.###} kN，反力 R={reaction:0.###} kN\n" +
            $"板筋 {slab.Layout.Spec}，As={slab.AsReqMm2:0} mm²，约 {slab.WeightKg:0.###} kg";

        // Same layout as the beam drawing, but with a 0.15 m end inset at 0.05 m height and a 1.2
        // m frame with verticals 0.4 m from each end.
        var draw = DrawOpsBuilder.StructureDetail(
            "板桥",
            new double[][]
            {
                new double[] { 0.0, 0.0, 0.0 },
                new double[] { l, 0.0, 0.0 },
                new double[] { l, h, 0.0 },
                new double[] { 0.0, h, 0.0 },
                new double[] { 0.0, 0.0, 0.0 },
            },
            [
                new double[][] { new double[] { 0.15, 0.05, 0.0 }, new double[] { l - 0.15, 0.05, 0.0 } },
            ],
            [slab.Layout.Spec, $"M={mid:0.#}kN·m", $"V={shear:0.#}kN"],
            new double[][]
            {
                new double[] { 0.0, 0.0, 0.0 },
                new double[] { l, 0.0, 0.0 },
                new double[] { l, 1.2, 0.0 },
                new double[] { 0.0, 1.2, 0.0 },
                new double[] { 0.0, 0.0, 0.0 },
            },
            [
                new double[][] { new double[] { 0.4, 0.0, 0.0 }, new double[] { 0.4, 1.2, 0.0 } },
                new double[][] { new double[] { l - 0.4, 0.0, 0.0 }, new double[] { l - 0.4, 1.2, 0.0 } },
            ],
            null,
            null,
            true);
        return new Result(mid, shear, reaction, slab, report, draw);
    }

    public Result ComputeTypical() => Compute();

    /// <summary>
    /// Same shape as the beam IPC object, without the distribution factor and line load and with
    /// the reaction added.
    /// </summary>
    public object ToIpc(Result r) => new
    {
        method = "simply-supported-slab",
        midMoment = RcFlexure.Round(r.MidMoment),
        endShear = RcFlexure.Round(r.EndShear),
        reaction = RcFlexure.Round(r.Reaction),
        rebar = r.Slab.Layout.Spec,
        asReqMm2 = RcFlexure.Round(r.Slab.AsReqMm2),
        reportText = r.ReportText,
        drawOps = r.DrawOps,
    };

    /// <summary>
    /// Same check as in BeamBridgeService: zero or a negative value throws
    /// ArgumentOutOfRangeException naming the field.
    /// </summary>
    private static double RequirePositive(double v, string name)
    {
        if (v <= 0.0)
        {
            throw new ArgumentOutOfRangeException(name, "须为正。");
        }

        return v;
    }
}
