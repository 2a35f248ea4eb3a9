/*
 * Computes an approximate ring check for a tunnel lining of any of thirteen section shapes and
 * returns the forces, a rebar design, a text report and drawing operations. Compute validates
 * radius and thickness, builds vertical and horizontal ground pressure, scales elastic-ring axial
 * force and moment by per-shape factors, and passes the moment to RcFlexure.Member for
 * reinforcement. The shape key returned by Normalize drives ShapeFactor, Outline and MultiView, so
 * all three must recognise the same strings. ToIpc flattens a Result into an anonymous object with
 * rounded numbers, and no state is kept between calls.
 */
namespace QuateNo.Core.Services.Geo;

/// <summary>
/// 隧洞衬砌多断面（自研；含覆土、侧压系数、活载）
/// </summary>
public sealed class TunnelLiningService
{
    /// <summary>
    /// These are the canonical keys that Normalize can return and that ShapeFactor and Outline
    /// switch on; a new shape needs an entry in all four places.
    /// </summary>
    public static readonly string[] SectionTypes =
    [
        "circular","horseshoe","cityGate","threeCentered","straightWallArch",
        "rectangular","oval","egg","fiveCentered",
        "inclinedHorseshoe","flatBottomHorseshoe","curvedWallArch","circularInvert",
    ];

    /// <summary>
    /// Radius and Thickness must be above zero, a negative Cover or LiveLoad counts as zero,
    /// LateralRatio is clamped to 0.1–1.0 and SectionType is matched loosely by Normalize.
    /// </summary>
    public sealed record Input(
        double Radius, double Thickness = 0.35, double Cover = 15.0,
        double SoilUnitWeight = 20.0, double LateralRatio = 0.5,
        double LiveLoad = 10.0, string SectionType = "circular");

    /// <summary>
    /// VerticalLoad carries the computed qv; per the report, Axial is in kN/m and Moment in kN·m/m.
    /// </summary>
    public sealed record Result(string SectionType, double Radius, double Thickness, double VerticalLoad, double Axial, double Moment,
        Rc.RcFlexure.MemberRebar Inner, string ReportText, object[] DrawOps);

    /// <summary>
    /// Worked example for the typical input (R=3, cover 15, unit weight 20, live load 10, ratio
    /// 0.5, circular): qv=310 kPa, qh=155 kPa, N=(310+155)/2·3=697.5 kN/m, M=(310−155)/4·9=348.75
    /// kN·m/m.
    /// </summary>
    public Result Compute(Input input)
    {
        var r = RequirePositive(input.Radius, nameof(input.Radius));
        var t = RequirePositive(input.Thickness, nameof(input.Thickness));
        var cover = Math.Max(0, input.Cover);
        var kind = Normalize(input.SectionType);
        // Cover is clamped first, so qv is the unit weight times the non-negative cover, plus any
        // positive live load.
        var qv = input.SoilUnitWeight * cover + Math.Max(0, input.LiveLoad);
        // A ratio of 0 becomes 0.1 and 1.5 becomes 1.0, so qh never exceeds qv and, for a
        // non-negative unit weight, the moment below is never negative.
        var qh = Math.Clamp(input.LateralRatio, 0.1, 1.0) * qv;
        var (label, axialFactor, momentFactor, outerFactor) = ShapeFactor(kind);
        // Axial force uses the mean of the two pressures and the moment uses a quarter of their
        // difference; for a horseshoe the example's 697.5 becomes 732.4 and 348.75 becomes 390.6.
        var axial = (qv + qh) / 2.0 * r * axialFactor;
        var moment = (qv - qh) / 4.0 * r * r * momentFactor;
        // The last argument is the circumference 2πR scaled by the shape's outer factor: 18.85 for
        // a circular R=3 ring, 20.36 for a horseshoe.
        var inner = Rc.RcFlexure.Member("衬砌环向", moment, 1.0, t, outerFactor * 2 * Math.PI * r);
        // The report shows the display label from ShapeFactor, while the Result and IPC payload
        // keep the canonical key.
        var report = $"隧洞衬砌计算书（{label}，弹性圆环等效，自研 13 断面名，非远盛内核）\n特征半径 R={r:0.###} m，壁厚 {t:0.###} m，覆土 {cover:0.###} m，qv={qv:0.###} kPa，qh={qh:0.###} kPa\n轴力 N={axial:0.###} kN/m，弯矩 M={moment:0.###} kN·m/m\n环向 {inner.Layout.Spec}，As={inner.AsReqMm2:0} mm²/m，钢筋约 {inner.WeightKg:0.###} kg/m";
        var draw = MultiView(kind, r, t, axial, moment, inner);
        return new Result(kind, r, t, qv, axial, moment, inner, report, draw);
    }

