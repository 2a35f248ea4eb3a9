/*
 * Estimates settlement of a soil layer under surcharge using one-dimensional consolidation.
 * Compute checks the inputs and chooses the drainage path from the drainage flag, then forms the
 * time factor. It gets the degree of consolidation from SoftSoilConsolidationService and scales
 * the final settlement by that degree. The results feed a report, a sketch and a Result record.
 * ToIpc rounds the numbers into an anonymous object, and ComputeTypical runs Compute with all
 * defaults.
 */
using QuateNo.Core.Drawing;
using QuateNo.Core.Services.Rc;

namespace QuateNo.Core.Services.Geo;

/// <summary>堆载预压 Cv/固结度（Terzaghi 一维 Tv=Cv·t/Hdr²）计算书。厚 <paramref name="Thickness"/> m（默认 10），
/// 固结系数 <paramref name="Cv"/> m²/d（默认 0.003）、时间 <paramref name="TimeDays"/> d（120）、双面排水，
/// 压缩系数 <paramref name="Mv"/> MPa⁻¹（0.3），堆载 <paramref name="SurchargeKPa"/> kPa（80）；
/// 固结度 U 由 SoftSoilConsolidationService 求得，沉降 <c>s=Mv·Δσ·H·U</c>；IPC 输出 <c>method:"surcharge-preload"</c>。</summary>
public sealed class SurchargePreloadService
{
    /// <summary>IPC <paramref name="Thickness"/> m、<paramref name="Cv"/> m²/d、<paramref name="TimeDays"/> d、
    /// <paramref name="Mv"/> MPa⁻¹、<paramref name="SurchargeKPa"/> kPa、<paramref name="DoubleDrain"/>
    /// 双面排水（单面时 Hdr=h）。</summary>
    public Result Compute(Input? input = null)
    {
        input ??= new Input();
        double h = RequirePositive(input.Thickness, nameof(input.Thickness));
        double cv = RequirePositive(input.Cv, nameof(input.Cv));
        // Time and surcharge are clamped at zero rather than rejected, so a negative time gives Tv
        // = 0 and a negative load gives zero settlement.
        double t = Math.Max(0, input.TimeDays);
        double mv = RequirePositive(input.Mv, nameof(input.Mv));
        double p = Math.Max(0, input.SurchargeKPa);

        double hdr = input.DoubleDrain ? h / 2.0 : h;
        // With the defaults, double drainage makes Hdr = 5 m and Tv = 0.003 × 120 / 25 = 0.0144.
        double tv = cv * t / (hdr * hdr);
        double u = SoftSoilConsolidationService.DegreeOfConsolidation(tv);
        // With the defaults this is 0.3/1000 × 80 × 10 × U = 0.24·U m: the layer's final
        // settlement scaled by the degree reached so far.
        double settlement = mv / 1000.0 * p * h * u; // 单位转 MPa→kPa：mv(MPa⁻¹)·kPa/1000

        string typicalReport =
            $"堆载预压计算书（Terzaghi 一维，非真空/理正全模块）\n" +
            $"层厚 H={h:0.###} m，{(input.DoubleDrain ? "双面排水" : "单面排水")} Hdr={hdr:0.###} m\n" +
            $"Cv={cv:0.###e+0} m²/d，t={t:0.###} d，Tv={tv:0.###}，固结度 U={u:0.###}\n" +
            $"mv={mv:0.###} MPa⁻¹，堆载 Δσ={p:0.###} kPa，沉降 s={settlement:0.###} m";

        // The sketch width is fixed at 10 whatever the inputs. The single horizontal line sits at
        // height h·(1−U), moving down to zero as U approaches 1.
        object[] drawOps = DrawOpsBuilder.StructureRebarSketch("堆载预压",
            outline: new[] { new[] { 0.0, 0, 0 }, new[] { 10.0, 0, 0 }, new[] { 10.0, h, 0 }, new[] { 0.0, h, 0 },
                new[] { 0.0, 0, 0 } },
            bars: new[] {
                    new[] { new[] { 0.0, h * (1 - u), 0 }, new[] { 10.0, h * (1 - u), 0 } }, // 排水面至 U 等值线
                },
            tableLines: new[] { $"U={u:0.##}", $"s={settlement:0.###}m", $"p={p:0.#}kPa" });

        return new Result(tv, u, settlement, typicalReport, drawOps);
    }

    /// <summary>经典典型：H=10、Cv=0.003、t=120、Mv=0.3、80 kPa、双面排水。</summary>
    public Result ComputeTypical() => Compute();

    /// <summary>IPC 形状。</summary>
    public object ToIpc(Result r) => new
    {
        method = "surcharge-preload",
        timeFactor = RcFlexure.Round(r.TimeFactor),
        degree = RcFlexure.Round(r.Degree),
        settlement = RcFlexure.Round(r.Settlement),
        reportText = r.ReportText,
        drawOps = r.DrawOps,
    };

    private static double RequirePositive(double v, string name)
    {
        if (v <= 0)
        {
            throw new ArgumentOutOfRangeException(name, "须为正。");
        }

        return v;
    }

    /// <summary>
    /// Defaults are the values ComputeTypical uses; DoubleDrain false makes the drainage path the
    /// full thickness instead of half.
    /// </summary>
    public sealed record Input(double Thickness = 10, double Cv = 0.003, double TimeDays = 120, double Mv = 0.3, double SurchargeKPa = 80, bool DoubleDrain = true);

    public sealed record Result(double TimeFactor, double Degree, double Settlement, string ReportText, object[] DrawOps);
}
