/*
 * Sizes the reinforcement for a simply supported rectangular concrete aqueduct trough and,
 * optionally, for its supporting bent column and corbel. Compute checks the trough dimensions and
 * derives water depth and a line load from them. It gets three moments from that load: the
 * longitudinal beam, the floor slab spanning the width, and a wall cantilever under triangular
 * water pressure. It then builds rebar members, a Chinese report and drawing operations.
 * ComputeBent reruns Compute with default thicknesses and turns the line load into column and
 * corbel actions. ToIpc and ToIpcBent flatten each result into anonymous objects with rounded
 * numbers.
 */
using QuateNo.Core.Drawing;
using QuateNo.Core.Services.Rc;

namespace QuateNo.Core.Services.Aqueduct;

/// <summary>
/// 渡槽槽身计算：
/// 简支矩形槽身，承担水和自重（槽壁）通过槽底传到支承结构。
/// 纵向按简支梁跨中弯矩配筋；底板按简支单向板受弯配筋；侧壁按悬臂弯矩计算；输出计算书与绘图指令。
/// </summary>
public sealed class AqueductStructureService
{
    /// <summary>矩形槽身输入。WallThickness/FloorThickness 为保守默认值（可通过属性调整）。</summary>
    public sealed record Input(
        double Span,           // 槽身跨径 L(m)
        double Width,          // 净水面宽度 B(m)
        double Height,         // 槽内满水高度 H(m)
        double WallThickness = 0.25,    // 槽壁厚度(m)
        double FloorThickness = 0.30,   // 槽底厚度(m)
        double ConcreteUnitWeight = 24,  // 混凝土重度 γ_c (kN/m³)
        double WaterUnitWeight = 9.81,  // 水重度 γ_w (kN/m³)
        double Freeboard = 0.30         // 渠顶超高(m)
    );

    /// <summary>槽身计算结果。</summary>
    public sealed record Result(
        double Span,
        double Width,
        double Height,
        double LineLoad,       // 单位长度荷载 q = γ_c·(B·t_f + 2·t_w·H) + γ_w·B·h_w (kN/m)
        double LongMoment,     // 跨中纵向弯矩 M = q·L²/8 (kN·m)
        RcFlexure.MemberRebar Longitudinal,   // 纵筋配筋
        RcFlexure.MemberRebar Floor,          // 槽底板横向筋
        RcFlexure.MemberRebar Wall,           // 侧壁竖向筋
        IReadOnlyList<RcFlexure.MemberRebar> Materials,  // 全部构件配筋
        string ReportText,
        object[] DrawOps);

