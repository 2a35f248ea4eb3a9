/*
 * Sizes nine hydraulic reinforced-concrete members from closed-form loads and moments. Most are
 * sized through RcFlexure.Member; the bending-shear-torsion beam uses RcFlexure.Combined. Each
 * Compute method swaps a null input for the record's defaults, checks dimensions with
 * RequirePositive and derives the governing moment. It then returns a MemberResult holding that
 * moment, a second value, the rebar, a report text and drawing ops. ComputePack runs all nine in a
 * fixed order and joins their reports, and ToIpc/ToIpcMember flatten the results into anonymous
 * objects. Apart from the two constants the methods share no state, so they can be called in any
 * order.
 */
using QuateNo.Core.Drawing;

namespace QuateNo.Core.Services.Rc;

/// <summary>
/// 水利水工钢筋混凝土构件计算（「钢筋混凝土构件计算 16 种方法」抽条）。C30/HRB400，
/// 结果与计算书文本/详图 Op 复用 RcFlexure 单筋矩形口径（方法释义的简化保真）。
/// 方法：水池壁悬臂 γH³/6 / 连续梁 M=qL²/10 / 无铰拱 H=qL²/(8f)·qL²/32 /
/// 双向板 Rankine-Grashoff / 扩展基础 fa 反算 / 镇墩 T=pA·安全抗滑。
/// </summary>
public sealed class HydraulicRcService
{
    /// <summary>
    /// Parameterless use gives the typical case: every property has a default, and the Compute
    /// methods substitute a default-constructed record when passed null.
    /// </summary>
    public sealed record TankInput(double Height = 4.0, double Thickness = 0.3, double Length = 10.0);
    public sealed record BeamInput(double Span = 6.0, double Udl = 25.0, double Width = 0.3, double Depth = 0.6);
    public sealed record ArchInput(double Span = 20.0, double Rise = 4.0, double Udl = 30.0, double Width = 0.4, double Depth = 0.8);
    public sealed record SlabInput(double Lx = 4.0, double Ly = 5.0, double Load = 8.0, double Thickness = 0.12);
    public sealed record FootingInput(double Axial = 800.0, double Bearing = 200.0, double ColumnWidth = 0.5, double Thickness = 0.5);
    public sealed record ThrustInput(double Diameter = 1.2, double Pressure = 400.0, double AllowBearing = 150.0, double Friction = 0.4);
    /// <summary>弯剪扭组合构件（B/S/TRC 抽条）：主梁/双向板配筋 + 箍筋 + 空间桁架抗扭。</summary>
    public sealed record BstInput(double Moment = 180.0, double Shear = 120.0, double Torsion = 25.0, double Width = 0.3, double Depth = 0.6, double Length = 6.0);
    /// <summary>落地槽挑板（「04 落地槽」抽条）：分仓简支底板 q=γ(d+t)、M=qL²/8，板厚复核。</summary>
    public sealed record ChuteInput(double Span = 4.0, double WaterDepth = 1.2, double Thickness = 0.35, double Width = 6.0);
    /// <summary>溢洪道泄槽底板（「16 溢洪道」抽条）：连续板 q=γ(H+t)、M=qL²/10(内支座)，板厚复核。</summary>
    public sealed record SpillwayInput(double PanelSpan = 5.0, double Head = 3.0, double Thickness = 0.5, double Width = 8.0);

    /// <summary>
    /// Force has a different meaning per method: water pressure at the tank base, 1.1qL for the
    /// beam, the arch thrust H, the long-span moment My for the slab, axial N for the footing, T
    /// for the thrust block, shear for the combined beam, and q·width for the chute and spillway.
    /// </summary>
    public sealed record MemberResult(string Method, double Moment, double Force,
        RcFlexure.MemberRebar Rebar, string ReportText, object[] DrawOps);

    /// <summary>水 γw=9.81 kN/m³，C30 混凝土容重 24 kN/m³。</summary>
    public const double WaterUnitWeight = 9.81;
    /// <summary>
    /// Used as self-weight in the chute and spillway floor loads and for the thrust-block weight.
    /// </summary>
    public const double ConcreteUnitWeight = 24.0;