    /// <summary>
    /// Fixed sample run whose numbers match the worked example on Compute.
    /// </summary>
    public Result ComputeTypical() => Compute(new Input(3, 0.35, 15, 20, 0.5, 10, "circular"));

    /// <summary>
    /// The method name is built from the canonical key, numeric fields go through RcFlexure.Round,
    /// and DrawOps is passed on unchanged.
    /// </summary>
    public object ToIpc(Result r) => new
    {
        method = "tunnel-lining-" + r.SectionType,
        sectionType = r.SectionType,
        radius = Rc.RcFlexure.Round(r.Radius),
        thickness = Rc.RcFlexure.Round(r.Thickness),
        verticalLoad = Rc.RcFlexure.Round(r.VerticalLoad),
        axial = Rc.RcFlexure.Round(r.Axial),
        moment = Rc.RcFlexure.Round(r.Moment),
        rebar = r.Inner.Layout.Spec,
        asReqMm2 = Rc.RcFlexure.Round(r.Inner.AsReqMm2),
        reportText = r.ReportText,
        drawOps = r.DrawOps,
    };

    /// <summary>
    /// Order matters because checks are substring tests: "inclined", "flat" and "invert" come
    /// before "horse", so "flat-bottom horseshoe" maps to flatBottomHorseshoe and not horseshoe.
    /// Matching is case-insensitive for the English fragments and exact for the Chinese ones. Any
    /// text that matches nothing, such as "tunnel", falls back to circular.
    /// </summary>
    private static string Normalize(string raw)
    {
        // A null type is treated as circular.
        var s = (raw ?? "circular").Trim();
        if (s.Contains("inclined", StringComparison.OrdinalIgnoreCase) || s.Contains("斜墙", StringComparison.Ordinal)) return "inclinedHorseshoe";
        if (s.Contains("flat", StringComparison.OrdinalIgnoreCase) || s.Contains("平底", StringComparison.Ordinal)) return "flatBottomHorseshoe";
        if (s.Contains("five", StringComparison.OrdinalIgnoreCase) || s.Contains("五心", StringComparison.Ordinal)) return "fiveCentered";
        if (s.Contains("oval", StringComparison.OrdinalIgnoreCase) || s.Contains("椭圆", StringComparison.Ordinal)) return "oval";
        if (s.Contains("egg", StringComparison.OrdinalIgnoreCase) || s.Contains("蛋", StringComparison.Ordinal)) return "egg";
        if (s.Contains("curved", StringComparison.OrdinalIgnoreCase) || s.Contains("曲墙", StringComparison.Ordinal)) return "curvedWallArch";
        if (s.Contains("invert", StringComparison.OrdinalIgnoreCase) || s.Contains("仰拱", StringComparison.Ordinal)) return "circularInvert";
        if (s.Contains("horse", StringComparison.OrdinalIgnoreCase) || s.Contains("马蹄", StringComparison.Ordinal)) return "horseshoe";
        if (s.Contains("city", StringComparison.OrdinalIgnoreCase) || s.Contains("城门", StringComparison.Ordinal)) return "cityGate";
        if (s.Contains("three", StringComparison.OrdinalIgnoreCase) || s.Contains("三心", StringComparison.Ordinal)) return "threeCentered";
        if (s.Contains("straight", StringComparison.OrdinalIgnoreCase) || s.Contains("直墙", StringComparison.Ordinal)) return "straightWallArch";
        if (s.Contains("rect", StringComparison.OrdinalIgnoreCase) || s.Contains("矩形", StringComparison.Ordinal)) return "rectangular";
        return "circular";
    }