    /// <summary>
    /// 核心计算：渡槽槽身配筋。
    /// 输入：槽跨/宽/高(m) 及壁厚、底厚等参数。
    /// 输出：配筋结果（含计算书与绘图指令）。
    /// </summary>
    public Result Compute(Input input)
    {
        // The five dimensions are checked in this order, so the first non-positive one names the
        // exception. Unit weights and freeboard are not checked.
        var L = RequirePositive(input.Span, nameof(input.Span));
        var B = RequirePositive(input.Width, nameof(input.Width));
        var H = RequirePositive(input.Height, nameof(input.Height));
        var tw = RequirePositive(input.WallThickness, nameof(input.WallThickness));
        var tf = RequirePositive(input.FloorThickness, nameof(input.FloorThickness));

        // 水深（渠顶超高内满水）
        var dw = Math.Max(0.2, H - Math.Max(0, input.Freeboard));

        // 单位长度荷载：槽身自重（底板+2侧壁）+ 水重
        double selfWeight = (B * tf + 2 * tw * H) * input.ConcreteUnitWeight;
        // Water depth is the height less the freeboard, and a negative freeboard counts as zero.
        // The depth never drops below 0.2 m: H=2, freeboard 0.3 gives 1.7 m, while H=0.4 gives 0.2
        // m.
        double waterWeight = B * dw * input.WaterUnitWeight;
        // Example with B=3, tf=0.3, tw=0.25, H=2 and the default weights: self weight
        // (0.9+1.0)·24=45.6, water 3·1.7·9.81=50.031, so q=95.631 kN/m. With L=10 this gives
        // M=1195.39 kN·m.
        double q = selfWeight + waterWeight;

        // 跨中纵向弯矩 M = q·L²/8
        double M = q * L * L / 8;

        // 纵筋设计（最小配筋 0.2%）
        var h0Long = Math.Max(RcFlexure.H0(tf), H + tf - 0.04);
        // The effective depth is the full trough depth less 0.04, matching the 40 mm cover label,
        // unless RcFlexure.H0(tf) is larger. Steel area is the larger of the strength term and
        // 0.2% of outer width times floor thickness.
        var asLong = Math.Max(
            Math.Abs(M) / (324000 * h0Long),
            0.002 * (B + 2 * tw) * tf);
        // 纵筋按构件宽度布筋
        var longBars = RcFlexure.Layout(asLong, B + 2 * tw);
        // The required area is multiplied by 1e6 to go from the m² scale of the 0.2% term to mm².
        // Weight is the provided area in m², times span, times steel density.
        var longMat = new RcFlexure.MemberRebar(
            "槽身纵向",
            M,
            B + 2 * tw,
            H + tf,
            asLong * 1e6,
            longBars,
            L,
            longBars.AsProvMm2 * 1e-6 * L * RcFlexure.SteelDensityKgM3);

        // 槽底板横向筋（简支单向板）：按跨度 B 计算板弯矩 M_floor = (p_floor·B²)/8
        // p_floor = γ_c·tf + γ_w·dw (板上荷载)
        var pFloor = input.ConcreteUnitWeight * tf + input.WaterUnitWeight * dw;
        // The floor is treated as a one-way slab of span B under its own weight and the water.
        // Example: pFloor=24·0.3+9.81·1.7=23.877, so mFloor=23.877·9/8≈26.86 per metre.
        var mFloor = pFloor * B * B / 8;
        // The final argument L·B and the wall's 2·L·H are the floor area and the area of both
        // walls for one span.
        var floorMat = RcFlexure.Member("槽底板横向", mFloor, 1, tf, L * B);

        // 侧壁竖向筋（三角形分布水压）：M_wall = γ_w·dw³/6
        var mWall = input.WaterUnitWeight * dw * dw * dw / 6;
        // The wall moment uses only water depth, not wall height. Example: 9.81·1.7³/6≈8.03.
        var wallMat = RcFlexure.Member("槽壁竖筋", mWall, 1, tw, 2 * L * H);

        // The order is longitudinal, floor, wall. The report, the drawing labels and the ToIpc
        // rebar rows all follow it.
        IReadOnlyList<RcFlexure.MemberRebar> materials = [longMat, floorMat, wallMat];
        // The steel total sums the unrounded weights of all three members for one span.
        var report =
            $"渡槽槽身计算书（简支矩形槽，C30/HRB400）\n" +
            $"跨径 L={L:0.###} m，净宽 {B:0.###} m，槽高 {H:0.###} m，水深 {dw:0.###} m\n" +
            $"沿线荷载 q={q:0.###} kN/m，跨中 M={M:0.###} kN·m\n" +
            $"纵向 {longMat.Layout.Spec}；底板 {floorMat.Layout.Spec}；槽壁 {wallMat.Layout.Spec}\n" +
            $"钢筋用量约 {materials.Sum(m => m.WeightKg):0.###} kg / 一跨";

        // === 绘线：槽身剖面 + 关键配筋节点图 ===
        var outerW = B + 2 * tw;
        // The three specs passed here line up with the three TroughBars polylines: floor bar, left
        // wall bar, right wall bar.
        var drawOps = DrawOpsBuilder.StructureDetail(
            "渡槽配筋",
            TroughOutline(outerW, H, tf, tw),
            TroughBars(outerW, H, tf, tw),
            materials.Select(m => $"{m.Name} {m.Layout.Spec} {m.WeightKg:0.#}kg").ToArray(),
            [[0, 0, 0], [L, 0, 0], [L, tf + H, 0], [0, tf + H, 0], [0, 0, 0]],
            null,
            [
                $"B={outerW:0.##}m", $"H={H:0.##}m", $"跨径 L={L:0.##}m",
                "保护层 40mm"
            ],
            [floorMat.Layout.Spec, wallMat.Layout.Spec, wallMat.Layout.Spec],
            true);

        return new Result(L, B, H, q, M, longMat, floorMat, wallMat, materials, report, drawOps);
    }

