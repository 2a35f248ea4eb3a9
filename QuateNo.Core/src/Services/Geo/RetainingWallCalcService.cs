/*
 * Checks retaining walls for sliding and overturning using Rankine active earth pressure. It
 * handles a trapezoidal gravity wall, counterweight and semi-gravity walls built on that result,
 * and cantilever and counterfort reinforced-concrete walls computed from their own slab
 * dimensions. Compute is the shared core: ComputeFromParams, ComputeCounterweight and
 * ComputeSemiGravity call it and build on its Result. Each wall type returns report text and
 * DrawOps made by DrawOpsBuilder.StructureDetail, followed by an earth-pressure sketch. Reinforced
 * members get a MemberRebar from the statically imported Member, whose Layout.Spec text goes into
 * reports and drawings. The class holds no state, so calls are independent; ToIpc and ToIpcExtra
 * flatten results into anonymous objects with rounded numbers.
 */
using QuateNo.Core.Drawing;
using static QuateNo.Core.Services.Rc.RcFlexure;

namespace QuateNo.Core.Services.Geo;

/// <summary>
/// 挡土墙稳定与内力计算（Rankine 主动土压力）。
/// 坐标系统一为：X 水平向右，Y 竖向向上；单位：m、kN、kN/m（kN/m²=kPa）。
/// 重力式墙模型：填土水平，墙身为梯形截面，主动土压力合力作用于墙高 H/3 处。
/// 验算：抗滑 Fs=μW/Pa、抗倾覆 Fs=ΣM抗/ΣM覆（绕墙趾）、基底偏心 e 与基底压力 σmax/σmin。
/// 同时输出截面绘图指令 DrawOps。
/// </summary>
public sealed class RetainingWallCalcService
{
    /// <summary>稳定安全系数下限。</summary>
    public const double MinSlideFs = 1.30;
    /// <summary>
    /// Compute sets OverturnOk and SlideOk with &gt;= against these limits, and the semi-gravity
    /// report reuses those flags. The counterweight, cantilever and counterfort methods only report
    /// their Fs values and apply no limit.
    /// </summary>
    public const double MinOverturnFs = 1.50;

    /// <param name="Cohesion">粘聚力 c(kPa)，按 2c√Ka 折减主动土压力。</param>
    /// <param name="Surcharge">墙后填土顶面均布超载 q(kPa)。</param>
    /// <param name="WallUnitWeight">墙体材料重度 γc(kN/m³)。</param>
    public sealed record Input(
        double Height, double TopWidth, double BottomWidth,
        double WallUnitWeight = 24.0, double SoilUnitWeight = 18.0,
        double FrictionAngleDeg = 30.0, double Surcharge = 0.0,
        double BaseFriction = 0.4, double Cohesion = 0.0);

    /// <param name="WeightArm">墙体自重合力对墙趾的力臂(m)。</param>
    public sealed record Result(
        double Height, double TopWidth, double BottomWidth,
        double Ka, double ActiveForce, double WallWeight, double WeightArm,
        double SlideFs, double OverturnFs,
        double Eccentricity, double SigmaMax, double SigmaMin,
        bool SlideOk, bool OverturnOk, bool BearingOk,
        string ReportText);

    /// <summary>
    /// Stem and Heel are null where a wall type designs no such member. The counterweight wall sets
    /// both to null, the semi-gravity wall sets only Stem, and the counterfort wall puts its panel
    /// in Stem and its rib in Heel. Method is the tag sent over IPC.
    /// </summary>
    public sealed record ExtraWallResult(
        string Method, double SlideFs, double OverturnFs, double WallWeight, double ActiveForce,
        MemberRebar? Stem, MemberRebar? Heel, string ReportText, object[] DrawOps);