    /// <summary>
    /// Returns the display label and multipliers for axial force, moment and circumference; any
    /// unlisted key, including circular, gets all factors 1.0.
    /// </summary>
    private static (string Label, double Axial, double Moment, double Outer) ShapeFactor(string kind) => kind switch
    {
        "horseshoe" => ("马蹄形", 1.05, 1.12, 1.08),
        "cityGate" => ("城门洞", 1.08, 1.18, 1.12),
        "threeCentered" => ("三心圆拱", 1.04, 1.10, 1.06),
        "straightWallArch" => ("直墙圆拱", 1.10, 1.22, 1.14),
        "rectangular" => ("矩形", 1.15, 1.35, 1.27),
        "oval" => ("椭圆", 1.03, 1.08, 1.05),
        "egg" => ("蛋形", 1.06, 1.14, 1.09),
        "fiveCentered" => ("五心圆拱", 1.05, 1.11, 1.07),
        "inclinedHorseshoe" => ("斜墙马蹄", 1.07, 1.16, 1.10),
        "flatBottomHorseshoe" => ("平底马蹄", 1.09, 1.20, 1.11),
        "curvedWallArch" => ("曲墙圆拱", 1.08, 1.17, 1.13),
        "circularInvert" => ("带仰拱圆", 1.02, 1.06, 1.08),
        _ => ("圆形", 1.0, 1.0, 1.0),
    };

    /// <summary>
    /// Builds the outer face at R+t, the inner face at R and a rebar line, adds text placed just
    /// outside the outer radius, then appends dimension and detail operations from DrawOpsBuilder.
    /// </summary>
    private static object[] MultiView(string kind, double r, double t, double axial, double moment, Rc.RcFlexure.MemberRebar inner)
    {
        var inner0 = Outline(kind, r, 0);
        var outer = Outline(kind, r + t, 0);
        // The rebar line sits 35% of the wall thickness out from the inner face; with t=0.35 it is
        // drawn at R+0.1225.
        var rebar = Outline(kind, r + t * 0.35, 0);
        var ops = new List<object>
        {
            new { op = "polyline", layer = "LS-结构", points = outer },
            new { op = "polyline", layer = "LS-结构", points = inner0 },
            new { op = "polyline", layer = "LS-钢筋", points = rebar },
            new { op = "text", layer = "LS-内力", pos = new[] { 0, r + t + 0.6, 0.0 }, height = 1.2, text = "JT " + kind },
            new { op = "text", layer = "LS-内力", pos = new[] { r + t + 0.4, 0.4, 0.0 }, height = 1.0, text = $"N={axial:0.#}kN/m" },
            new { op = "text", layer = "LS-内力", pos = new[] { r + t + 0.4, -0.6, 0.0 }, height = 1.0, text = $"M={moment:0.#}kN·m" },
            new { op = "text", layer = "LS-钢筋", pos = new[] { 0, -r - t - 0.8, 0.0 }, height = 1.0, text = "F " + inner.Layout.Spec },
        };