    /// <summary>矩形开敞水池壁（悬臂板，水压沿高三角 γH²/2）M=γH³/6，竖筋。</summary>
    public MemberResult ComputeTank(TankInput? input = null)
    {
        input ??= new TankInput();
        double h = RequirePositive(input.Height, nameof(input.Height));
        double t = RequirePositive(input.Thickness, nameof(input.Thickness));
        double l = RequirePositive(input.Length, nameof(input.Length));
        // With the default H=4 m: 9.81·4³/6 = 104.64 kN·m per metre of wall.
        double m = WaterUnitWeight * h * h * h / 6.0;
        // The wall is designed as a 1.0 m strip with depth equal to the wall thickness; the last
        // argument is 2·(l+h), which is 28 for the defaults.
        RcFlexure.MemberRebar rb = RcFlexure.Member("水池壁竖筋", m, 1.0, t, 2.0 * (l + h));
        string report =
            $"水池壁计算书（矩形开敞水池，悬臂板，C30/{RcFlexure.Grade}）\n"
            + $"H={h:0.###} m，壁厚 {t:0.###} m，边长 {l:0.###} m\n"
            + $"水压力弯矩 M=γH³/6={m:0.###} kN·m/m\n"
            + $"{rb.Layout.Spec}，As={rb.AsReqMm2:0.#} mm²/m";
        // Force is γH, the triangular pressure at the wall base, which is 39.24 for H=4.
        return new MemberResult("tank-cantilever", m,
            WaterUnitWeight * h, rb, report,
            Sketch("水池壁", l, h, rb, $"M={m:0.#}"));
    }

    /// <summary>三等跨连续梁（均布）内支座 M=qL²/10。</summary>
    public MemberResult ComputeContinuousBeam(BeamInput? input = null)
    {
        input ??= new BeamInput();
        double span = RequirePositive(input.Span, nameof(input.Span));
        // The load takes its absolute value rather than going through RequirePositive, so a
        // negative load acts as positive and zero yields zero moments.
        double q = Math.Abs(input.Udl);
        double width = RequirePositive(input.Width, nameof(input.Width));
        double depth = RequirePositive(input.Depth, nameof(input.Depth));
        // With defaults q=25 and L=6, qL² is 900, so the interior support gets 90, the end-span
        // midspan 81.82 and the inner midspan 56.25. Only the support moment goes to rebar sizing.
        double m = q * span * span / 10.0;
        double mEndMid = q * span * span / 11.0;
        double mInnerMid = q * span * span / 16.0;
        RcFlexure.MemberRebar rb = RcFlexure.Member("连续梁支座筋", m, width, depth, 3.0 * span);
        string report =
            $"三等跨连续梁计算书（均布荷载系数，C30/{RcFlexure.Grade}）\n"
            + $"L={span:0.###} m，q={q:0.###} kN/m，b×h={width:0.###}×{depth:0.###} m\n"
            + $"内支座 M=qL²/10={m:0.###} kN·m；边跨跨中 qL²/11={mEndMid:0.###}；中跨跨中 qL²/16={mInnerMid:0.###}\n"
            + $"{rb.Layout.Spec}";
        // The sketch spans all three bays (3·L = 18 m for the defaults); Force is reported as
        // 1.1·q·L = 165 kN.
        return new MemberResult("continuous-beam-rc", m, 1.1 * q * span, rb, report,
            Sketch("连续梁", 3.0 * span, depth, rb, $"M内={m:0.#}", $"M边中={mEndMid:0.#}"));
    }