    /// <summary>
    /// Worked case with H=5, a=0.45, b=1.8, γc=24, γ=18, φ=30°, μ=0.4. Ka=1/3 and Pa=75. The
    /// rectangle weighs 54, the triangle 81, W=135, arm 0.63. The overturning moment is 125, giving
    /// overturn Fs=85.05/125≈0.68 and slide Fs=0.4·135/75=0.72.
    /// </summary>
    public Result Compute(Input input)
    {
        // All three sizes must be strictly positive; zero or a negative value throws before any
        // arithmetic runs.
        double h = RequirePositive(input.Height, nameof(input.Height));
        double a = RequirePositive(input.TopWidth, nameof(input.TopWidth));
        double b = RequirePositive(input.BottomWidth, nameof(input.BottomWidth));
        // Equal widths are allowed within 1e-9 and give a rectangular wall whose triangular part
        // weighs zero.
        if (a > b + 1e-9) throw new ArgumentOutOfRangeException(nameof(input.TopWidth), "墙顶宽不得大于底宽。");

        double phi = input.FrictionAngleDeg * Math.PI / 180.0;
        // Ka=tan²(45°−φ/2); φ=30° gives 1/3, and φ=0 gives 1.
        double ka = Math.Pow(Math.Tan(Math.PI / 4.0 - phi / 2.0), 2);
        double cohEquivHeight = 2.0 * Math.Max(0, input.Cohesion) * Math.Sqrt(ka); // 粘聚力引起的土压力折减 2c√Ka
        double pa = 0.5 * input.SoilUnitWeight * h * h * ka; // 填土主动土压力
        double pq = Math.Max(0, input.Surcharge) * h * ka;
        double activeServiceForce = Math.Max(0, pa + pq - cohEquivHeight * h); // 总主动土压力（扣除粘聚力折减，不小于 0）

        double stemWeight = a * h;                                   // 墙身矩形段面积
        double heelSlopeArea = (b - a) * h * 0.5;                    // 墙背侧三角形段面积
        double stemW = input.WallUnitWeight * stemWeight, heelW = input.WallUnitWeight * heelSlopeArea;
        double wallWeight = stemW + heelW;
        // The triangle's centroid sits at a+(b−a)/3 from the toe, matching the sketch outline
        // (0,0),(b,0),(a,h),(0,h). The b/2 fallback covers a near-zero weight, which avoids
        // dividing by zero.
        double xWall = wallWeight > 1e-9 ? (stemW * (a / 2) + heelW * (a + (b - a) / 3)) / wallWeight : b / 2; // 墙身重心距墙趾
        double overturning = Math.Max(0, pa * h / 3.0 + (pq - cohEquivHeight * h) * h / 2.0); // 主动土压力对墙趾的倾覆力矩（三角形分量作用于 H/3，均布分量作用于 H/2）
        // A zero moment gives +∞, which passes the >= check and survives Round unchanged.
        double overturnFs = overturning > 1e-9 ? wallWeight * xWall / overturning : double.PositiveInfinity;
        double slideFs = activeServiceForce > 1e-9 ? input.BaseFriction * wallWeight / activeServiceForce : double.PositiveInfinity;
        // This resultant position can fall outside the base. In the line-42 case it is
        // (85.05−125)/135≈−0.296 m, so e≈1.196 m.
        double xBase = wallWeight > 1e-9 ? (wallWeight * xWall - overturning) / wallWeight : b / 2; // 基底合力作用点距墙趾
        double eccentricity = b / 2 - xBase;
        // This is the ratio 6e/B, not a pressure. At e=B/6 it equals 1, making σmin exactly zero.
        double sigma = b > 1e-9 ? 6.0 * eccentricity / b : 0; // 6e/B
        double meanPressure = b > 1e-9 ? wallWeight / b : 0;
        double sigmaMax = meanPressure * (1 + sigma);
        // σmin turns negative (tension) once e exceeds B/6, and bearingOk then fails.
        double sigmaMin = meanPressure * (1 - sigma);
        // The core and bearing check holds only when |e| ≤ B/6 and σmin is not tensile.
        bool bearingOk = Math.Abs(eccentricity) <= b / 6 + 1e-9 && sigmaMin >= -1e-6;  // 合力在核心内、基底全截面受压
        bool slideOk = slideFs >= MinSlideFs;
        bool overturnOk = overturnFs >= MinOverturnFs;

        // The active force after the cohesion reduction is passed in the pa slot, so the report
        // shows the same force that drives slide Fs.
        string report = FormatReport(h, a, b, ka, activeServiceForce, wallWeight, slideFs, overturnFs, eccentricity, sigmaMax, sigmaMin, slideOk, overturnOk, bearingOk);
        // Result is positional, so the order matters. WeightArm takes xWall, which
        // ComputeCounterweight reuses as the wall's lever arm.
        return new Result(h, a, b, ka, activeServiceForce, wallWeight, xWall, slideFs, overturnFs, eccentricity, sigmaMax, sigmaMin, slideOk, overturnOk, bearingOk, report);
    }