        var L = 2 * r;
        // Frame height follows the outlines: the rectangular shape is 1.6R tall, and 2R is used
        // for every other shape.
        var H = kind == "rectangular" ? 1.6 * r : 2 * r;
        // The cover text is a fixed 40 mm and does not come from the input.
        ops.AddRange(Drawing.DrawOpsBuilder.OutlineDims(outer, new[] { $"2R={2 * (r + t):0.##}m", $"t={t:0.##}m", $"保护层 {40.0:0}mm" }));
        ops.AddRange(Drawing.DrawOpsBuilder.StructureDetail(
            "衬砌配筋详图",
            Outline("rectangular", Math.Max(0.4, t * 2), 0),
            new[] { Outline(kind, r + t * 0.35, 0) },
            new[] { inner.Layout.Spec, $"N={axial:0.#}kN/m", $"M={moment:0.#}kN·m" },
            new[] { new[] { 0.0, 0, 0 }, new[] { L, 0, 0 }, new[] { L, H, 0 }, new[] { 0.0, H, 0 }, new[] { 0.0, 0, 0 } },
            dimTexts: new[] { $"L={L:0.##}m", $"H={H:0.##}m" },
            barLabels: new[] { inner.Layout.Spec }));
        return ops.ToArray();
    }

    /// <summary>
    /// Every caller passes z=0; an unknown key draws a 24-segment circle.
    /// </summary>
    private static double[][] Outline(string kind, double r, double z) => kind switch
    {
        "horseshoe" => Horseshoe(r, z),
        "cityGate" => CityGate(r, z),
        "threeCentered" => ThreeCentered(r, z),
        "straightWallArch" => StraightWallArch(r, z),
        "rectangular" => Rectangular(r, z),
        "oval" => Oval(r, z),
        "egg" => Egg(r, z),
        "fiveCentered" => FiveCentered(r, z),
        "inclinedHorseshoe" => InclinedHorseshoe(r, z),
        "flatBottomHorseshoe" => FlatBottomHorseshoe(r, z),
        "curvedWallArch" => CurvedWallArch(r, z),
        "circularInvert" => CircularInvert(r, z),
        _ => Circle(r, 24, z),
    };

    /// <summary>
    /// Returns n+1 points whose last point repeats the first, so the polyline closes; n must be
    /// above zero.
    /// </summary>
    private static double[][] Circle(double radius, int n, double z)
    {
        var pts = new double[n + 1][];
        for (var i = 0; i <= n; i++)
        {
            var a = 2 * Math.PI * i / n;
            pts[i] = [radius * Math.Cos(a), radius * Math.Sin(a), z];
        }
        return pts;
    }

    /// <summary>
    /// An ellipse with half-width R and half-height 0.75R, closed the same way as Circle.
    /// </summary>
    private static double[][] Oval(double r, double z)
    {
        var n = 24;
        var pts = new double[n + 1][];
        for (var i = 0; i <= n; i++)
        {
            var a = 2 * Math.PI * i / n;
            pts[i] = [r * Math.Cos(a), 0.75 * r * Math.Sin(a), z];
        }
        return pts;
    }

    /// <summary>
    /// x is scaled by 1−0.22·sin a, so the upper half is narrower than the lower; at 45° the factor
    /// is about 0.84 and at −45° about 1.16.
    /// </summary>
    private static double[][] Egg(double r, double z)
    {
        var n = 24;
        var pts = new double[n + 1][];
        for (var i = 0; i <= n; i++)
        {
            var a = 2 * Math.PI * i / n;
            var c = 1.0 - 0.22 * Math.Sin(a);
            pts[i] = [r * Math.Cos(a) * c, r * Math.Sin(a), z];
        }
        return pts;
    }

    /// <summary>
    /// Traces 17 points of the upper semicircle from (R,0) to (−R,0), drops to a floor at −0.45R,
    /// and returns to (R,0) to close the outline.
    /// </summary>
    private static double[][] Horseshoe(double r, double z)
    {
        var arc = new List<double[]>();
        for (var i = 0; i <= 16; i++)
        {
            var a = Math.PI * i / 16;
            arc.Add([r * Math.Cos(a), r * Math.Sin(a), z]);
        }
        arc.Add([-r, -0.45 * r, z]);
        arc.Add([r, -0.45 * r, z]);
        arc.Add([r, 0, z]);
        return arc.ToArray();
    }

