/*
 * Computes a bored pile's vertical capacity and its horizontal response by the m method from one
 * input record, then packs the numbers, a shaft reinforcement result from RcFlexure, a report text
 * and drawing operations into a Result. Compute checks the inputs and picks γ from the
 * construction method. It then works out capacity, bending stiffness, α, y0 and Mmax, sizes the
 * shaft from Mmax, and builds the text and drawing from these values. ToIpc flattens a Result into
 * rounded fields.
 */
using QuateNo.Core.Drawing;
using QuateNo.Core.Services.Rc;

namespace QuateNo.Core.Services.Geo;

/// <summary>
/// 灌注桩（竖向极限承载力 f + m 法水平验算）。
/// 路线 B：地勘出桩侧阻/端阻，本台做界面、桩身配筋（RC）与自带示意图，非理正 GDGZ 内核一比一器。
/// </summary>
public sealed class BoredPileService
{
    /// <summary>
    /// Used only as the elastic modulus in the bending stiffness EI, giving kN·m² when D is in
    /// metres.
    /// </summary>
    public const double ConcreteE = 3.0e7; // kPa
    public const double SafetyFactor = 2.0;

    /// <param name="Construction">"dry" 干作业 / "slurry" 泥浆护壁</param>
    public sealed record Input(
        double Diameter = 0.8,      // D
        double Length = 18.0,       // L
        double ShaftFriction = 40.0,// q_sa 桩侧阻力特征值 kPa
        double TipResistance = 1800,// q_pa 桩端阻力特征值 kPa
        double HorizontalLoad = 80, // H 单桩水平 kN
        double SubgradeM = 8000,    // m kN/m⁴
        string Construction = "slurry"); // dry | slurry

    public sealed record Result(
        string Construction, double ShaftFactor,
        double Ultimate,   // Quk
        double Design,     // Qd = Quk / 2
        double GroundDisplacement, // y0
        double MaxMoment,  // Mmax
        RcFlexure.MemberRebar Stem,
        string ReportText,
        object[] DrawOps);

