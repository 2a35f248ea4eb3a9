/*
 * Analyses a beam on a Winkler elastic foundation under a uniform load, then sizes its
 * reinforcement and builds drawing ops for it. Compute takes a rectangular section and a fixed
 * concrete modulus to get the stiffness EI, the characteristic λ and λL. It then picks either a
 * simply supported short-beam moment or an infinite-beam moment. ComputeGuo runs Compute first to
 * reuse λ and λL, then scales the deflection and moment by fitted coefficients for the chosen
 * support case and appends a section detail. ToIpc flattens any Result into an anonymous object.
 */
using QuateNo.Core.Drawing;
using QuateNo.Core.Services.Rc;

namespace QuateNo.Core.Services.Geo;

/// <summary>弹性地基梁（Winkler 基床）：自研简化计算书 + 配筋 DrawOps。</summary>
public sealed class FoundationBeamService
{
    public const double ConcreteEKpa = 3.0e7;

    public Result Compute(Input input)
    {
        double l = RequirePositive(input.Length, "Length");
        double b = RequirePositive(input.Width, "Width");
        double h = RequirePositive(input.Thickness, "Thickness");
        // The sign of the load is dropped, so zero or negative loads are accepted, while the other
        // four inputs must be strictly positive.
        double qAbs = Math.Abs(input.UniformLoad);
        double k = RequirePositive(input.SubgradeK, "SubgradeK");

        double I = b * h * h * h / 12.0; // m⁴
        double EI = ConcreteEKpa * I;    // kN·m²
        // With the defaults b=1, h=0.5, k=20000: I≈0.0104, EI=312500, kb/(4EI)=0.016, so λ≈0.356
        // and, for L=12, λL≈4.27, which takes the infinite-beam branch.
        double lambda = Math.Pow(k * b / (4.0 * EI), 0.25); // 1/m
        double lambdaL = lambda * l;
        bool infinite = lambdaL >= 3.0;

        // This is the uniform settlement q/(kb) with no end effects; the defaults give 50/20000 =
        // 0.0025 m.
        double deflection = k * b > 1e-9 ? qAbs / (k * b) : 0.0;
        double moment;
        if (!infinite)
        {
            // 短梁按简支近似 M=qL²/8。
            moment = qAbs * l * l / 8.0;
        }
        else
        {
            // The defaults give λ²≈0.1265 and M≈50/0.506≈98.8 kN·m.
            moment = qAbs / (4.0 * lambda * lambda);
        }

        RcFlexure.MemberRebar section = RcFlexure.Member("地基梁", moment, b, h, l);
        string report = $"弹性地基梁计算书（温克尔，{(infinite ? "无限长梁" : "短梁按简支")}）\n"
            + $"L={l:0.###} m，b={b:0.###} m，h={h:0.###} m，q={qAbs:0.###} kN/m，k={k:0.###} kN/m³\n"
            + $"λ={lambda:0.####} m⁻¹，λL={lambdaL:0.###}，挠度 y={deflection:0.###e+0} m，M={moment:0.###} kN·m\n"
            + $"配筋 {section.Layout.Spec}，As={section.AsReqMm2:0} mm²";

        object[] ops = Sketch(l, h, lambdaL, moment, section);
        return new Result(l, lambda, lambdaL, deflection, moment, infinite, section, report, ops);
    }

    /// <summary>郭氏地基梁简化法（自研系数插值）。</summary>
    /// <param name="support">支承工况：free 两端自由（默认），hinged 两端铰结，fixed 两端固结。</param>
    public Result ComputeGuo(Input? input = null, string support = "free")
    {
        input ??= new Input(12.0, 1.0, 0.5, 50.0, 20000.0);
        // Compute validates the input and supplies λ and λL; its own moment, deflection, section
        // and report are not reused.
        Result winkler = Compute(input);
        double l = winkler.Length;
        double qAbs = Math.Abs(input.UniformLoad);
        double k = input.SubgradeK;
        double b = input.Width;
        double lambdaL = winkler.LambdaL;
        double lambda = winkler.Lambda;
        // Matching is by case-insensitive substring. "hinge" is tested before "fix", so a string
        // containing both is treated as hinged, and any unrecognised text falls back to free.
        string kind = ClassifySupport(support);
        (double cM, double cV, string label) = GuoCoeff(lambdaL, kind);
        // 三种支承工况系数对比
        (double freeM, double freeV, _) = GuoCoeff(lambdaL, "free");
        (double hingeM, double hingeV, _) = GuoCoeff(lambdaL, "hinged");
        (double fixedM, double fixedV, _) = GuoCoeff(lambdaL, "fixed");
        double deflection = k * b > 1e-9 ? qAbs / (k * b) * cV : 0.0;
        // Moment is q/λ²·Am; with the defaults and free supports, Am≈0.244 and M≈395.3·0.244≈96.5
        // kN·m. Near-zero λ falls back to qL²/24.
        double moment = lambda > 1e-9 ? qAbs / (lambda * lambda) * cM : qAbs * l * l / 24.0;

        RcFlexure.MemberRebar section = RcFlexure.Member("郭氏地基梁", moment, b, input.Thickness, l);
        string report = $"弹性地基梁计算书（郭氏型系数，{label}，自研插值非商业表）\n"
            + $"L={l:0.###} m，λL={lambdaL:0.###}，Am={cM:0.###}，Ay={cV:0.###}\n"
            + $"系数表：自由 Am={freeM:0.###} Ay={freeV:0.###}；铰支 Am={hingeM:0.###} Ay={hingeV:0.###}；固支 Am={fixedM:0.###} Ay={fixedV:0.###}\n"
            + $"q={qAbs:0.###} kN/m，挠度 y={deflection:0.###e+0} m，M=q/λ²·Am={moment:0.###} kN·m\n"
            + $"配筋 {section.Layout.Spec}";

        object[] sketch = Sketch(l, input.Thickness, lambdaL, moment, section);
        // 截面配筋详图合并。
        object[] detail = DrawOpsBuilder.SectionRebarDetail(
            "地基梁截面", b, input.Thickness,
            new[] { section.Layout.Spec, $"Am={cM:0.##}", label }, section.Layout.Spec);
        // Infinite reuses the λL ≥ 3 threshold from Compute. The draw ops list the beam sketch
        // first, then the section detail.
        return new Result(l, lambda, lambdaL, deflection, moment, lambdaL >= 3.0, section, report, sketch.Concat(detail).ToArray(), "guo-winkler");
    }

