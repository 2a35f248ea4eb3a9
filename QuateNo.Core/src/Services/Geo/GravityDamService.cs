/*
 * Checks a trapezoidal gravity dam, per metre of width, for sliding, overturning and base
 * pressure. Compute reads an Input, works out self-weight, water pressure and uplift, and from
 * these gets two safety factors and the base edge stresses. It compares them with the class limits
 * and returns them in a Result, together with a text report and draw operations for a sketch.
 * ComputeTypical runs Compute on fixed values, and ToIpc flattens a Result into an anonymous
 * object with the numbers rounded.
 */
using System;
using QuateNo.Core.Drawing;
using QuateNo.Core.Services.Rc;

namespace QuateNo.Core.Services.Geo;

/// <summary>
/// 重力坝抗滑/抗倾覆简算（梯形断面材料力学法，SL 319 / GB 50287 路线；
/// 非有限元、非渗流场）。坝由重力 G、水平水压力 P、扬压力 U 共同维持稳定。
/// </summary>
public sealed class GravityDamService
{
    /// <summary>抗滑安全系数下限（SL 319 正常工况）。</summary>
    public const double MinSlideFs = 1.1;

    /// <summary>抗倾覆安全系数下限。</summary>
    public const double MinOverturnFs = 1.4;

    /// <summary>
    /// Only Height has no default; the other values fall back to a typical section.
    /// </summary>
    public sealed record Input(
        double Height,
        double CrestWidth = 5,
        double BaseWidth = 22,
        double ConcreteUnitWeight = 24,
        double WaterUnitWeight = 9.81,
        double UpliftFactor = 0.25,
        double BaseFriction = 0.7);

    /// <summary>
    /// Forces are per unit width in kN/m and stresses are in kPa, matching the units in the report.
    /// </summary>
    public sealed record Result(
        double Height,
        double Weight,
        double Hydrostatic,
        double Uplift,
        double SlideFs,
        double OverturnFs,
        double SigmaMax,
        double SigmaMin,
        bool SlideOk,
        bool OverturnOk,
        bool BearingOk,
        string ReportText,
        object[] DrawOps);

