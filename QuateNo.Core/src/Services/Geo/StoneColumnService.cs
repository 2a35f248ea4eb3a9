/*
 * Sizes a stone-column composite foundation from eight inputs. Compute checks them and derives the
 * replacement ratio from column diameter and spacing. It then blends column and soil values by
 * that ratio into a composite bearing capacity and modulus, and turns the modulus into a
 * settlement. The same numbers feed a text report and a drawing sketch, all returned together in
 * one Result record. ToIpc flattens a Result into an anonymous object with rounded numbers, and
 * ComputeTypical is simply Compute with every default.
 */
using QuateNo.Core.Drawing;
using QuateNo.Core.Services.Rc;

namespace QuateNo.Core.Services.Geo;

/// <summary>碎石桩复合地基。理正 6.5「地基处理 → 碎石桩」：等边三角形置换率 m=0.907(d/s)²、
/// 复合地基承载力 fspk=m·Rpk+(1−m)·fsk、复合模量 Esp=m·Ep+(1−m)·Es、沉降 s=p0·H/Esp；输出
/// 加固区外框 + 桩位线 + m/fspk/s 标注。</summary>
public sealed class StoneColumnService
{
    /// <summary>桩径 <paramref name="Diameter"/> m（默认 0.8），桩距 <paramref name="Spacing"/> m（1.8），
    /// 桩体承载力特征值 <paramref name="ColumnBearing"/> kPa（350），桩间土承载力 <paramref name="SoilBearing"/> kPa（100），
    /// 桩体模量 <paramref name="ColumnModulus"/> MPa（40），桩间土模量 <paramref name="SoilModulus"/> MPa（6），
    /// 加固深度 <paramref name="LayerThickness"/> m（10），附加应力 <paramref name="AdditionalStress"/> kPa（80）。</summary>
    public Result Compute(Input? input = null)
    {
        // A null argument falls back to the record's defaults, so Compute() and Compute(null) both
        // equal ComputeTypical.
        input ??= new Input();
        double d = RequirePositive(input.Diameter, nameof(input.Diameter));
        double s = RequirePositive(input.Spacing, nameof(input.Spacing));
        double rpk = RequirePositive(input.ColumnBearing, nameof(input.ColumnBearing));
        double fsk = RequirePositive(input.SoilBearing, nameof(input.SoilBearing));
        double ep = RequirePositive(input.ColumnModulus, nameof(input.ColumnModulus));
        double es = RequirePositive(input.SoilModulus, nameof(input.SoilModulus));
        double h = RequirePositive(input.LayerThickness, nameof(input.LayerThickness));
        // Additional stress is the only number not checked by RequirePositive; negatives are
        // raised to zero, giving zero settlement instead of an exception.
        double p0 = Math.Max(0, input.AdditionalStress);

        // 等边三角形布桩置换率 m = 0.907 (d/s)²，限于 [0.05, 0.50]
        double m = 0.907 * (d / s) * (d / s);
        // With the defaults d/s = 0.8/1.8 ≈ 0.444, so m ≈ 0.907 × 0.1975 ≈ 0.179, inside the band;
        // d=1.5 with s=1.8 would give about 0.63 and be cut to 0.50.
        m = Math.Clamp(m, 0.05, 0.50);
        double fspk = m * rpk + (1 - m) * fsk; // 复合地基承载力
        double esp = m * ep + (1 - m) * es;    // 复合模量
        // With the defaults, fspk ≈ 0.179×350 + 0.821×100 ≈ 144.8 kPa, Esp ≈ 0.179×40 + 0.821×6 ≈
        // 12.09 MPa, and s ≈ 80×10/12091 ≈ 0.066 m.
        double st = p0 * h / (esp * 1000);     // 沉降（模量转 kPa）

        string report =
            $"碎石桩复合地基计算书（三角形置换率，非理正地基处理全模块）\n" +
            $"d={d:0.###} m，s={s:0.###} m，m=0.907(d/s)²={m:0.###}\n" +
            $"fpk={rpk:0.###} kPa，fsk={fsk:0.###} kPa，fspk={fspk:0.###} kPa\n" +
            $"Esp={esp:0.###} MPa，p0={p0:0.###} kPa，H={h:0.###} m，s={st:0.###} m";

        // The sketch is a closed rectangle three spacings wide and one treated depth high, with
        // two full-depth column lines at x = s and x = 2s.
        object[] drawOps = DrawOpsBuilder.StructureRebarSketch(title: "碎石桩",
            outline: new[] { new[] { 0.0, 0, 0 }, new[] { s * 3, 0, 0 }, new[] { s * 3, h, 0 }, new[] { 0.0, h, 0 },
                new[] { 0.0, 0, 0 } },
            bars: new[] {
                    new[] { new[] { s, 0.0, 0 }, new[] { s, h, 0 } },
                    new[] { new[] { s * 2, 0.0, 0 }, new[] { s * 2, h, 0 } },
                },
            tableLines: new[] { $"m={m:0.###}", $"fspk={fspk:0.#}kPa", $"s={st:0.###}m" });

        return new Result(m, fspk, esp, st, report, drawOps);
    }

    /// <summary>经典典型：d=0.8、s=1.8、fpk=350、fsk=100、Ep=40、Es=6、H=10、p0=80。</summary>
    public Result ComputeTypical() => Compute();

    /// <summary>IPC 形状 <c>{method:"stone-column", replacementRatio, compositeBearing, compositeModulus,
    /// settlement, reportText, drawOps}</c>。</summary>
    public object ToIpc(Result r) => new
    {
        method = "stone-column",
        replacementRatio = RcFlexure.Round(r.ReplacementRatio),
        compositeBearing = RcFlexure.Round(r.CompositeBearing),
        compositeModulus = RcFlexure.Round(r.CompositeModulus),
        settlement = RcFlexure.Round(r.Settlement),
        reportText = r.ReportText,
        drawOps = r.DrawOps,
    };

    private static double RequirePositive(double v, string name)
    {
        if (v <= 0)
        {
            // Every checked input comes through here, and the property name tells the caller which
            // value was zero or negative.
            throw new ArgumentOutOfRangeException(name, "须为正。");
        }

        return v;
    }

    public sealed record Input(double Diameter = 0.8, double Spacing = 1.8, double ColumnBearing = 350, double SoilBearing = 100,
        double ColumnModulus = 40, double SoilModulus = 6, double LayerThickness = 10, double AdditionalStress = 80);

    public sealed record Result(double ReplacementRatio, double CompositeBearing, double CompositeModulus, double Settlement, string ReportText, object[] DrawOps);
}