    /// <summary>
    /// Same arch as Horseshoe, but the floor corners flare out to ±1.15R at −0.5R.
    /// </summary>
    private static double[][] InclinedHorseshoe(double r, double z)
    {
        var arc = new List<double[]>();
        for (var i = 0; i <= 16; i++)
        {
            var a = Math.PI * i / 16;
            arc.Add([r * Math.Cos(a), r * Math.Sin(a), z]);
        }
        arc.Add([-1.15 * r, -0.5 * r, z]);
        arc.Add([1.15 * r, -0.5 * r, z]);
        arc.Add([r, 0, z]);
        return arc.ToArray();
    }

    /// <summary>
    /// Same arch, but the floor sits at only −0.2R.
    /// </summary>
    private static double[][] FlatBottomHorseshoe(double r, double z)
    {
        var arc = new List<double[]>();
        for (var i = 0; i <= 16; i++)
        {
            var a = Math.PI * i / 16;
            arc.Add([r * Math.Cos(a), r * Math.Sin(a), z]);
        }
        arc.Add([-r, -0.2 * r, z]);
        arc.Add([r, -0.2 * r, z]);
        arc.Add([r, 0, z]);
        return arc.ToArray();
    }

    /// <summary>
    /// The arch springs from wall height 0.85R, so the section stands 1.85R tall on a base at y=0,
    /// and the last point returns to the right springing.
    /// </summary>
    private static double[][] CityGate(double r, double z)
    {
        var wall = 0.85 * r;
        var arc = new List<double[]>();
        for (var i = 0; i <= 16; i++)
        {
            var a = Math.PI * i / 16;
            arc.Add([r * Math.Cos(a), wall + r * Math.Sin(a), z]);
        }
        arc.Add([-r, 0, z]);
        arc.Add([r, 0, z]);
        arc.Add([r, wall, z]);
        return arc.ToArray();
    }

    /// <summary>
    /// Walls under an arch springing at 0.9R bulge out by up to 0.12R at mid-height; the left wall
    /// is traced downward, the right wall upward, and the outline closes at the right springing.
    /// </summary>
    private static double[][] CurvedWallArch(double r, double z)
    {
        var wall = 0.9 * r;
        var outline = new List<double[]>();
        for (var i = 0; i <= 16; i++)
        {
            var a = Math.PI * i / 16;
            outline.Add([r * Math.Cos(a), wall + r * Math.Sin(a), z]);
        }
        for (var i = 0; i <= 8; i++)
        {
            var t = (double)i / 8;
            var bulge = -r - 0.12 * r * Math.Sin(Math.PI * t);
            outline.Add([bulge, wall * (1 - t), z]);
        }
        outline.Add([-r, 0, z]);
        for (var i = 8; i >= 0; i--)
        {
            var t = (double)i / 8;
            var bulge = r + 0.12 * r * Math.Sin(Math.PI * t);
            outline.Add([bulge, wall * (1 - t), z]);
        }
        outline.Add([r, wall, z]);
        return outline.ToArray();
    }

    /// <summary>
    /// Two small side arcs of radius 0.65R and a flattened crown arc are joined to a floor at
    /// −0.35R; re-adding the first point closes the polyline.
    /// </summary>
    private static double[][] ThreeCentered(double r, double z)
    {
        var seg = new List<double[]>();
        var rs = 0.65 * r;
        var rl = 1.35 * r;
        for (var i = 0; i <= 6; i++)
        {
            var a = -0.6 + 1.2 * i / 6;
            seg.Add([-r + rs * (1 - Math.Cos(a)), rs * Math.Sin(Math.Max(0, a + 0.6)), z]);
        }
        for (var i = 0; i <= 12; i++)
        {
            var a = Math.PI * (0.15 + 0.7 * i / 12);
            seg.Add([rl * Math.Cos(a) * 0.55, r * 0.15 + rl * Math.Sin(a) * 0.55, z]);
        }
        for (var i = 0; i <= 6; i++)
        {
            var a = 0.6 - 1.2 * i / 6;
            seg.Add([r - rs * (1 - Math.Cos(a)), rs * Math.Sin(Math.Max(0, 0.6 - a)), z]);
        }
        seg.Add([r, -0.35 * r, z]);
        seg.Add([-r, -0.35 * r, z]);
        seg.Add(seg[0]);
        return seg.ToArray();
    }