    /// <summary>
    /// Each value prints with up to three decimals, and each check is labelled 满足 or 不满足 from the
    /// bool flags passed in.
    /// </summary>
    private static string FormatReport(double h, double a, double b, double ka, double pa, double w,
        double slideFs, double overturnFs, double e, double sMax, double sMin, bool slideOk, bool overturnOk, bool bearingOk)
        => $"重力式挡墙计算书（Rankine，水平填土）\n" +
           $"墙高 H={h:0.###} m，顶宽={a:0.###} m，底宽={b:0.###} m\n" +
           $"Ka={ka:0.0000}，主动土压力 Pa={pa:0.###} kN/m，墙重 W={w:0.###} kN/m\n" +
           $"抗滑 Fs={slideFs:0.###}（≥{MinSlideFs}，{(slideOk ? "满足" : "不满足")}）\n" +
           $"抗倾覆 Fs={overturnFs:0.###}（≥{MinOverturnFs}，{(overturnOk ? "满足" : "不满足")}）\n" +
           $"偏心距 e={e:0.###} m，σmax={sMax:0.###} kPa，σmin={sMin:0.###} kPa，核芯 {(bearingOk ? "满足" : "不满足")}";

    /// <summary>
    /// Zero counts as invalid as well as negatives. The value comes back unchanged so callers can
    /// validate and assign in one step.
    /// </summary>
    private static double RequirePositive(double v, string name) { if (v <= 0) throw new ArgumentOutOfRangeException(name, "须为正。"); return v; }

    /// <summary>
    /// Values are rounded to four decimals for IPC, while the infinite Fs values from zero-load
    /// cases are passed through as they are.
    /// </summary>
    private static double Round(double v) => double.IsInfinity(v) ? v : Math.Round(v, 4);

    /// <summary>按墙高与厚度计算重力式挡墙；顶宽、底宽缺省时取厚度。</summary>
    public Result ComputeFromParams(double height, double thickness,
        double? topWidth = null, double? bottomWidth = null)
        => Compute(new Input(height, topWidth ?? thickness, bottomWidth ?? thickness));

    /// <summary>
    /// Geometry fields go out unrounded and computed numbers are rounded. The drawing ops are
    /// rebuilt by SketchGravity on every call rather than stored in Result.
    /// </summary>
    public object ToIpc(Result r) => new
    {
        method = "rankine-gravity",
        height = r.Height,
        topWidth = r.TopWidth,
        bottomWidth = r.BottomWidth,
        ka = Round(r.Ka),
        activeForce = Round(r.ActiveForce),
        wallWeight = Round(r.WallWeight),
        slideFs = Round(r.SlideFs),
        overturnFs = Round(r.OverturnFs),
        eccentricity = Round(r.Eccentricity),
        sigmaMax = Round(r.SigmaMax),
        sigmaMin = Round(r.SigmaMin),
        slideOk = r.SlideOk,
        overturnOk = r.OverturnOk,
        bearingOk = r.BearingOk,
        reportText = r.ReportText,
        drawOps = SketchGravity(r),
    };