    /// <summary>
    /// For the typical 30 m dam (b=5, B=22), the weight is 9720, P is 4414.5 and U is about 809.3,
    /// so the sliding Fs is about 1.41 and the overturning Fs is about 2.49.
    /// </summary>
    public Result Compute(Input input)
    {
        double H = RequirePositive(input.Height, nameof(input.Height));
        double b = RequirePositive(input.CrestWidth, nameof(input.CrestWidth));
        double B = RequirePositive(input.BaseWidth, nameof(input.BaseWidth));
        // The tolerance lets equal widths through, so a rectangular section is accepted.
        if (b > B + 1e-9)
        {
            throw new ArgumentOutOfRangeException(nameof(input.CrestWidth), "坝顶宽不得大于底宽。");
        }

        double gammaC = input.ConcreteUnitWeight;
        double gammaW = input.WaterUnitWeight;
        double upA = input.UpliftFactor;
        double fBase = input.BaseFriction;

        // 自重 W = A·1·γc（单位宽），A = (b+B)·H/2
        double area = (b + B) * H / 2.0;
        double weight = area * gammaC;

        // 重心 x（从下游坝趾算起）：矩形 b 中心 b/2；三角形重心 (B-b)/3 从直立面算起
        double xRect = b / 2.0;
        // The section is split into a rectangle from x=0 to b and a triangle from b to B, so the
        // triangle's centroid lies a third of its width past b.
        double xTri = b + (B - b) / 3.0;
        // 合重心 X = (W1·xRect + W2·xTri)/W
        double wRect = b * H * gammaC;
        double wTri = (B - b) * H * 0.5 * gammaC;
        // The mid-base fallback is used only when the weight is not positive, for example with a
        // zero unit weight.
        double xG = weight > 1e-9 ? (wRect * xRect + wTri * xTri) / weight : B * 0.5;

        // 水压 P = 0.5·γw·H²；扬压 U = α·0.5·γw·H·B（三角形分布）
        double p = 0.5 * gammaW * H * H;
        double u = upA * 0.5 * gammaW * H * B;

        double slideCap = Math.Max(1e-6, weight - u);
        // With no positive water pressure (for example a zero water unit weight), the factor is
        // infinite and always passes.
        double slideFs = p > 1e-9 ? fBase * slideCap / p : double.PositiveInfinity;

        // 抗倾覆：MR = W·(B - xG)（趾侧力臂）；MS = P·H/3 + U·(2B/3)（扬压集中位置近典型）
        double mr = weight * (B - xG);
        double ms = p * H / 3.0 + u * (2.0 * B / 3.0);
        double overturnFs = ms > 1e-9 ? mr / ms : double.PositiveInfinity;

        // 基底应力：e = |B/2 - (MR - MS)/V|，σ = V/B ± 6Ve/B²
        double netV = slideCap;
        // For the typical dam, (MR−MS)/V is about 9.38, which gives e of about 1.62, inside the
        // B/6 limit of about 3.67.
        double eNet = Math.Abs(B / 2.0 - (mr - ms) / netV);
        // 用标准式：σmax = (V/B)(1+6e/B)，σmin = (V/B)(1-6e/B)
        double mean = netV / B;
        // The typical dam gives a mean of about 405 kPa, a σmax of about 584 kPa and a σmin of
        // about 226 kPa.
        double sigMaxStd = mean * (1.0 + (B > 1e-9 ? 6.0 * eNet / B : 0));
        double sigMinStd = mean * (1.0 - (B > 1e-9 ? 6.0 * eNet / B : 0));

        bool slideOk = slideFs >= MinSlideFs;
        bool overturnOk = overturnFs >= MinOverturnFs;
        // The bearing check passes only if e stays within the middle third and σmin is not below
        // −0.001, a small tolerance for rounding.
        bool bearingOk = ((netV > 1e-9 ? eNet : 0) <= B / 6.0 + 1e-9)
            && sigMinStd >= -1e-3;

        string report =
            $"重力坝计算书（梯形断面材料力学法，非有限元）\n" +
            $"坝高 H={H:0.###} m，顶宽={b:0.###} m，底宽={B:0.###} m\n" +
            $"自重 G={weight:0.###} kN/m，水压力 P={p:0.###} kN/m，扬压力 U={u:0.###} kN/m\n" +
            $"抗滑 Fs={slideFs:0.###}（≥{MinSlideFs}，{(slideOk ? "满足" : "不满足")}）\n" +
            $"抗倾覆 Fs={overturnFs:0.###}（≥{MinOverturnFs}，{(overturnOk ? "满足" : "不满足")}）\n" +
            $"σmax={sigMaxStd:0.###} kPa，σmin={sigMinStd:0.###} kPa，核芯 {(bearingOk ? "满足" : "不满足")}";

        // The closed outline runs base, sloped face, crest, vertical face, with z=0 on every
        // point.
        var paths = new[]
        {
            new[] { 0.0, 0.0, 0.0 },
            new[] { B, 0.0, 0.0 },
            new[] { b, H, 0.0 },
            new[] { 0.0, H, 0.0 },
            new[] { 0.0, 0.0, 0.0 },
        };
        // This single line is offset 0.15 from the vertical face and rises to 0.9H.
        var stirrups = new[]
        {
            new[] { new[] { 0.15, 0.0, 0.0 }, new[] { 0.15, H * 0.9, 0.0 } },
        };
        var badges = new[]
        {
            $"Fs滑={slideFs:0.##}",
            $"Fs倾={overturnFs:0.##}",
            $"σmax={sigMaxStd:0.#}kPa",
        };
        object[] ops =
            DrawOpsBuilder.StructureRebarSketch("重力坝", paths, stirrups, badges);

        return new Result(H, weight, p, u, slideFs, overturnFs, sigMaxStd, sigMinStd,
            slideOk, overturnOk, bearingOk, report, ops);
    }

    /// <summary>典型坝简算，便于“极速试算”。</summary>
    public Result ComputeTypical() =>
        Compute(new Input(Height: 30, CrestWidth: 5, BaseWidth: 22,
            ConcreteUnitWeight: 24, WaterUnitWeight: 9.81, UpliftFactor: 0.25, BaseFriction: 0.7));

    /// <summary>IPC/CAD 载荷。</summary>
    public object ToIpc(Result r) =>
        new
        {
            method = "gravity-dam",
            height = RcFlexure.Round(r.Height),
            weight = RcFlexure.Round(r.Weight),
            hydrostatic = RcFlexure.Round(r.Hydrostatic),
            uplift = RcFlexure.Round(r.Uplift),
            slideFs = RcFlexure.Round(r.SlideFs),
            overturnFs = RcFlexure.Round(r.OverturnFs),
            sigmaMax = RcFlexure.Round(r.SigmaMax),
            sigmaMin = RcFlexure.Round(r.SigmaMin),
            slideOk = r.SlideOk,
            overturnOk = r.OverturnOk,
            bearingOk = r.BearingOk,
            reportText = r.ReportText,
            drawOps = r.DrawOps
        };

    /// <summary>
    /// Zero and negative values are rejected; the value comes back unchanged so it can be assigned
    /// inline.
    /// </summary>
    private static double RequirePositive(double v, string name)
    {
        if (v <= 0)
        {
            throw new ArgumentOutOfRangeException(name, "须为正。");
        }

        return v;
    }
}