    /// <summary>
    /// Side arcs, a flattened crown and a floor at −0.30R, closed by repeating the first point as
    /// in ThreeCentered.
    /// </summary>
    private static double[][] FiveCentered(double r, double z)
    {
        var seg = new List<double[]>();
        for (var i = 0; i <= 8; i++)
        {
            var a = 2 * Math.PI * 0.075 * i / 8;
            seg.Add([-0.95 * r + 0.4 * r * Math.Sin(a), 0.35 * r * (1 - Math.Cos(a)), z]);
        }
        for (var i = 0; i <= 10; i++)
        {
            var a = Math.PI * (0.2 + 0.6 * i / 10);
            seg.Add([1.15 * r * Math.Cos(a) * 0.5, 0.2 * r + 1.2 * r * Math.Sin(a) * 0.5, z]);
        }
        for (var i = 8; i >= 0; i--)
        {
            var a = 2 * Math.PI * 0.075 * i / 8;
            seg.Add([0.95 * r - 0.4 * r * Math.Sin(a), 0.35 * r * (1 - Math.Cos(a)), z]);
        }
        seg.Add([0.9 * r, -0.30 * r, z]);
        seg.Add([-0.9 * r, -0.30 * r, z]);
        seg.Add(seg[0]);
        return seg.ToArray();
    }

    /// <summary>
    /// Wall height equals R, so the section is 2R tall, which is the H used for the frame in
    /// MultiView.
    /// </summary>
    private static double[][] StraightWallArch(double r, double z)
    {
        var wall = r;
        var arc = new List<double[]>();
        for (var i = 0; i <= 16; i++)
        {
            var a = Math.PI * i / 16;
            arc.Add([r * Math.Cos(a), wall + r * Math.Sin(a), z]);
        }
        arc.Add([-r, 0, z]);
        arc.Add([r, 0, z]);
        arc.Add([r, wall, z]);
        return arc.ToArray();
    }

    /// <summary>
    /// A crown arc from 0.15π to 0.85π is followed by an elliptical invert centred at −0.25R with
    /// half-width 0.55R, then closed back to the first crown point.
    /// </summary>
    private static double[][] CircularInvert(double r, double z)
    {
        var outline = new List<double[]>();
        for (var i = 0; i <= 20; i++)
        {
            var a = Math.PI * (0.15 + 0.7 * i / 20);
            outline.Add([r * Math.Cos(a), r * Math.Sin(a), z]);
        }
        for (var i = 0; i <= 10; i++)
        {
            var a = Math.PI + Math.PI * i / 10;
            outline.Add([0.55 * r * Math.Cos(a), -0.25 * r + 0.35 * r * Math.Sin(a), z]);
        }
        outline.Add(outline[0]);
        return outline.ToArray();
    }

    /// <summary>
    /// A closed rectangle 2R wide and 1.6R tall, sitting on y=0 and centred on x=0.
    /// </summary>
    private static double[][] Rectangular(double r, double z)
    {
        var L = 2 * r;
        var H = 1.6 * r;
        return
        [
            [-L / 2, 0, z],
            [L / 2, 0, z],
            [L / 2, H, z],
            [-L / 2, H, z],
            [-L / 2, 0, z],
        ];
    }

    private static double RequirePositive(double v, string name)
    {
        // Zero and negative values both throw, and the exception names the offending parameter.
        if (v <= 0) throw new ArgumentOutOfRangeException(name, "须为正。");
        return v;
    }
}