    /// <summary>渡槽排架简化（偏心受压柱 + 牛腿）：槽身参数与<see cref="Compute"/>一致。
    /// 排架柱按单柱轴力及偏心弯矩配筋，牛腿按挑出弯矩配筋。
    /// 输出：柱轴力/偏心弯矩验算配筋 + 牛腿尺寸与配筋。</summary>
    /// <param name="span">槽跨(m)</param>
    /// <param name="width">槽宽(m)</param>
    /// <param name="height">槽高(m，满水)</param>
    /// <param name="columnHeight">排架柱高(m)，默认 6m。</param>
    public BentResult ComputeBent(double span, double width, double height, double columnHeight = 6)
    {
        // 槽身荷载 q（沿线长度）
        var troughResult = Compute(new Input(span, width, height));
        // Only span, width and height reach Compute, so wall and floor thickness, unit weights and
        // freeboard take their Input defaults. A bad trough dimension throws before column height
        // is checked.
        var q = troughResult.LineLoad;
        var colH = RequirePositive(columnHeight, nameof(columnHeight));

        // 排架柱：按单柱轴力 N = q·L/4（半个槽身支座）+ 偏心弯矩 M = N·e
        var axialForce = q * troughResult.Span / 4;
        // Each column takes a quarter of one span's load, with eccentricity fixed at 5% of column
        // height. With q=95.631, L=10 and colH=6: N≈239.08 kN, M≈71.72 kN·m.
        var bentMoment = axialForce * 0.05 * colH; // 偏心近似 取柱高5%

        // （偏心受压柱）：按偏心弯矩配筋
        var columnMat = RcFlexure.Member(
            "排架柱",
            bentMoment,
            0.5,
            0.5,
            colH
        );

        // 牛腿：挑出牛腿承担全部柱传荷
        var corbelSpan = 0.35;
        var corbelShear = axialForce;
        // Despite its name, corbelH is the corbel moment: N times the 0.35 m projection, for
        // example 239.08·0.35≈83.68 kN·m.
        var corbelH = corbelShear * corbelSpan;
        var corbelMat = RcFlexure.Member(
            "牛腿",
            corbelH,
            0.4,
            0.5,
            0.6
        );

        // The report shows the corbel's shear, but the corbel rebar was sized from the moment
        // above.
        var report =
            $"渡槽排架+牛腿计算书（轴力/偏心弯矩 + 局部承压配筋，非远盛排架内核）\n" +
            $"槽身 q={q:0.###} kN/m，柱高 {colH:0.###} m，单柱 N={axialForce:0.###} kN，M={bentMoment:0.###} kN·m\n" +
            $"柱 {columnMat.Layout.Spec}；牛腿挑出 {corbelSpan:0.###} m，V={corbelShear:0.###} kN，{corbelMat.Layout.Spec}";

        // === 绘线：排架牛腿节点 + 排架外框尺寸 ===
        var drawOps = new List<object>();
        // The bent frame spans the trough width by column height. The corbel is drawn as a
        // polyline that starts 0.35 m outside the column top and drops 0.4 m at the column face.
        drawOps.AddRange(DrawOpsBuilder.StructureRebarSketch(
            "排架牛腿",
            [[0, 0, 0], [0, colH, 0], [width, colH, 0], [width, 0, 0]],
            [[[-corbelSpan, colH, 0], [0, colH, 0], [0, colH - 0.4, 0]]],
            [
                $"N={axialForce:0.#}kN", columnMat.Layout.Spec, corbelMat.Layout.Spec
            ]));
        // Dimension lines reuse the same rectangle with width and column-height labels, appended
        // after the sketch operations.
        drawOps.AddRange(DrawOpsBuilder.OutlineDims(
            [[0, 0, 0], [width, 0, 0], [width, colH, 0], [0, colH, 0]],
            [$"B={width:0.##}m", $"H={colH:0.##}m"]));
        return new BentResult(
            axialForce,
            bentMoment,
            corbelShear,
            columnMat,
            corbelMat,
            report,
            drawOps.ToArray());
    }

