/*
 * Estimates excavation volume between two end cross-sections a given length apart, returning both
 * the prismoidal volume and the average-end-area volume, plus a report and sketch. Compute
 * validates inputs and derives everything; ToIpc rounds the numbers for transfer.
 */
using QuateNo.Core.Drawing;
using QuateNo.Core.Services.Rc;

namespace QuateNo.Core.Services.Canal;

/// <summary>
/// 棱台体积：两端断面 A1、A2 与长度 L。
/// 四棱枱公式 V=L/6·(A1+4Am+A2)，Am=((√A1+√A2)/2)²。
/// </summary>
public sealed class PrismoidalVolumeService
{
    public sealed record Input(double Area1 = 12.0, double Area2 = 18.0, double Length = 20.0);

    public sealed record Result(double MidArea, double PrismoidVolume, double EndAreaVolume,
        string ReportText, object[] DrawOps);

    public Result Compute(Input? input = null)
    {
        input ??= new Input();
        var a1 = RequirePositive(input.Area1, nameof(input.Area1));
        var a2 = RequirePositive(input.Area2, nameof(input.Area2));
        var l = RequirePositive(input.Length, nameof(input.Length));
        // With the defaults A1=12 and A2=18, the square roots average about 3.854, giving Am≈14.85
        // m².
        var am = Math.Pow((Math.Sqrt(a1) + Math.Sqrt(a2)) / 2.0, 2.0);
        var vPrism = l / 6.0 * (a1 + 4.0 * am + a2);
        // Because Am never exceeds (A1+A2)/2, this is never below the prismoidal volume; the
        // defaults give 300 against about 298.0 m³.
        var vEnd = l / 2.0 * (a1 + a2);
        var report =
            $"棱台体开挖方量计算书（非远盛三维实体开挖）\n" +
            $"A1={a1:0.###} m²，A2={a2:0.###} m²，L={l:0.###} m，Am={am:0.###} m²\n" +
            $"V棱台={vPrism:0.###} m³，V平均断面={vEnd:0.###} m³";
        // The outline is a side view whose end heights are √A1 and √A2; it repeats the first point
        // to close the shape.
        var ops = DrawOpsBuilder.StructureRebarSketch(
            "棱台开挖",
            new[] { new[] { 0.0, 0.0, 0.0 }, new[] { l, 0.0, 0.0 }, new[] { l, Math.Sqrt(a2), 0.0 }, new[] { 0.0, Math.Sqrt(a1), 0.0 }, new[] { 0.0, 0.0, 0.0 } },
            new[] { new[] { 0.0, 0.0, 0.0 }, new[] { l, 0.0, 0.0 } },
            new[] { $"V={vPrism:0.#}m³", $"Am={am:0.#}", $"L={l:0.#}m" });
        return new Result(am, vPrism, vEnd, report, ops);
    }

    public Result ComputeTypical() => Compute(null);

    public object ToIpc(Result r) => new
    {
        method = "prismoidal",
        midArea = RcFlexure.Round(r.MidArea),
        prismoidVolume = RcFlexure.Round(r.PrismoidVolume),
        endAreaVolume = RcFlexure.Round(r.EndAreaVolume),
        reportText = r.ReportText,
        drawOps = r.DrawOps
    };

    private static double RequirePositive(double v, string name)
    {
        if (v <= 0)
            throw new ArgumentOutOfRangeException(name, "须为正。");
        return v;
    }
}