    /// <summary>衡重式挡墙：在重力式结果上叠加衡重台自重，做简化稳定验算。</summary>
    public ExtraWallResult ComputeCounterweight(Input input, double cwWidth = 1.0, double cwHeight = 1.5)
    {
        // The base input is validated by Compute first, so a bad wall size throws before the
        // counterweight sizes are checked.
        Result r = Compute(input);
        double h = r.Height;
        double bottomB = r.BottomWidth;
        double cw = RequirePositive(cwWidth, nameof(cwWidth));
        double ch = RequirePositive(cwHeight, nameof(cwHeight));
        // The counterweight block is a cw×ch rectangle of wall material per metre run, and it adds
        // to the resisting weight only.
        double counterWeight = input.WallUnitWeight * cw * ch;
        // The block's centroid is placed against the back edge at B−cw/2, but never closer to the
        // toe than cw/2. With B=1.8 and cw=1.0 it sits at 1.3 m.
        double xCounter = Math.Max(cw / 2, bottomB - cw / 2);
        double totalW = r.WallWeight + counterWeight;
        double combinedArm = (r.WallWeight * r.WeightArm + counterWeight * xCounter) / totalW;
        // Here the whole net active force, surcharge included, acts at H/3; Compute instead puts
        // the surcharge part at H/2.
        double wallOverturn = r.ActiveForce * h / 3.0;
        double overturnFs = wallOverturn > 1e-9 ? (combinedArm * totalW) / wallOverturn : double.PositiveInfinity;
        double slideFs = r.ActiveForce > 1e-9 ? input.BaseFriction * totalW / r.ActiveForce : double.PositiveInfinity;
        string rep = $"衡重式挡墙计算书（重心 + Rankine，非远盛详图内核）\n" +
            $"H={h:0.###} m，底宽 {bottomB:0.###} m，衡重 {cw:0.###}×{ch:0.###} m，W={totalW:0.###} kN/m\n" +
            $"Pa={r.ActiveForce:0.###} kN/m，抗滑 Fs={slideFs:0.###}，抗倾覆 Fs={overturnFs:0.###}";
        // The block is drawn against x=B from mid-height h/2 up to h/2+ch, and carries the 衡重台
        // label.
        var ops = DrawOpsBuilder.StructureDetail(
            "衡重挡墙",
            new[] { new double[] { 0, 0, 0 }, new[] { bottomB, 0, 0 }, new[] { bottomB, h, 0 }, new[] { input.TopWidth, h, 0 }, new double[] { 0, 0, 0 } },
            new[] { new[] { new[] { bottomB - cw, h / 2, 0 }, new[] { bottomB, h / 2, 0 }, new[] { bottomB, h / 2 + ch, 0 }, new[] { bottomB - cw, h / 2 + ch, 0 } } },
            new[] { $"Fs滑={slideFs:0.##}", $"Fs倾={overturnFs:0.##}", $"W={totalW:0.#}" },
            new[] { new double[] { 0, 0, 0 }, new[] { bottomB, 0, 0 }, new[] { bottomB, h, 0 }, new[] { 0, h, 0 }, new double[] { 0, 0, 0 } },
            dimTexts: new[] { $"B={bottomB:0.##}m", $"H={h:0.##}m", $"衡重 {cw:0.##}×{ch:0.##}m" },
            barLabels: new[] { "衡重台" }).ToList<object>();
        // The earth-pressure sketch is appended after the structure ops, so it draws over the
        // outline.
        ops.AddRange(DrawOpsBuilder.EarthPressureSketch(h, bottomB, r.ActiveForce, input.FrictionAngleDeg));
        return new ExtraWallResult("counterweight-rankine", slideFs, overturnFs, totalW, r.ActiveForce, null, null, rep, ops.ToArray());
    }