    public sealed record BentResult(
        double ColumnAxial,        // 柱轴力(kN)
        double ColumnMoment,       // 柱偏心弯矩(kN·m)
        double CorbelShear,        // 牛腿剪力(kN)
        RcFlexure.MemberRebar Column,
        RcFlexure.MemberRebar Corbel,
        string ReportText,
        object[] DrawOps);

    /// <summary>
    /// Only the three forces are rounded. The specs, report and draw operations pass through as
    /// they are.
    /// </summary>
    public object ToIpcBent(BentResult r) =>
        new
        {
            method = "aqueduct-bent-corbel",
            columnAxial = RcFlexure.Round(r.ColumnAxial),
            columnMoment = RcFlexure.Round(r.ColumnMoment),
            corbelShear = RcFlexure.Round(r.CorbelShear),
            columnSpec = r.Column.Layout.Spec,
            corbelSpec = r.Corbel.Layout.Spec,
            reportText = r.ReportText,
            drawOps = r.DrawOps
        };

    /// <summary>直接传入已知参数（其余参数取默认值）。</summary>
    public Result ComputeFromParams(double span, double width, double height) =>
        Compute(new Input(span, width, height));

    /// <summary>
    /// Numbers are rounded through RcFlexure.Round. Each rebar row has the fixed grade HRB400, and
    /// the rows come from a deferred Select over Materials.
    /// </summary>
    public object ToIpc(Result r) =>
        new
        {
            method = "aqueduct-trough-rc",
            // 几何与荷载
            span = RcFlexure.Round(r.Span),
            width = RcFlexure.Round(r.Width),
            height = RcFlexure.Round(r.Height),
            lineLoad = RcFlexure.Round(r.LineLoad),
            longMoment = RcFlexure.Round(r.LongMoment),
            // 配筋表
            rebar = r.Materials.Select(m => new
            {
                name = m.Name,
                spec = m.Layout.Spec,
                grade = "HRB400",
                asReqMm2 = RcFlexure.Round(m.AsReqMm2),
                weightKg = RcFlexure.Round(m.WeightKg)
            }),
            steelWeightKg = RcFlexure.Round(r.Materials.Sum(m => m.WeightKg)),
            // 计算书
            reportText = r.ReportText,
            // 节点图
            drawOps = r.DrawOps
        };

    /// <summary>槽身剖面轮廓折线（闭合）。</summary>
    private static double[][] TroughOutline(double outerW, double h, double tf, double tw) =>
        [
            [0, 0, 0], [outerW, 0, 0], [outerW, tf + h, 0], [outerW - tw, tf + h, 0],
            [outerW - tw, tf, 0], [tw, tf, 0], [tw, tf + h, 0], [0, tf + h, 0], [0, 0, 0]
        ];

    /// <summary>配筋示意（折线组）：槽底纵向筋 + 槽壁竖筋。</summary>
    private static IReadOnlyList<double[][]> TroughBars(double outerW, double h, double tf, double tw) =>
        [
            [[tw, tf * 0.4, 0], [outerW - tw, tf * 0.4, 0]],
            [[tw * 0.45, tf + 0.15, 0], [tw * 0.45, tf + h - 0.15, 0]],
            [[outerW - tw * 0.45, tf + 0.15, 0], [outerW - tw * 0.45, tf + h - 0.15, 0]]
        ];

    /// <summary>
    /// Only values &lt;= 0 are rejected. NaN compares false, so it is returned unchanged.
    /// </summary>
    private static double RequirePositive(double v, string name) =>
        v <= 0 ? throw new ArgumentOutOfRangeException(name, "须为正。") : v;
}
