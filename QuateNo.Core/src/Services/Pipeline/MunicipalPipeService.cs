/*
 * Computes the earth load on a buried municipal pipe with Marston-type formulas for ditch,
 * positive-projection and negative-projection cases, and then optionally the Iowa deflection of a
 * flexible pipe. Compute validates the input, derives the trench width and load coefficient, and
 * adds live load. It returns those values with a text report and drawing operations. ComputeIowa
 * reruns Compute and feeds its earth load into the deflection formula. The ToIpc methods flatten
 * either result into an anonymous object with rounded numbers.
 */
using QuateNo.Core.Drawing;
using QuateNo.Core.Services.Rc;

namespace QuateNo.Core.Services.Pipeline;

/// <summary>
/// 市政埋管土压力（Marston）：沟埋/正/负投影、Iowa 挠曲、计算书与绘图原语。
/// </summary>
public sealed class MunicipalPipeService
{
    public const double KMu = 0.19;

    /// <summary>最小覆土 m。</summary>
    public const double MinCover = 0.7;

    public sealed record Input(
        double Diameter = 0.8,
        double Cover = 1.5,
        double UnitWeight = 18.0,
        double SideClearance = 0.3,
        string Projection = "ditch",   // ditch / positive / negative
        double LiveLoadKPa = 0.0);

    public sealed record Result(
        double TrenchWidth,
        double LoadCoeff,
        double EarthLoad,
        double RingCompression,
        bool CoverOk,
        string ReportText,
        object[] DrawOps);

    public Result Compute(Input? input = null)
    {
        input ??= new Input();
        double D = RequirePositive(input.Diameter, nameof(input.Diameter));
        double H = RequirePositive(input.Cover, nameof(input.Cover));
        double gamma = RequirePositive(input.UnitWeight, nameof(input.UnitWeight));
        // Clearance is floored at 0.05 m, so zero or negative input still gives B > D.
        double delta = Math.Max(0.05, input.SideClearance);
        double B = D + 2.0 * delta;
        string proj = NormalizeProjection(input.Projection);

        // With defaults D=0.8, H=1.5 and clearance 0.3, B=1.4 and ratio≈0.407.
        double ratio = 0.38 * H / B;
        double cd;
        string pfLabel;
        if (proj == "positive")
        {
            // Positive projection uses H/D rather than H/B and grows exponentially with cover.
            cd = (Math.Exp(0.38 * H / D) - 1.0) / 0.38;
            pfLabel = "正投影";
        }
        else if (proj == "negative")
        {
            // Negative projection is the ditch coefficient scaled by 0.85.
            cd = (1.0 - Math.Exp(-ratio)) / 0.38 * 0.85;
            pfLabel = "负投影";
        }
        else
        {
            // Defaults trace to Cd≈(1−0.666)/0.38≈0.880, giving We≈0.880·18·1.4²≈31.05 kN/m.
            cd = (1.0 - Math.Exp(-ratio)) / 0.38;
            pfLabel = "沟埋";
        }
        // Positive projection loads the pipe over its own width D; the trench cases over B.
        double we = cd * gamma * (proj == "positive" ? D * D : B * B);
        // Surface pressure in kPa times the pipe width D gives kN per metre of pipe; negative
        // values count as zero.
        double live = Math.Max(0.0, input.LiveLoadKPa) * D;
        double weTotal = we + live;
        // Ring compression is taken as half the total vertical load; the defaults give about 15.5
        // kN/m.
        double ringN = weTotal / 2.0;
        // Shallow cover is only flagged in the result and report, not rejected.
        bool coverOk = H >= MinCover;

        string report =
            $"市政埋管土压力计算书（Marston {pfLabel}，非理正市政全模块）\n" +
            $"D={D:0.###} m，H={H:0.###} m，γ={gamma:0.###} kN/m³，B={B:0.###} m\n" +
            $"Cd={cd:0.###}，We土={we:0.###} kN/m，活载={live:0.###} kN/m，We={weTotal:0.###} kN/m\n" +
            $"环压 N={ringN:0.###} kN/m，覆土{(coverOk ? "满足" : "不足")} ≥{MinCover:0.#} m";

        // The outer outline is the trench of width B down to depth H+D, and the inner square is
        // the pipe between depths H and H+D.
        var draw = DrawOpsBuilder.StructureRebarSketch(
            "市政埋管",
            new[]
            {
                new[] { -B / 2.0, 0.0, 0.0 },
                new[] { B / 2.0, 0.0, 0.0 },
                new[] { B / 2.0, H + D, 0.0 },
                new[] { -B / 2.0, H + D, 0.0 },
                new[] { -B / 2.0, 0.0, 0.0 },
            },
            new[] { new[] { -D / 2.0, H, 0.0 }, new[] { D / 2.0, H, 0.0 }, new[] { D / 2.0, H + D, 0.0 }, new[] { -D / 2.0, H + D, 0.0 }, new[] { -D / 2.0, H, 0.0 } },
            new[] { $"We={weTotal:0.#}kN/m", $"H={H:0.##}m", coverOk ? "覆土OK" : "覆土不足" });

        return new Result(B, cd, weTotal, ringN, coverOk, report, draw);
    }