    /// <summary>抛物线无铰拱（均布竖向 q，矢高 f）水平推力 H=qL²/(8f)，M=qL²/16（拱脚）/ qL²/32（拱顶）。</summary>
    public MemberResult ComputeHingelessArch(ArchInput? input = null)
    {
        input ??= new ArchInput();
        double span = RequirePositive(input.Span, nameof(input.Span));
        double rise = RequirePositive(input.Rise, nameof(input.Rise));
        double q = Math.Abs(input.Udl);
        double width = RequirePositive(input.Width, nameof(input.Width));
        double depth = RequirePositive(input.Depth, nameof(input.Depth));
        // Rise is validated positive, which keeps this division finite. With defaults q=30, L=20,
        // f=4: H = 12000/32 = 375 kN.
        double h = q * span * span / (8.0 * rise);
        // Springing 750 and crown 375 kN·m for the defaults; rebar is sized from the springing
        // moment only.
        double mSpring = q * span * span / 16.0;
        double mCrown = q * span * span / 32.0;
        // The last argument is π·L/2 (≈31.42 for L=20).
        RcFlexure.MemberRebar rb = RcFlexure.Member("拱脚纵筋", mSpring, width, depth, Math.PI * span / 2.0);
        string report =
            $"抛物线无铰拱计算书（均布竖向荷载，C30/{RcFlexure.Grade}）\n"
            + $"L={span:0.###} m，矢高 f={rise:0.###} m，q={q:0.###} kN/m\n"
            + $"水平推力 H=qL²/(8f)={h:0.###} kN；拱脚 M=qL²/16={mSpring:0.###}；拱顶 M=qL²/32={mCrown:0.###}\n"
            + $"{rb.Layout.Spec}";
        return new MemberResult("hingeless-arch", mSpring, h, rb, report,
            Sketch("无铰拱", span, rise, rb, $"H={h:0.#}kN", $"Ms={mSpring:0.#}"));
    }

    /// <summary>周边简支双向板（Rankine-Grashoff）ly/lx、Mx、My。</summary>
    public MemberResult ComputeTwoWaySlab(SlabInput? input = null)
    {
        input ??= new SlabInput();
        double lx = RequirePositive(input.Lx, nameof(input.Lx));
        double ly = RequirePositive(input.Ly, nameof(input.Ly));
        double q = Math.Abs(input.Load);
        double t = RequirePositive(input.Thickness, nameof(input.Thickness));
        // Lx and Ly may be given in either order; the shorter one is always treated as the short
        // span.
        double shortSpan = Math.Min(lx, ly);
        double longSpan = Math.Max(lx, ly);
        // Load is split by the fourth power of the span ratio. With 4×5 m: 0.8⁴ = 0.4096, so
        // qShort = 8/1.4096 ≈ 5.675 and qLong ≈ 2.325. A square slab splits q in half.
        double qShort = q / (1.0 + Math.Pow(shortSpan / longSpan, 4.0));
        double qLong = q - qShort;
        // Each direction is a simply supported strip under its share, giving Mx ≈ 11.35 and My ≈
        // 7.27 for the defaults.
        double mx = qShort * shortSpan * shortSpan / 8.0;
        double my = qLong * longSpan * longSpan / 8.0;
        RcFlexure.MemberRebar rb = RcFlexure.Member("双向板短向筋", mx, 1.0, t, shortSpan * longSpan);
        string report =
            $"双向板计算书（Rankine-Grashoff，C30/{RcFlexure.Grade}）\n"
            + $"lx={lx:0.###} m，ly={ly:0.###} m，q={q:0.###} kN/m²，h={t:0.###} m\n"
            + $"短向 M={mx:0.###} kN·m/m，长向 M={my:0.###} kN·m/m\n"
            + $"{rb.Layout.Spec}";
        // The Force slot carries the long-span moment My here, not a force.
        return new MemberResult("two-way-slab", mx, my, rb, report,
            Sketch("双向板", longSpan, shortSpan, rb, $"Mx={mx:0.#}", $"My={my:0.#}"));
    }

    /// <summary>方形扩展基础（柱 b、土 fa）。N→A=N/fa，边长 a；悬挑 c=(a-b)/2；底板筋。</summary>
    public MemberResult ComputeSpreadFooting(FootingInput? input = null)
    {
        input ??= new FootingInput();
        double n = RequirePositive(input.Axial, nameof(input.Axial));
        double fa = RequirePositive(input.Bearing, nameof(input.Bearing));
        double b = RequirePositive(input.ColumnWidth, nameof(input.ColumnWidth));
        double t = RequirePositive(input.Thickness, nameof(input.Thickness));
        // Base area comes from N and fa alone. With N=800 and fa=200, A=4 m², giving side a=2 m.
        double area = n / fa;
        double a = Math.Sqrt(area);
        // The cantilever beyond the column face is (2−0.5)/2 = 0.75 m for the defaults. It is held
        // at a minimum of 0.05 m so that a column wider than the computed base still gives a
        // nonzero moment.
        double cant = Math.Max(0.05, (a - b) / 2.0);
        // Ground pressure fa acts on the cantilever strip: 200·0.75²/2 = 56.25 kN·m/m.
        double m = fa * cant * cant / 2.0;
        RcFlexure.MemberRebar rb = RcFlexure.Member("扩展基础底板筋", m, 1.0, t, a * a);
        string report =
            $"扩展基础计算书（方形独立基础，C30/{RcFlexure.Grade}）\n"
            + $"N={n:0.###} kN，fa={fa:0.###} kPa，柱宽 {b:0.###} m\n"
            + $"基底 A=N/fa={area:0.###} m²，边长 {a:0.###} m，悬挑 {cant:0.###} m\n"
            + $"悬挑 M=fa·c²/2={m:0.###} kN·m/m；{rb.Layout.Spec}";
        return new MemberResult("spread-footing", m, n, rb, report,
            Sketch("扩展基础", a, t, rb, $"a={a:0.#}m", $"M={m:0.#}"));
    }