    public Result Compute(Input? input = null)
    {
        // A null argument runs the default pile.
        input ??= new Input();
        double d = RequirePositive(input.Diameter, nameof(input.Diameter));
        double l = RequirePositive(input.Length, nameof(input.Length));
        double qsa = RequirePositive(input.ShaftFriction, nameof(input.ShaftFriction));
        double qpa = RequirePositive(input.TipResistance, nameof(input.TipResistance));
        // A negative horizontal load is clamped to zero rather than rejected, and zero then makes
        // y0 and Mmax zero.
        double h = Math.Max(0, input.HorizontalLoad);
        double m = RequirePositive(input.SubgradeM, nameof(input.SubgradeM));
        // Text containing "dry" in any case, or 干, counts as dry; anything else, null included, is
        // treated as slurry.
        string cons = Normalize(input.Construction);
        double gamma = cons == "dry" ? 1.0 : 0.8; // 干作业取 1.0，泥浆护壁/水下取 0.8
        // ap is the tip area and up the perimeter; D=0.8 gives ap ≈ 0.503 m² and up ≈ 2.513 m.
        double ap = Math.PI * d * d / 4.0, up = Math.PI * d;
        // γ scales both shaft and tip terms. The inputs are characteristic values, so their sum is
        // Qd and Quk is twice it: the defaults give Qd = 0.8×(40×2.513×18 + 1800×0.503) ≈ 2171 kN.
        double quk = SafetyFactor * gamma * (qsa * up * l + qpa * ap);
        double qd = quk / SafetyFactor;
        // m 法水平：E = Ec
        double ie = ConcreteE * Math.PI * Math.Pow(d, 4) / 64.0;
        // The default D=0.8 gives 0.9×(1.5×0.8+0.5) = 1.53 m; above 1 m it is 0.9×(D+1).
        double b0 = d <= 1 ? Math.Max(d, 0.9 * (1.5 * d + 0.5)) : 0.9 * (d + 1);
        // α = (m·b0/EI)^(1/5); the defaults give EI ≈ 603186 kN·m² and α ≈ (12240/603186)^0.2 ≈
        // 0.459 1/m.
        double alpha = Math.Pow(m * b0 / ie, 0.2);
        // With the defaults, y0 = 2.441×80/(603186×0.0965) ≈ 0.0034 m, which is about 3.4 mm.
        double y0 = h <= 1e-9 ? 0 : 2.441 * h / (ie * Math.Pow(alpha, 3)); // 桩顶自由长桩：Ax·H / (EI α³)，Ax = 2.441
        // With the defaults, Mmax = 0.32×80/0.459 ≈ 55.8 kN·m.
        double maxM = h <= 1e-9 ? 0 : 0.32 * h / alpha;                  // Mmax=0.32 H / α
        // The floor of 0.001 means a zero horizontal load still passes a positive moment, and D is
        // given for both section dimensions.
        var stemRc = RcFlexure.Member("桩身", Math.Max(maxM, 0.001), d, d, l);
        string text =
            $"灌注桩计算书（竖向+m 法水平，{(cons == "dry" ? "干作业" : "泥浆护壁")}，非理正计算接口）\n" +
            $"D={d:0.###} m，L={l:0.###} m，γ={gamma:0.###}，" +
            $"Quk={quk:0.###} kN，Qd={qd:0.###} kN\n" +
            $"H={h:0.###} kN，m={m:0.###} kN/m⁴，" +
            $"α={alpha:0.###} 1/m\n" +
            $"地面位移 y0={y0:0.###e+0} m，Mmax={maxM:0.###} kN·m，" +
            $"桩身 {stemRc.Layout.Spec}";
        var rc = DrawOpsBuilder.StructureDetail("灌注桩", new[] {
                new[]{ -d/2, 0.0, 0.0}, new[]{ d/2, 0.0, 0.0}, new[]{ d/2, -l, 0.0}, new[]{ -d/2, -l, 0.0}, new[]{ -d/2, 0.0, 0.0} },
            [new[] { new[]{ -d/2+0.05, -0.2, 0.0 }, new[]{ -d/2+0.05, -l+0.2, 0.0 } }],
            [
                stemRc.Layout.Spec, $"Qd={qd:0.#}kN", $"y0={y0 * 1000:0.#}mm"
            ],
            new[] { new[]{ -0.6, 0.0, 0.0 }, new[]{ 0.6, 0.0, 0.0 }, new[]{ 0.6, 1.2, 0.0 }, new[]{ -0.6, 1.2, 0.0 }, new[]{ -0.6, 0.0, 0.0 } },
            null,
            null,
            null,
            true);
        // The ShaftFactor field carries γ.
        return new Result(cons, gamma, quk, qd, y0, maxM, stemRc, text, rc);
    }

    /// <summary>按默认参数（D=0.8/L=18/H=80）计算。</summary>
    public Result ComputeTypical() => Compute(new Input());

    /// <summary>
    /// Numbers go through RcFlexure.Round, and the draw operations pass through unchanged.
    /// </summary>
    public object ToIpc(Result r) => new
    {
        method = "bored-pile-m",
        construction = r.Construction,
        shaftFactor = RcFlexure.Round(r.ShaftFactor),
        ultimate = RcFlexure.Round(r.Ultimate),
        design = RcFlexure.Round(r.Design),
        groundDisplacement = RcFlexure.Round(r.GroundDisplacement),
        maxMoment = RcFlexure.Round(r.MaxMoment),
        rebar = r.Stem.Layout.Spec,
        reportText = r.ReportText,
        drawOps = r.DrawOps
    };

    private static string Normalize(string? raw)
    {
        string s = (raw ?? "slurry").Trim();
        return s.Contains("dry", StringComparison.OrdinalIgnoreCase) || s.Contains("干", StringComparison.Ordinal)
            ? "dry" : "slurry";
    }

    private static double RequirePositive(double v, string name)
    {
        if (v <= 0) throw new ArgumentOutOfRangeException(name, "须为正。");
        return v;
    }
}