    public Result ComputeTypical() => Compute();

    public sealed record IowaResult(double EarthLoad, double FlexuralStiffness, double Deflection, double DeflectionRatio, string ReportText, object[] DrawOps);

    /// <summary>柔性管 Iowa 挠曲 Δy=K·We·r³/(EI+0.061·E′·r³)。</summary>
    public IowaResult ComputeIowa(Input? input = null, double wall = 0.02, double pipeE = 800000.0, double soilE = 5000.0, double beddingK = 0.083)
    {
        // Compute validates the input before the wall and stiffness steps run.
        var res = Compute(input);
        double D = input?.Diameter ?? 0.8;
        D = RequirePositive(D, nameof(input.Diameter));
        // Math.Clamp throws when D/3 falls below 0.004, which happens for D under 0.012 m.
        double tMax = D / 3.0;
        double t = Math.Clamp(wall, 0.004, tMax);
        // 管壁每延米惯性 I = t³/12；EI = pipeE·I
        double I = t * t * t / 12.0;
        double ei = RequirePositive(pipeE, nameof(pipeE)) * I;
        double r = D / 2.0;
        double we = res.EarthLoad;
        double denom = ei + 0.061 * RequirePositive(soilE, nameof(soilE)) * r * r * r;
        // Defaults give EI≈0.533, denominator≈0.533+19.52=20.05, and
        // Δy≈0.083·31.05·0.064/20.05≈0.0082 m, so Δy/D≈0.010.
        double delta = 1.0 * beddingK * we * r * r * r / denom;
        double dRatio = delta / D;
        string report =
            $"柔性管 Iowa 挠曲计算书（Spangler，非理正市政全模块）\n" +
            $"D={D:0.###} m，We={we:0.###} kN/m，EI={ei:0.###} kN·m²，E′={soilE:0.###} kPa\n" +
            $"Δy={delta:0.###e+0} m，Δy/D={dRatio:0.###e+0}";
        var draw = DrawOpsBuilder.StructureRebarSketch(
            "Iowa挠曲",
            new[] { new[] { -D / 2.0, 0.0, 0.0 }, new[] { D / 2.0, 0.0, 0.0 }, new[] { D / 2.0, D, 0.0 }, new[] { -D / 2.0, D, 0.0 }, new[] { -D / 2.0, 0.0, 0.0 } },
            new[]
            {
                new[] { -D / 2.0, D / 2.0 - delta * 20.0, 0.0 },
                new[] { D / 2.0, D / 2.0 + delta * 20.0, 0.0 },
            },
            new[] { $"Δy={delta * 1000.0:0.#}mm", $"We={we:0.#}", $"Δy/D={dRatio:0.###}" });
        return new IowaResult(we, ei, delta, dRatio, report, draw);
    }

    public object ToIpcIowa(IowaResult r) => new
    {
        method = "iowa-spangler",
        earthLoad = RcFlexure.Round(r.EarthLoad),
        flexuralStiffness = RcFlexure.Round(r.FlexuralStiffness),
        deflection = RcFlexure.Round(r.Deflection),
        deflectionRatio = RcFlexure.Round(r.DeflectionRatio),
        reportText = r.ReportText,
        drawOps = r.DrawOps,
    };

    public object ToIpc(Result r) => new
    {
        method = "marston-trench",
        trenchWidth = RcFlexure.Round(r.TrenchWidth),
        loadCoeff = RcFlexure.Round(r.LoadCoeff),
        earthLoad = RcFlexure.Round(r.EarthLoad),
        ringCompression = RcFlexure.Round(r.RingCompression),
        coverOk = r.CoverOk,
        reportText = r.ReportText,
        drawOps = r.DrawOps,
    };

    private static string NormalizeProjection(string? raw)
    {
        string p = (raw ?? "ditch").Trim();
        // "pos" is checked before "neg", so text containing both maps to positive; unmatched text
        // falls back to ditch.
        if (p.Contains("pos", StringComparison.OrdinalIgnoreCase) || p.Contains("正", StringComparison.Ordinal))
            return "positive";
        if (p.Contains("neg", StringComparison.OrdinalIgnoreCase) || p.Contains("负", StringComparison.Ordinal))
            return "negative";
        return "ditch";
    }

    private static double RequirePositive(double v, string name)
    {
        if (v <= 0) throw new ArgumentOutOfRangeException(name, "须为正。");
        return v;
    }
}