    /// <summary>镇墩（水锤推力）T=pA 反算断面，抗滑 F=μW/T。</summary>
    public MemberResult ComputeThrustBlock(ThrustInput? input = null)
    {
        input ??= new ThrustInput();
        double d = RequirePositive(input.Diameter, nameof(input.Diameter));
        double p = RequirePositive(input.Pressure, nameof(input.Pressure));
        double fa = RequirePositive(input.AllowBearing, nameof(input.AllowBearing));
        // Friction is silently clamped to 0.2–0.7 rather than rejected.
        double mu = Math.Clamp(input.Friction, 0.2, 0.7);
        // Thrust is pressure times pipe bore area. With D=1.2 and p=400: π·1.44/4·400 ≈ 452.4 kN.
        double th = p * Math.PI * d * d / 4.0;
        // The block is taken as a cube whose side a comes from T over the allowable bearing
        // (≈1.737 m for the defaults); its weight is 24·a³.
        double area = th / fa;
        double a = Math.Sqrt(area);
        double wgt = ConcreteUnitWeight * a * a * a;
        // The divisor has a floor of 1e-6.
        double fsSlip = mu * wgt / Math.Max(th, 1e-6);
        double m = th * a / 6.0;
        // The section depth is max(0.3, a/4), about 0.434 m for the defaults, with moment T·a/6.
        RcFlexure.MemberRebar rb = RcFlexure.Member("镇墩构造筋", m, 1.0, Math.Max(0.3, a / 4.0), 4.0 * a);
        string report =
            $"镇墩计算书（管道水锤推力，C30/{RcFlexure.Grade}）\n"
            + $"D={d:0.###} m，p={p:0.###} kPa，T=pA={th:0.###} kN\n"
            + $"基底 A=T/σ={area:0.###} m²，边长 {a:0.###} m，自重 {wgt:0.###} kN\n"
            + $"抗滑 Fs=μW/T={fsSlip:0.###}；{rb.Layout.Spec}";
        return new MemberResult("thrust-block", m, th, rb, report,
            Sketch("镇墩", a, a, rb, $"T={th:0.#}kN", $"Fs={fsSlip:0.#}"));
    }

    /// <summary>弯剪扭组合构件（B/S/TRC.02-05 抽条）：b×h 矩形，正截面纵筋 + 箍筋 + 空间桁架抗扭。</summary>
    public MemberResult ComputeBst(BstInput? input = null)
    {
        input ??= new BstInput();
        // Moment, shear and torsion take absolute values; zero is accepted, but the section sizes
        // must be positive.
        double m = Math.Abs(input.Moment);
        double v = Math.Abs(input.Shear);
        double tq = Math.Abs(input.Torsion);
        double width = RequirePositive(input.Width, nameof(input.Width));
        double depth = RequirePositive(input.Depth, nameof(input.Depth));
        double length = RequirePositive(input.Length, nameof(input.Length));
        RcFlexure.BstRebar bst = RcFlexure.Combined("弯剪扭梁", m, v, tq, width, depth, length);
        string report =
            $"弯剪扭计算书（正截面受弯 + 箍筋抗剪 + 空间桁架抗扭，C30/{RcFlexure.Grade}）\n"
            + $"b×h={width:0.###}×{depth:0.###} m，L={length:0.###} m，M={m:0.###} kN·m\n"
            + $"{bst.Note}，纵筋 {bst.Flexure.Layout.Spec}";
        // The drawing is built directly rather than through Sketch, so no minimum size is applied
        // to the drawn section. Its labels are the flexure spec, the stirrup spec and the note.
        object[] ops = DrawOpsBuilder.SectionRebarDetail(
            "弯剪扭截面", width, depth, [bst.Flexure.Layout.Spec, bst.Stirrup.Spec, bst.Note], null, null, null);
        // Only the flexural rebar goes into the result; stirrups and torsion appear only in the
        // report and drawing.
        return new MemberResult("bst-rc", m, v, bst.Flexure, report, ops);
    }

