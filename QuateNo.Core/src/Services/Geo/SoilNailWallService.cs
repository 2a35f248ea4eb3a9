/*
 * Checks a soil-nail wall by comparing Rankine active thrust per metre of wall with the summed
 * horizontal components of the nail forces. The factor of safety is tested against MinFs. Compute
 * returns the forces, row count, verdict, a report and a wall-and-nails sketch. ToIpc rounds the
 * numbers for transfer.
 */
using System.Linq;
using QuateNo.Core.Drawing;
using QuateNo.Core.Services.Rc;

namespace QuateNo.Core.Services.Geo;

/// <summary>土钉墙计算书（Rankine 主动土压力与土钉抗拔的简化稳定性）。</summary>
public sealed class SoilNailWallService
{
    public const double MinFs = 1.3;

    public Result Compute(Input input)
    {
        double H = RequirePositive(input.Height, nameof(input.Height));
        double L = RequirePositive(input.NailLength, nameof(input.NailLength));
        double vs = RequirePositive(input.VerticalSpacing, nameof(input.VerticalSpacing));
        double T = RequirePositive(input.NailForce, nameof(input.NailForce));

        double phi = input.FrictionAngleDeg * Math.PI / 180;
        // Ka = tan²(45°−φ/2). For φ=30° this gives 1/3.
        double ka = Math.Pow(Math.Tan(Math.PI / 4 - phi / 2), 2);
        // Typical case: 0.5·18·6²·(1/3) = 108 kN/m.
        double pa = 0.5 * input.SoilUnitWeight * H * H * ka;
        // The number of rows is the height divided by the spacing, rounded up, with at least one
        // row. For example, 6/1.5 gives 4 rows, and 6/1.4 gives 5.
        int rows = Math.Max(1, (int)Math.Ceiling(H / vs));
        double inc = input.InclinationDeg * Math.PI / 180;
        // 土钉轴线与水平夹角 θ：抗滑分力取 T·cosθ
        double resist = rows * T * Math.Cos(inc);
        // If the thrust is essentially zero, Fs becomes infinity, so the check always passes.
        // Typical case: 4·120·cos15° ≈ 463.6 kN/m against 108 gives Fs ≈ 4.29.
        double fs = pa > 1e-9 ? resist / pa : double.PositiveInfinity;
        bool ok = fs >= MinFs;

        string text = $"土钉墙计算书（Rankine 主动 vs 土钉抗拔水平分力）\n" +
            $"墙高 H={H:0.###} m，Ka={ka:0.000}，Pa={pa:0.###} kN/m\n" +
            $"土钉 {rows} 排，L={L:0.###} m，T={T:0.###} kN，倾角 {input.InclinationDeg:0.#}°\n" +
            $"抗力 {resist:0.###} kN/m，Fs={fs:0.###}（≥{MinFs}，{(ok ? "满足" : "不满足")}）";

        var ops = DrawOpsBuilder.StructureRebarSketch("土钉墙",
            [[0, 0, 0], [0.4, 0, 0], [0.4, H, 0], [0, H, 0], [0, 0, 0]],
            Enumerable.Range(0, rows).Select(i =>
            {
                // Each nail sits at the middle of an equal band of the height. For H=6 with 4
                // rows, it is drawn at y=5.25, 3.75, 2.25 and 0.75. The nail runs from the wall
                // face at x=0.4 downward at the inclination angle.
                double y = H - (i + 0.5) * (H / rows);
                return new[] { new[] { 0.4, y, 0 }, new[] { 0.4 + L * Math.Cos(inc), y - L * Math.Sin(inc), 0 } };
            }).ToArray(),
            [$"Pa={pa:0.#}kN/m", $"Fs={fs:0.##}", $"{rows}排土钉"]);

        return new Result(pa, rows, resist, fs, ok, text, ops);
    }

    public Result ComputeTypical() => Compute(new Input(Height: 6, NailLength: 6,
        VerticalSpacing: 1.5, InclinationDeg: 15, NailForce: 120,
        SoilUnitWeight: 18, FrictionAngleDeg: 30));

    public object ToIpc(Result r) => new
    {
        method = "soil-nail",
        activeForce = RcFlexure.Round(r.ActiveForce),
        nailRows = r.NailRows,
        resistForce = RcFlexure.Round(r.ResistForce),
        fs = RcFlexure.Round(r.Fs),
        ok = r.Ok,
        reportText = r.ReportText,
        drawOps = r.DrawOps,
    };

    private static double RequirePositive(double v, string name)
    {
        // Zero and negative values are both rejected, and the exception names the offending input.
        if (v <= 0) throw new ArgumentOutOfRangeException(name, "须为正。");
        return v;
    }

    public sealed record Input(double Height, double NailLength = 6, double VerticalSpacing = 1.5,
        double InclinationDeg = 15, double NailForce = 120,
        double SoilUnitWeight = 18, double FrictionAngleDeg = 30);

    public sealed record Result(double ActiveForce, int NailRows, double ResistForce, double Fs,
        bool Ok, string ReportText, object[] DrawOps);
}