    /// <summary>悬臂式钢筋混凝土挡墙：墙身、趾板、踵板分块自重 + 踵上填土的稳定验算，墙身与踵板配筋。</summary>
    public ExtraWallResult ComputeCantilever(
        double height = 4.0,
        double stem = 0.30,
        double toe = 0.80,
        double heel = 1.80,
        double baseT = 0.40,
        double soilUnitWeight = 18.0,
        double frictionAngleDeg = 30.0,
        double wallUnitWeight = 24.0,
        double surcharge = 0.0)
    {
        // All five dimensions must be positive. The toe, stem and heel widths add up to the base
        // length used for the lever arms.
        double h = RequirePositive(height, nameof(height));
        double ts = RequirePositive(stem, nameof(stem));
        double tt = RequirePositive(toe, nameof(toe));
        double th = RequirePositive(heel, nameof(heel));
        double tb = RequirePositive(baseT, nameof(baseT));
        double phi = frictionAngleDeg * Math.PI / 180.0;
        double ka = Math.Pow(Math.Tan(Math.PI / 4.0 - phi / 2.0), 2);
        // Negative surcharge is clamped to zero so it cannot reduce the thrust.
        double pq = Math.Max(0, surcharge);
        // Moments are taken about the toe at the slab bottom, so the earth pressure acts over the
        // stem and the base slab, hb = H + tb.
        double hb = h + tb;
        // With the defaults, hb=4.4 m, Ka=1/3 and q=0, giving Pa=0.5·18·4.4²/3≈58.08 kN/m.
        double pa = 0.5 * soilUnitWeight * hb * hb * ka + pq * hb * ka;
        double stemWeight = wallUnitWeight * ts * h;
        double baseWeight = wallUnitWeight * tb * (tt + ts + th);
        // The soil above the heel is counted as resisting weight over height H, from the slab top.
        // Defaults give 28.8+27.84+129.6=186.24 kN/m.
        double heelSoilWeight = soilUnitWeight * th * h;
        double w = stemWeight + baseWeight + heelSoilWeight;
        double totalLen = tt + ts + th;
        // Each block acts at its mid-width measured from the toe; the defaults give 0.95, 1.45 and
        // 2.0 m.
        double xStem = tt + ts / 2, xBase = totalLen / 2, xHeelSoil = tt + ts + th / 2;
        // Defaults give x̄≈326.93/186.24≈1.755 m, and with an overturning moment of 85.18 the
        // overturn Fs is about 3.84.
        double xBarW = (stemWeight * xStem + baseWeight * xBase + heelSoilWeight * xHeelSoil) / w;
        double overturning = 0.5 * soilUnitWeight * hb * hb * ka * hb / 3.0 + pq * hb * ka * hb / 2.0;
        double overturnFs = overturning > 1e-9 ? w * xBarW / overturning : double.PositiveInfinity;
        // The base friction coefficient is fixed at 0.40 here because the method has no parameter
        // for it; the defaults give 74.5/58.08≈1.28.
        double slideFs = pa > 1e-9 ? 0.40 * w / pa : double.PositiveInfinity;
        // 墙身根部弯矩 M=γKaH³/6+qKaH²/2；踵板弯矩取踵上土重对根部力矩的一半
        var stemRb = Member("悬臂墙身", soilUnitWeight * ka * h * h * h / 6.0 + pq * ka * h * h / 2.0, 1.0, ts, h);
        // Defaults give 18·1.8·4·1.8/2·0.5≈58.3 kN·m/m for the heel. The stem moment uses H, not
        // hb, giving 64 kN·m/m.
        var heelRb = Member("悬臂踵板", soilUnitWeight * th * h * th / 2.0 * 0.50, 1.0, tb, th);
        string rep = $"悬臂式挡墙计算书（踵趾板 + Rankine 配筋，C30/HRB400）\n" +
            $"H={h:0.###} m，墙身 {ts:0.###} m，趾 {tt:0.###} m，踵 {th:0.###} m，Ka={ka:0.000}\n" +
            $"Pa={pa:0.###} kN/m，W={w:0.###} kN/m，抗滑 Fs={slideFs:0.###}，抗倾覆 Fs={overturnFs:0.###}\n" +
            $"墙身 {stemRb.Layout.Spec}，踵板 {heelRb.Layout.Spec}";
        // The outline is an inverted T with the toe at x=0. The bar line runs 0.4 of the stem
        // thickness in from the toe-side face, kept 0.2 m from the slab top and the stem top.
        var ops = DrawOpsBuilder.StructureDetail(
            "悬臂挡墙",
            new[] { new double[] { 0, 0, 0 }, new[] { totalLen, 0, 0 }, new[] { totalLen, tb, 0 }, new[] { tt + ts, tb, 0 }, new[] { tt + ts, tb + h, 0 }, new[] { tt, tb + h, 0 }, new[] { tt, tb, 0 }, new[] { 0, tb, 0 }, new double[] { 0, 0, 0 } },
            new[] { new[] { new[] { tt + ts * 0.4, tb + 0.2, 0 }, new[] { tt + ts * 0.4, tb + h - 0.2, 0 } } },
            new[] { $"Fs滑={slideFs:0.##}", stemRb.Layout.Spec, heelRb.Layout.Spec },
            new[] { new double[] { 0, 0, 0 }, new[] { totalLen, 0, 0 }, new[] { totalLen, tb + h, 0 }, new[] { 0, tb + h, 0 }, new double[] { 0, 0, 0 } },
            dimTexts: new[] { $"B={totalLen:0.##}m", $"H={h:0.##}m", $"墙身 t={ts:0.##}m", $"保护层 {40:0}mm" },
            barLabels: new[] { stemRb.Layout.Spec }).ToList<object>();
        ops.AddRange(DrawOpsBuilder.EarthPressureSketch(h + tb, totalLen, pa, frictionAngleDeg));
        return new ExtraWallResult("cantilever-rc", slideFs, overturnFs, w, pa, stemRb, heelRb, rep, ops.ToArray());
    }