    /// <summary>落地槽挑板（04 落地槽抽条）：简支底板 q=γ(d+t)、M=qL²/8，板厚复核与纵筋。</summary>
    public MemberResult ComputeChute(ChuteInput? input = null)
    {
        input ??= new ChuteInput();
        double span = RequirePositive(input.Span, nameof(input.Span));
        double d = RequirePositive(input.WaterDepth, nameof(input.WaterDepth));
        double t = RequirePositive(input.Thickness, nameof(input.Thickness));
        double width = RequirePositive(input.Width, nameof(input.Width));
        // Floor load is water depth plus slab self-weight: 9.81·1.2 + 24·0.35 ≈ 20.17 kN/m² for
        // the defaults.
        double q = WaterUnitWeight * d + ConcreteUnitWeight * t;
        // Simply supported: 20.17·4²/8 ≈ 40.34 kN·m/m.
        double m = q * span * span / 8.0;
        RcFlexure.MemberRebar rb = RcFlexure.Member("落地槽底板筋", m, 1.0, t, span * width);
        string report =
            $"落地槽计算书（简支底板 qL²/8，C30/{RcFlexure.Grade}）\n"
            + $"分仓 L={span:0.###} m，水深 {d:0.###} m，板厚 {t:0.###} m，槽宽 {width:0.###} m\n"
            + $"q=γd+γc t={q:0.###} kN/m²，M={m:0.###} kN·m/m；{rb.Layout.Spec}";
        // Force is the load per metre across the full chute width, about 121 kN/m for the
        // defaults.
        return new MemberResult("chute-slab", m, q * width, rb, report,
            Sketch("落地槽", span, t, rb, $"M={m:0.#}", $"q={q:0.#}"));
    }

    /// <summary>溢洪道泄槽底板（16 溢洪道抽条）：连续板 q=γ(H+t)、M=qL²/10，厚度复核与纵筋。</summary>
    public MemberResult ComputeSpillway(SpillwayInput? input = null)
    {
        input ??= new SpillwayInput();
        double span = RequirePositive(input.PanelSpan, nameof(input.PanelSpan));
        double h = RequirePositive(input.Head, nameof(input.Head));
        double t = RequirePositive(input.Thickness, nameof(input.Thickness));
        double width = RequirePositive(input.Width, nameof(input.Width));
        // Head and slab weight: 9.81·3 + 24·0.5 = 41.43 kN/m² for the defaults.
        double q = WaterUnitWeight * h + ConcreteUnitWeight * t;
        // The continuous-panel coefficient 1/10 gives 41.43·25/10 ≈ 103.6 kN·m/m.
        double m = q * span * span / 10.0;
        RcFlexure.MemberRebar rb = RcFlexure.Member("溢洪道底板筋", m, 1.0, t, span * width);
        string report =
            $"溢洪道底板计算书（连续板 qL²/10，C30/{RcFlexure.Grade}）\n"
            + $"分块 L={span:0.###} m，作用水头 {h:0.###} m，板厚 {t:0.###} m，宽 {width:0.###} m\n"
            + $"q={q:0.###} kN/m²，M={m:0.###} kN·m/m；{rb.Layout.Spec}";
        // Force is q·width, about 331.4 kN/m for the defaults.
        return new MemberResult("spillway-floor", m, q * width, rb, report,
            Sketch("溢洪道", span, t, rb, $"M={m:0.#}", $"H={h:0.#}"));
    }