    private static string ClassifySupport(string support)
    {
        if (support.Contains("hinge", StringComparison.OrdinalIgnoreCase) || support.Contains("铰", StringComparison.OrdinalIgnoreCase))
        {
            return "hinged";
        }

        if (support.Contains("fix", StringComparison.OrdinalIgnoreCase) || support.Contains("固", StringComparison.OrdinalIgnoreCase))
        {
            return "fixed";
        }

        return "free";
    }

    private static (double cM, double cV, string label) GuoCoeff(double lambdaL, string kind)
    {
        // λL is floored at 0.3, so every shorter beam gets the same coefficients.
        double x = Math.Max(0.3, lambdaL);
        // Hinged Am blends x²/8 (which with q/λ² gives qL²/8) into 0.25 through a logistic weight
        // centred on x=2.5. Free Am rises toward the 0.25 of Compute's infinite-beam formula.
        // Fixed Ay tends to 0.85 for long beams.
        return kind switch
        {
            "hinged" => (x * x / 8.0 * (1.0 - 1.0 / (1.0 + Math.Exp(2.5 - x))) + 0.25 / (1.0 + Math.Exp(2.5 - x)), 1.0 + 0.2 * Math.Exp(-x), "两端铰支"),
            // 固支跨中正弯矩（常见配筋）。
            "fixed" => (0.083 * (1.0 - Math.Exp(-Math.Pow(x / 1.8, 2.0))) + 0.04 * Math.Exp(-x), 0.85 + 0.1 * Math.Exp(-x), "两端固支"),
            _ => (0.25 * (1.0 - Math.Exp(-Math.Pow(x / 2.2, 2.0))), 1.0, "两端自由"),
        };
    }

    /// <summary>
    /// Uses a 12 m beam with all other Input defaults.
    /// </summary>
    public Result ComputeTypical() => Compute(new Input(12.0));

    /// <summary>
    /// Deflection is passed through unrounded, unlike the other numeric fields.
    /// </summary>
    public object ToIpc(Result r) => new
    {
        method = r.Method,
        length = RcFlexure.Round(r.Length),
        lambda = RcFlexure.Round(r.Lambda),
        lambdaL = RcFlexure.Round(r.LambdaL),
        deflection = r.Deflection,
        moment = RcFlexure.Round(r.Moment),
        infinite = r.Infinite,
        rebar = r.Section.Layout.Spec,
        asReqMm2 = RcFlexure.Round(r.Section.AsReqMm2),
        reportText = r.ReportText,
        drawOps = r.DrawOps,
    };

    /// <summary>
    /// The outline is a closed L×t rectangle of five points ending at the origin. The rebar line
    /// sits at 0.35·t and is inset 0.2 m from each end.
    /// </summary>
    private static object[] Sketch(double l, double t, double lambdaL, double moment, RcFlexure.MemberRebar section) =>
        DrawOpsBuilder.StructureRebarSketch(
            "弹性地基梁",
            new[] { new[] { 0.0, 0.0, 0.0 }, new[] { l, 0.0, 0.0 }, new[] { l, t, 0.0 }, new[] { 0.0, t, 0.0 }, new[] { 0.0, 0.0, 0.0 } },
            new[] { new[] { 0.2, t * 0.35, 0.0 }, new[] { l - 0.2, t * 0.35, 0.0 } },
            new[] { $"λL={lambdaL:0.##}", $"M={moment:0.#}kN·m", section.Layout.Spec });

    private static double RequirePositive(double v, string name)
    {
        if (v <= 0.0)
        {
            throw new ArgumentOutOfRangeException(name, "须为正。");
        }

        return v;
    }

    public sealed record Input(double Length, double Width = 1.0, double Thickness = 0.5, double UniformLoad = 50.0, double SubgradeK = 20000.0);
    /// <summary>
    /// Method defaults to "winkler-beam" for Compute; ComputeGuo overrides it.
    /// </summary>
    public sealed record Result(double Length, double Lambda, double LambdaL, double Deflection, double Moment, bool Infinite, RcFlexure.MemberRebar Section, string ReportText, object[] DrawOps, string Method = "winkler-beam");
}