    /// <summary>半重力式挡墙：自重稳定控制，墙身按 M=γKaH³/12 轻配筋。</summary>
    public ExtraWallResult ComputeSemiGravity(Input? input = null)
    {
        // Without input the wall is 5 m high, 0.45 m wide at the top and 1.80 m at the base.
        // Through Compute this gives Fs≈0.72 for sliding and ≈0.68 for overturning, so the report
        // marks both 不满足.
        input ??= new Input(5.0, 0.45, 1.80, WallUnitWeight: 24.0, SoilUnitWeight: 18.0, FrictionAngleDeg: 30.0, BaseFriction: 0.40, Surcharge: 0.0);
        Result r = Compute(input);
        double h = r.Height;
        // The section depth for reinforcement is the larger of the top width and 35% of top plus
        // base; the defaults give 0.35·2.25=0.7875 m.
        double haunchH = Math.Max(input.TopWidth, (input.TopWidth + input.BottomWidth) * 0.35);
        // Defaults give 18·(1/3)·125/12=62.5 kN·m/m.
        double baseMoment = input.SoilUnitWeight * r.Ka * h * h * h / 12.0; // M=γKaH³/12
        var stemRb = Member("半重力墙身", baseMoment, 1.0, haunchH, h);
        string rep = $"半重力式挡墙计算书（自重稳定 + 墙身轻配筋，C30/HRB400）\n" +
            $"H={h:0.###} m，顶宽 {r.TopWidth:0.###} m，底宽 {r.BottomWidth:0.###} m，Ka={r.Ka:0.000}\n" +
            $"Pa={r.ActiveForce:0.###} kN/m，W={r.WallWeight:0.###} kN/m\n" +
            $"抗滑 Fs={r.SlideFs:0.###}（≥{MinSlideFs}，{(r.SlideOk ? "满足" : "不满足")}）\n" +
            $"抗倾覆 Fs={r.OverturnFs:0.###}（≥{MinOverturnFs}，{(r.OverturnOk ? "满足" : "不满足")}）\n" +
            $"墙身弯矩 M=γKaH³/12={baseMoment:0.###} kN·m/m，{stemRb.Layout.Spec}";
        // The outline repeats the gravity-wall trapezoid. The bar line sits at 0.4 of the top
        // width from the toe face, 0.2 m from each end.
        var ops = DrawOpsBuilder.StructureDetail(
            "半重力挡墙",
            new[] { new double[] { 0, 0, 0 }, new[] { r.BottomWidth, 0, 0 }, new[] { r.TopWidth, h, 0 }, new[] { 0, h, 0 }, new double[] { 0, 0, 0 } },
            new[] { new[] { new[] { r.TopWidth * 0.4, 0.2, 0 }, new[] { r.TopWidth * 0.4, h - 0.2, 0 } } },
            new[] { $"Fs滑={r.SlideFs:0.##}", $"Fs倾={r.OverturnFs:0.##}", stemRb.Layout.Spec },
            new[] { new double[] { 0, 0, 0 }, new[] { r.BottomWidth, 0, 0 }, new[] { r.BottomWidth, h, 0 }, new[] { 0, h, 0 }, new double[] { 0, 0, 0 } },
            dimTexts: new[] { $"B={r.BottomWidth:0.##}m", $"H={h:0.##}m", $"顶宽 {r.TopWidth:0.##}m" },
            barLabels: new[] { stemRb.Layout.Spec }).ToList<object>();
        ops.AddRange(DrawOpsBuilder.EarthPressureSketch(h, r.BottomWidth, r.ActiveForce, input.FrictionAngleDeg));
        // The stability values are Compute's, and only the stem carries reinforcement.
        return new ExtraWallResult("semi-gravity-rc", r.SlideFs, r.OverturnFs, r.WallWeight, r.ActiveForce, stemRb, null, rep, ops.ToArray());
    }

