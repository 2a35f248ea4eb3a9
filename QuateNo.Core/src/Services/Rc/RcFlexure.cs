namespace QuateNo.Core.Services.Rc;

/// <summary>
/// 受弯构件配筋计算 —— GB 50010-2010《混凝土结构设计规范》
/// （用途：撬体等板壳构件的受弯纵筋）</summary>
public static class RcFlexure
{
    public sealed record BarLayout(int Count, int DiaMm, double SpacingMm, double AsProvMm2, string Spec);
    public sealed record MemberRebar(string Name, double MomentKNm, double WidthM, double ThicknessM,
        double AsReqMm2, BarLayout Layout, double LengthM, double WeightKg);
    public sealed record StirrupLayout(int DiaMm, int Legs, double SpacingMm, double AsvPerMmm2, string Spec);
    public sealed record BstRebar(MemberRebar Flexure, StirrupLayout Stirrup, double ShearKN, double TorsionKNm,
        double VcKN, double VuOverVc, string Note);
    /// <summary>C30 fc = 14.3 MPa（GB 50010-2010 表 4.1.4）。</summary>
    public const double FcC30KPa = 14_300.0;   // fc = 14.3 MPa (C30, GB 50010-2010)
    public const double FyHrb400KPa = 360_000.0; // 360 MPa (HRB400; model stores kN/m^2)
    public const double GammaS = 0.9;
    public const double RhoMin = 0.002;          // 板构件最小配筋率
    public const double CoverM = 0.04;           // 40 mm
    public const double SteelDensityKgM3 = 7850.0;
    public const string Grade = "HRB400";
    public const string Concrete = "C30";

    // ------------------------------------------------------------------
    // 抗剪 / 抗扭构造配筋
    //
    // C30 混凝土轴心抗拉 ft = 1.43 MPa（GB50010-2010 表 4.1.4）
    // 箍筋 HPB300 fyv = 270 MPa（GB50010-2010 表 4.2.3）
    // ------------------------------------------------------------------
    public const double FtC30KPa = 1_430.0;     // ft (C30, GB 50010-2010)
    public const double FyvKPa = 270_000.0;  // fyv (HPB300, GB 50010-2010)

    /// <summary>
    /// Effective depth is thickness less the 40 mm cover, floored at 0.05 m so thin or zero
    /// thickness never divides by zero.
    /// </summary>
    public static double H0(double thicknessM)
        => Math.Max(0.05, thicknessM - CoverM);

    /// <summary>板受弯截面（b x h）所需纵筋面积 = max(M/(0.9 fy h0), 0.002 b h)。</summary>
    public static double AreaRequiredM2(double momentKNm, double widthM, double thicknessM)
    {
        var h0 = H0(thicknessM);
        // Units cancel to m²: kN·m / (kN/m² × m). Example: M = 50, h0 = 0.16 gives 964.5 mm²; the
        // 1 m × 0.2 m minimum is 400 mm².
        var a1 = Math.Abs(momentKNm) / (FyHrb400KPa * GammaS * h0);
        var a2 = RhoMin * widthM * thicknessM;
        return Math.Max(a1, a2);
    }

    /// <summary>在 b(mm) 宽度内选 Φ12..Φ25，使间距落在 80..250 mm。</summary>
    public static BarLayout Layout(double asReqM2, double widthM)
    {
        int[] diaSeq = { 12, 14, 16, 18, 20, 22, 25 };
        var width = Math.Max(200.0, widthM * 1000.0);
        foreach (var dia in diaSeq)
        {
            var asPerBar = Math.PI * dia * dia / 4.0;
            // At least two bars, and enough to keep the spacing within 250 mm. Example: 964.5 mm²
            // over 1 m with Φ12 (113.1 mm²) gives 9 bars at 111 mm.
            var n = Math.Max(Math.Max(2, (int)Math.Ceiling(width / 250.0)), (int)Math.Ceiling(asReqM2 * 1e6 / asPerBar));
            var sp = width / n;
            // The last diameter (25) is taken even when its spacing falls outside 80..250 mm.
            if ((sp >= 80 && sp <= 250) || dia == diaSeq[^1])
            {
                return new BarLayout(
                    Count: n,
                    DiaMm: dia,
                    SpacingMm: Math.Round(sp, 0),
                    AsProvMm2: n * asPerBar,
                    Spec: $"{n}\u03A6{dia}@{sp:0}");
            }
        }
        return new BarLayout(4, 16, 200, 4 * Math.PI * 16 * 16 / 4.0, "4\u03A616@200");
    }

