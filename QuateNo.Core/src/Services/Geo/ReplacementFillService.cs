/*
 * Checks a replacement fill layer: it validates the inputs, computes a depth-corrected bearing
 * capacity and a settlement for the layer below, then compares the bearing capacity with the load.
 * The results, a text report and sketch draw ops go into a Result. ToIpc reshapes a Result for
 * transport, and ComputeTypical runs the check with the record's default values.
 */
using QuateNo.Core.Drawing;
using QuateNo.Core.Services.Rc;

namespace QuateNo.Core.Services.Geo;

/// <summary>换填垫层：承载力修正 faz = fak + ηd·γ·(d−0.5) 与下卧层应力扩散沉降（垫层内 p0 不变）。</summary>
public sealed class ReplacementFillService
{
    public const double DepthFactor = 1.0; // η：基础埋深修正系数。

    public Result Compute(Input? input = null)
    {
        // A null input falls back to the default record, so calling with no argument gives the
        // typical case.
        input ??= new Input();
        double h0 = RequirePositive(input.ReplaceThickness, "ReplaceThickness");
        double fak = RequirePositive(input.FillBearing, "FillBearing");
        double gamma = RequirePositive(input.FillUnitWeight, "FillUnitWeight");
        // Embedment and load are clamped to zero rather than rejected, so negative values count as
        // 0.
        double d = Math.Max(0.0, input.Embedment);
        double hl = RequirePositive(input.RemainThickness, "RemainThickness");
        double el = RequirePositive(input.RemainModulus, "RemainModulus");
        double load = Math.Max(0.0, input.LoadKPa);

        // Depths at or below 0.5 m add nothing; with the defaults, 180 + 1·20·(1.5−0.5) = 200 kPa.
        double faz = fak + DepthFactor * gamma * Math.Max(0.0, d - 0.5);
        // Multiplying by 1000 turns MPa into kPa, so s comes out in metres: 120·6/(5·1000) = 0.144
        // m with the defaults.
        double s = Math.Abs(load) * hl / (el * 1000.0); // 垫层内 p0 不变，下卧层 s=p0*hl/El
        // With the defaults, 200 ≥ 120 passes.
        bool bearingOk = faz >= load;

        string report =
            $"换填垫层计算书（承载力修正 + 下卧层沉降，非理正地基处理全模块）\n" +
            $"换填 H={h0:0.###} m，f_ak={fak:0.###} kPa，γ={gamma:0.###} kN/m³，d={d:0.###} m\n" +
            $"faz=f_ak+ηd γ(d-0.5)={faz:0.###} kPa，p0={load:0.###} kPa，{(bearingOk ? "承载力满足" : "承载力不满足")}\n" +
            $"下卧层 H={hl:0.###} m，Es={el:0.###} MPa，s={s:0.###} m";

        // The outline is a closed 12 m wide rectangle of height h0+hl, closed by repeating the
        // first point, and the second polyline marks the layer interface at height hl.
        var ops = DrawOpsBuilder.StructureRebarSketch(
            "换填垫层",
            new[] { new[] { 0.0, 0.0, 0 }, new[] { 12.0, 0.0, 0 }, new[] { 12.0, h0 + hl, 0 }, new[] { 0.0, h0 + hl, 0 }, new[] { 0.0, 0.0, 0 } },
            new[] { new[] { 0.0, hl, 0 }, new[] { 12.0, hl, 0 } },
            new[] { $"H换={h0:0.##}m", $"faz={faz:0.#}kPa", $"s={s:0.###}m" });

        return new Result(faz, s, bearingOk, report, ops);
    }

    public Result ComputeTypical() => Compute();

    /// <summary>
    /// Only the two numeric results are rounded; the flag, report and draw ops pass through
    /// unchanged.
    /// </summary>
    public object ToIpc(Result r) => new
    {
        method = "replacement-fill",
        correctedBearing = RcFlexure.Round(r.CorrectedBearing),
        settlement = RcFlexure.Round(r.Settlement),
        bearingOk = r.BearingOk,
        reportText = r.ReportText,
        drawOps = r.DrawOps
    };

    /// <summary>
    /// Zero and NaN both fail the v &gt; 0 test and throw.
    /// </summary>
    private static double RequirePositive(double v, string name) =>
        v > 0 ? v : throw new ArgumentOutOfRangeException(name, "须为正。");

    /// <param name="ReplaceThickness">换填垫层厚 H，m。</param>
    /// <param name="FillBearing">垫层承载力特征值 f_ak，kPa。</param>
    /// <param name="FillUnitWeight">垫层重度 γ，kN/m³。</param>
    /// <param name="Embedment">基础埋深 d，m。</param>
    /// <param name="RemainThickness">下卧层厚 hl，m。</param>
    /// <param name="RemainModulus">下卧层压缩模量 Es，MPa。</param>
    /// <param name="LoadKPa">下卧层顶附加应力 p0，kPa。</param>
    public sealed record Input(
        double ReplaceThickness = 2.0, double FillBearing = 180.0, double FillUnitWeight = 20.0,
        double Embedment = 1.5, double RemainThickness = 6.0, double RemainModulus = 5.0, double LoadKPa = 120.0);

    public sealed record Result(double CorrectedBearing, double Settlement, bool BearingOk, string ReportText, object[] DrawOps);
}