    /// <summary>扶壁式钢筋混凝土挡墙：墙面板跨扶壁受弯 + 扶壁肋悬臂，分块自重稳定验算。</summary>
    public ExtraWallResult ComputeCounterfort(
        double height = 6.0, double stem = 0.30, double toe = 0.60, double heel = 2.40,
        double baseT = 0.40, double spacing = 3.0, double counterfortT = 0.40,
        double soilUnitWeight = 18.0, double frictionAngleDeg = 30.0,
        double wallUnitWeight = 24.0, double surcharge = 0.0)
    {
        // Rib spacing and rib thickness are validated too; spacing divides the rib weight, so zero
        // would otherwise divide by zero.
        double h = RequirePositive(height, nameof(height));
        double tw = RequirePositive(stem, nameof(stem));
        double tt = RequirePositive(toe, nameof(toe));
        double th = RequirePositive(heel, nameof(heel));
        double tb = RequirePositive(baseT, nameof(baseT));
        double s = RequirePositive(spacing, nameof(spacing));
        double fc = RequirePositive(counterfortT, nameof(counterfortT));
        double phi = frictionAngleDeg * Math.PI / 180.0;
        double ka = Math.Pow(Math.Tan(Math.PI / 4.0 - phi / 2.0), 2);
        double pq = Math.Max(0, surcharge);
        // As for the cantilever wall, the pressure acts over the panel and the base slab.
        double hb = h + tb;
        // Defaults give hb=6.4 m and Pa=0.5·18·6.4²/3≈122.88 kN/m.
        double pa = 0.5 * soilUnitWeight * hb * hb * ka + pq * hb * ka;
        // 分块自重：墙面板、底板、踵上填土、扶壁肋（按间距折算到每延米）
        double panelW = wallUnitWeight * tw * h;
        double baseW = wallUnitWeight * tb * (tt + tw + th);
        double heelSoilW = soilUnitWeight * th * h;
        // The rib is treated as an H×heel block of thickness fc, shared over spacing s. Defaults
        // give 24·0.4·6·2.4/3=46.08 kN/m, and the total W=380.16.
        double finsW = wallUnitWeight * fc * h * th / s;
        double w = panelW + baseW + heelSoilW + finsW;
        double totalLen = tt + tw + th;
        // These aliases are the block weights themselves, so the lever arm below is a
        // weight-averaged centroid.
        double panelArea = panelW, baseArea = baseW, heelArea = heelSoilW, finArea = finsW;
        // The rib, weighed as a full rectangle, acts at its mid-length behind the stem face, as the
        // other blocks act at their mid-widths from the toe.
        double us = (panelArea * (tt + tw / 2) + baseArea * (totalLen / 2) + heelArea * (tt + tw + th / 2) + finArea * (tt + tw + th / 2)) / w;
        // Defaults give 122.88·6.4/3≈262.1 kN·m/m, against which us·W is compared.
        double overturning = 0.5 * soilUnitWeight * hb * hb * ka * hb / 3.0 + pq * hb * ka * hb / 2.0;
        double overturnFs = overturning > 1e-9 ? us * w / overturning : double.PositiveInfinity;
        double slideFs = pa > 1e-9 ? 0.40 * w / pa : double.PositiveInfinity;
        // 墙面板按跨扶壁连续板：M=Ka(γH/2+q)s²/10
        var panelRb = Member("扶壁墙面板", ka * (soilUnitWeight * h * 0.5 + pq) * s * s / 10.0, 1.0, tw, s);
        // 扶壁肋按悬臂（墙面板高 H 上的土压力）：M=Pa(H)·s·H/3
        var finRb = Member("扶壁肋", (0.5 * soilUnitWeight * h * h * ka + pq * h * ka) * s * h / 3.0, fc, th, h);
        // With the defaults, the panel moment is (1/3)·54·9/10=16.2 and the rib moment is
        // 108·3·6/3=648 kN·m/m.
        string rep = $"扶壁式挡墙计算书（墙面板跨扶壁 + 肋悬臂，C30/HRB400）\n" +
            $"H={h:0.###} m，墙面板 {tw:0.###} m，趾 {tt:0.###} m，踵 {th:0.###} m，扶壁间距 {s:0.###} m、厚 {fc:0.###} m\n" +
            $"Ka={ka:0.000}，超载 q={pq:0.###} kPa，Pa={pa:0.###} kN/m，W={w:0.###} kN/m\n" +
            $"抗滑 Fs={slideFs:0.###}，抗倾覆 Fs={overturnFs:0.###}\n墙面板 {panelRb.Layout.Spec}，扶壁肋 {finRb.Layout.Spec}";
        // Besides the outline and bar lines, a vertical line at x=s is passed, together with the
        // rebar labels for both the panel and the rib.
        var ops = DrawOpsBuilder.StructureDetail(
            "扶壁挡墙",
            new[] { new double[] { 0, 0, 0 }, new[] { totalLen, 0, 0 }, new[] { totalLen, tb, 0 }, new[] { tt + tw, tb, 0 }, new[] { tt + tw, tb + h, 0 }, new[] { tt, tb + h, 0 }, new[] { tt, tb, 0 }, new[] { 0, tb, 0 }, new double[] { 0, 0, 0 } },
            new[] { new[] { new[] { tt + tw + 0.2, tb + 0.2, 0 }, new[] { tt + tw + th - 0.2, tb + 0.2, 0 }, new[] { tt + tw + 0.2, tb + h - 0.2, 0 } }, new[] { new[] { tt + tw * 0.5, tb + 0.2, 0 }, new[] { tt + tw * 0.5, tb + h - 0.2, 0 } } },
            new[] { $"S={s:0.#}m", panelRb.Layout.Spec, finRb.Layout.Spec },
            new[] { new double[] { 0, 0, 0 }, new[] { totalLen, 0, 0 }, new[] { totalLen, tb + h, 0 }, new[] { 0, tb + h, 0 }, new double[] { 0, 0, 0 } },
            new[] { new[] { new double[] { s, 0, 0 }, new[] { s, tb + h, 0 } } },
            new[] { $"B={totalLen:0.##}m", $"H={h:0.##}m", $"S={s:0.##}m", $"保护层 {40:0}mm" },
            new[] { panelRb.Layout.Spec, finRb.Layout.Spec },
            true).ToList<object>();
        // The sketch height includes the base slab, as Pa does.
        ops.AddRange(DrawOpsBuilder.EarthPressureSketch(h + tb, totalLen, pa, frictionAngleDeg));
        // The panel reinforcement goes in the Stem slot and the rib reinforcement in the Heel
        // slot.
        return new ExtraWallResult("counterfort-rc", slideFs, overturnFs, w, pa, panelRb, finRb, rep, ops.ToArray());
    }