    public static MemberRebar Member(string name, double momentKNm, double widthM,
                                     double thicknessM, double lengthM)
    {
        var asReq = AreaRequiredM2(momentKNm, widthM, thicknessM);
        var layout = Layout(asReq, widthM);
        // Weight uses provided, not required, area. Example: 9Φ12 over 3 m is about 24 kg.
        var wgt = (layout.AsProvMm2 * 1e-6) * lengthM * SteelDensityKgM3;
        return new MemberRebar(
            Name: name,
            MomentKNm: momentKNm,
            WidthM: widthM,
            ThicknessM: thicknessM,
            AsReqMm2: asReq * 1e6,
            Layout: layout,
            LengthM: lengthM,
            WeightKg: wgt);
    }

    /// <summary>撬体撬翼构件退化的单截面独立算法：从切面恒定内力算配筋。</summary>
    public static BstRebar Combined(string name, double momentKNm, double shearKN,
                                    double torsionKNm, double widthM,
                                    double thicknessM, double lengthM)
    {
        // Flexure and the record use these floored dimensions, not the inputs.
        var w = Math.Max(0.1, widthM);
        var h = Math.Max(0.15, thicknessM);
        var flexure = Member(name, momentKNm, w, h, lengthM);
        var h0 = H0(h);
        var v = Math.Abs(shearKN);
        var t = Math.Abs(torsionKNm);
        var vc = 0.07 * FcC30KPa * w * h0;            // 0.07 fc b h0
        var bb = Math.Max(0.05, w - 2 * 0.04);
        var hh = Math.Max(0.05, h - 2 * 0.04);
        var aCor = bb * hh;
        // Concrete carries 0.7 Vc and stirrups take only the excess, per metre of length.
        var asv1 = Math.Max(0.0, v - 0.7 * vc) / (FyvKPa * h0);
        var asv2 = t > 1e-9 ? t / (1.2 * FyvKPa * aCor) : 0.0;
        // Floor example: 0.24 × 1430 / 270000 × 1 m is about 1271 mm²/m.
        var total = Math.Max(0.24 * FtC30KPa / FyvKPa * w, asv1 + 2 * asv2);
        var stirrup = StirrupFromAsv(total, w);
        var note = $"V={v:0.#} kN（Vc={vc:0.#}，V/Vc={(vc > 1e-9 ? v/vc : 0):0.00}），T={t:0.#} kN·m，箍筋 {stirrup.Spec}";
        return new BstRebar(
            Flexure: flexure,
            Stirrup: stirrup,
            ShearKN: v,
            TorsionKNm: t,
            VcKN: vc,
            VuOverVc: vc > 1e-9 ? v / vc : 0.0,
            Note: note);
    }

    public static StirrupLayout StirrupFromAsv(double asvPerM, double widthM)
    {
        var asvMm = Math.Max(50.0, asvPerM * 1e6);
        foreach (var d in new[] { 8, 10, 12 })
        {
            var asPerLeg = Math.PI * d * d / 4.0;
            var n = 2;
            // Two legs to start. Example: 1271 mm²/m gives Φ8 at 79 mm (rejected), then Φ10 at 124
            // mm.
            var sp = n * asPerLeg / asvMm * 1000.0;
            if ((sp >= 80 && sp <= 250) || d == 12)
            {
                // When two legs of Φ12 would need less than 80 mm, legs are added in pairs until the
                // spacing reaches 80 mm. The provided area is then recomputed after rounding.
                if (sp < 80)
                {
                    n = 2 * (int)Math.Ceiling(80.0 * asvMm / (2 * asPerLeg * 1000.0));
                    sp = n * asPerLeg / asvMm * 1000.0;
                }
                sp = Math.Clamp(Math.Round(sp / 10.0) * 10.0, 80.0, 250.0);
                var asPerM = n * asPerLeg / (sp / 1000.0);
                return new StirrupLayout(
                    DiaMm: d,
                    Legs: n,
                    SpacingMm: sp,
                    AsvPerMmm2: asPerM,
                    Spec: $"{n}\u03A6{d}@{sp:0}");
            }
        }
        return new StirrupLayout(8, 2, 150, 2 * Math.PI * 8 * 8 / 4.0 / 0.15, "2\u03A68@150");
    }

    public static double Round(double v) => Math.Round(v, 4);
}
