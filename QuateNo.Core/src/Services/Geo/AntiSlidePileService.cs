/*
 * Sizes one cantilevered anti-slide pile from the slope's remaining thrust. Compute validates the
 * geometry, multiplies the thrust per metre by pile spacing to get the load on one pile, and
 * derives the moment and shear from it. It then checks the embedment against Rankine passive
 * resistance. The moment and section are sent to RcFlexure.Member for reinforcement, and the same
 * numbers feed the report text and the DrawOpsBuilder sketch. ToIpc flattens a Result into an
 * anonymous object with rounded numbers.
 */
namespace QuateNo.Core.Services.Geo;

using QuateNo.Core.Services.Rc;

/// <summary>抗滑桩：悬臂 + 嵌固。T=剩余推力(kN/m)×桩距；M、V、嵌固 Fs 按 Kp 被动抗力复核。</summary>
public sealed class AntiSlidePileService
{
    public sealed record Input(
        double RemainingThrust, double Spacing = 5, double FreeHeight = 6, double Embedment = 8,
        double PileWidth = 1.5, double PileHeight = 2, double SoilUnitWeight = 19, double FrictionAngleDeg = 30);

    public sealed record Result(
        double ThrustPerPile, double Moment, double Shear, double EmbedFs, bool EmbedOk,
        RcFlexure.MemberRebar Section, string ReportText, object[] DrawOps);

    public AntiSlidePileService() { }

    public const double MinEmbedFs = 1.5;

    public Result Compute(Input input)
    {
        var e = RequirePositive(input.RemainingThrust, nameof(input.RemainingThrust));
        var spacing = RequirePositive(input.Spacing, nameof(input.Spacing));
        var h1 = RequirePositive(input.FreeHeight, nameof(input.FreeHeight));
        var d = RequirePositive(input.Embedment, nameof(input.Embedment));
        var b = RequirePositive(input.PileWidth, nameof(input.PileWidth));
        var h = RequirePositive(input.PileHeight, nameof(input.PileHeight));
        double gammaS = input.SoilUnitWeight;
        double phi = input.FrictionAngleDeg * Math.PI / 180.0;
        // Kp = tan²(45° + φ/2); at 30° this is tan²60° = 3.0.
        double kp = Math.Pow(Math.Tan(Math.PI / 4 + phi / 2), 2);

        double t = e * spacing;                      // 单桩承受剩余推力
        // Treats the thrust as spread evenly over the free height, so its resultant acts at h1/2;
        // with the preset inputs, T = 300×5 = 1500 kN and M = 1500×6/2 = 4500 kN·m.
        double moment = t * h1 / 2;                  // 矩形分布悬臂
        // The passive triangle's resultant times pile width; with the preset inputs,
        // 0.5×19×8²×3.0×1.5 = 2736 kN, so Fs = 2736/1500 ≈ 1.82.
        double fp = 0.5 * gammaS * d * d * kp * b;   // 嵌固段被动抗力（单桩）
        // The thrust and spacing already passed the positivity check, so infinity appears only
        // when their product is below 1e-9.
        double embedFs = t > 1e-9 ? fp / t : double.PositiveInfinity;
        var section = RcFlexure.Member("抗滑桩受弯", moment, b, h, h1 + d);
        bool okEmbed = embedFs >= MinEmbedFs;

        var report =
            "抗滑桩计算书（剩余推力悬臂 + 嵌固被动抗力，C30/" + "HRB400" + "）\n" +
            $"剩余推力 E={e:0.###} kN/m，桩距 {spacing:0.###} m，单桩 T={t:0.###} kN\n" +
            $"滑面以上 {h1:0.###} m，嵌固 {d:0.###} m，截面 {b:0.###}×{h:0.###} m，Kp={kp:0.000}\n" +
            $"弯矩 M={moment:0.###} kN·m，剪力 V={t:0.###} kN，配筋 {section.Layout.Spec}，As={section.AsReqMm2:0} mm²\n" +
            $"嵌固 Fs={embedFs:0.###}（≥{MinEmbedFs}，{(okEmbed ? "满足" : "不满足")}）";

        var outline = PileOutline(b, h1, d);
        // Two full-length bars at the quarter points of the width, each ending 0.3 m short of both
        // ends.
        var drawOps = Drawing.DrawOpsBuilder.StructureRebarSketch("抗滑桩", outline, new[]
        {
            new[] { new[] { b * 0.25, 0.3, 0.0 }, new[] { b * 0.25, h1 + d - 0.3, 0.0 } },
            new[] { new[] { b * 0.75, 0.3, 0.0 }, new[] { b * 0.75, h1 + d - 0.3, 0.0 } },
        }, new[] { $"T={t:0.#}kN", $"M={moment:0.#}kN·m", section.Layout.Spec, $"Fs嵌={embedFs:0.##}" });
        // Shear is reported as T itself, so the same value fills both fields.
        return new Result(t, moment, t, embedFs, okEmbed, section, report, drawOps);
    }

    /// <summary>预置参数。</summary>
    public Result ComputeTypical() => Compute(new Input(300, 5, 6, 8, 1.5, 2, 19, 30));

    public object ToIpc(Result r) => new
    {
        method = "anti-slide-pile",
        thrustPerPile = RcFlexure.Round(r.ThrustPerPile),
        moment = RcFlexure.Round(r.Moment),
        shear = RcFlexure.Round(r.Shear),
        embedFs = RcFlexure.Round(r.EmbedFs),
        embedOk = r.EmbedOk,
        rebar = r.Section.Layout.Spec,
        asReqMm2 = RcFlexure.Round(r.Section.AsReqMm2),
        reportText = r.ReportText,
        drawOps = r.DrawOps,
    };

    /// <summary>
    /// Closed rectangle, with the first point repeated at the end and z always 0.
    /// </summary>
    private static double[][] PileOutline(double b, double h1, double h2) => new[]
    {
        new[] { 0.0, 0.0, 0.0 }, new[] { b, 0.0, 0.0 }, new[] { b, h1 + h2, 0.0 },
        new[] { 0.0, h1 + h2, 0.0 }, new[] { 0.0, 0.0, 0.0 },
    };

    private static double RequirePositive(double v, string name)
    {
        if (v <= 0) throw new ArgumentOutOfRangeException(name, "须为正。");
        return v;
    }
}