    /// <summary>
    /// The gravity outline is drawn without bar lines because this wall has no reinforcement.
    /// </summary>
    public object[] SketchGravity(Result r)
    {
        var ops = DrawOpsBuilder.StructureDetail(
            "重力挡墙",
            new[] { new double[] { 0, 0, 0 }, new[] { r.BottomWidth, 0, 0 }, new[] { r.TopWidth, r.Height, 0 }, new[] { 0, r.Height, 0 }, new double[] { 0, 0, 0 } },
            Array.Empty<double[][]>(),
            new[] { $"Fs滑={r.SlideFs:0.##}", $"Fs倾={r.OverturnFs:0.##}", $"Pa={r.ActiveForce:0.#}" },
            new[] { new double[] { 0, 0, 0 }, new[] { r.BottomWidth, 0, 0 }, new[] { r.BottomWidth, r.Height, 0 }, new[] { 0, r.Height, 0 }, new double[] { 0, 0, 0 } },
            dimTexts: new[] { $"B={r.BottomWidth:0.##}m", $"H={r.Height:0.##}m", $"顶宽 {r.TopWidth:0.##}m" }).ToList<object>();
        // The friction angle is fixed at 30° because Result does not carry the input angle.
        ops.AddRange(DrawOpsBuilder.EarthPressureSketch(r.Height, r.BottomWidth, r.ActiveForce, 30.0));
        return ops.ToArray();
    }

    /// <summary>
    /// stemSpec and heelSpec become null when the matching member is absent. DrawOps is passed on
    /// as built, not regenerated.
    /// </summary>
    public object ToIpcExtra(ExtraWallResult r) => new
    {
        method = r.Method,
        slideFs = Round(r.SlideFs),
        overturnFs = Round(r.OverturnFs),
        wallWeight = Round(r.WallWeight),
        activeForce = Round(r.ActiveForce),
        stemSpec = r.Stem?.Layout.Spec,
        heelSpec = r.Heel?.Layout.Spec,
        reportText = r.ReportText,
        drawOps = r.DrawOps,
    };
}