    /// <summary>水工钢筋混凝土构件包（16 种方法抽条）：池壁/连续梁/无铰拱/双向板/扩展基础/镇墩 + 弯剪扭 + 落地槽 + 溢洪道。</summary>
    public PackResult ComputePack(TankInput? tank = null, BeamInput? beam = null,
        ArchInput? arch = null, SlabInput? slab = null, FootingInput? footing = null, ThrustInput? thrust = null,
        BstInput? bst = null, ChuteInput? chute = null, SpillwayInput? spillway = null)
    {
        // Each null argument falls back to that member's defaults. An invalid input throws from
        // its Compute call, so one bad member aborts the whole pack.
        MemberResult tk = ComputeTank(tank);
        MemberResult cb = ComputeContinuousBeam(beam);
        MemberResult ha = ComputeHingelessArch(arch);
        MemberResult tw = ComputeTwoWaySlab(slab);
        MemberResult sf = ComputeSpreadFooting(footing);
        MemberResult tb = ComputeThrustBlock(thrust);
        MemberResult bstM = ComputeBst(bst);
        MemberResult cht = ComputeChute(chute);
        MemberResult spw = ComputeSpillway(spillway);
        // Member reports are joined in the same order as the PackResult fields, separated by blank
        // lines.
        string report =
            $"水工钢筋混凝土构件包（澜石类 16 抽条，C30/{RcFlexure.Grade}）\n"
            + $"{tk.ReportText}\n\n{cb.ReportText}\n\n{ha.ReportText}\n\n{tw.ReportText}\n\n{sf.ReportText}\n\n{tb.ReportText}\n\n{bstM.ReportText}\n\n{cht.ReportText}\n\n{spw.ReportText}";
        return new PackResult(tk, cb, ha, tw, sf, tb, bstM, cht, spw, report);
    }

    /// <summary>典型工况快捷接口（UI 无入参调用）。</summary>
    public PackResult ComputeTypical() => ComputePack(null, null, null, null, null, null);

    /// <summary>IPC 详图闭环口径。</summary>
    public object ToIpcMember(MemberResult r) => new
    {
        method = r.Method,
        moment = RcFlexure.Round(r.Moment),
        force = RcFlexure.Round(r.Force),
        asReqMm2 = RcFlexure.Round(r.Rebar.AsReqMm2),
        spec = r.Rebar.Layout.Spec,
        reportText = r.ReportText,
        drawOps = r.DrawOps,
    };

    /// <summary>
    /// Each member is flattened through ToIpcMember; the pack-level reportText repeats every member
    /// report under one heading.
    /// </summary>
    public object ToIpc(PackResult r) => new
    {
        method = "hydraulic-rc-pack",
        tank = ToIpcMember(r.Tank),
        continuousBeam = ToIpcMember(r.ContinuousBeam),
        hingelessArch = ToIpcMember(r.HingelessArch),
        twoWaySlab = ToIpcMember(r.TwoWaySlab),
        spreadFooting = ToIpcMember(r.SpreadFooting),
        thrustBlock = ToIpcMember(r.ThrustBlock),
        bst = ToIpcMember(r.Bst),
        chute = ToIpcMember(r.Chute),
        spillway = ToIpcMember(r.Spillway),
        reportText = r.ReportText,
    };

    /// <summary>
    /// Holds one MemberResult per Compute method plus the combined report built in ComputePack.
    /// </summary>
    public sealed record PackResult(
        MemberResult Tank, MemberResult ContinuousBeam, MemberResult HingelessArch,
        MemberResult TwoWaySlab, MemberResult SpreadFooting, MemberResult ThrustBlock,
        MemberResult Bst, MemberResult Chute, MemberResult Spillway, string ReportText);

    /// <summary>RC 截面详图（尺寸 + 文字标注 + 配筋规格）。</summary>
    private static object[] Sketch(string title, double w, double h, RcFlexure.MemberRebar rebar, params string[] extra)
    {
        // The minimum width of 0.5 and height of 0.3 apply only to the drawing, so computed
        // results are unaffected.
        w = Math.Max(0.5, w);
        h = Math.Max(0.3, h);
        return DrawOpsBuilder.SectionRebarDetail(title, w, h,
            extra.Append(rebar.Layout.Spec).ToArray(), rebar.Layout.Spec, null, null);
    }

    /// <summary>
    /// Throws ArgumentOutOfRangeException for zero or negative values. NaN passes, because
    /// comparing NaN with 0 is false.
    /// </summary>
    private static double RequirePositive(double v, string name)
    {
        if (v <= 0) throw new ArgumentOutOfRangeException(name, "须为正。");
        return v;
    }
}
