/*
 * Two structural calculators, each returning numbers, a text report and drawing instructions.
 * FrameFemService solves a four-node, three-member portal frame by the direct stiffness method.
 * Each member matrix is rotated and summed into a 12×12 global matrix, and the beam load becomes
 * equivalent nodal forces. Constrained DOFs are dropped before a dense solve, and member end
 * forces are recovered from the displacements plus fixed-end terms. Compute fixes both column
 * feet, while ComputeWinkler adds foot springs and frees the vertical and rotational foot DOFs.
 * MomentDistributionService uses closed formulas for a two-span beam.
 */
using System.Text.Json.Serialization;
using QuateNo.Core.Services.Rc;

namespace QuateNo.Core.Services.Struct;

/// <summary>
/// 门式刚架（平面梁单元）直接刚度法有限元计算书。
/// 两柱一梁，柱脚固定；横梁承受竖直向下均布载荷。
/// 输出梁端弯矩、柱端弯矩、梁端剪力、节点竖向位移，以及计算书正文与绘图指令。
/// </summary>
public sealed class FrameFemService
{
    /// <summary>
    /// Defaults match ComputeTypical. With them I = 0.3·0.5³/12 = 0.003125 m⁴, A = 0.15 m² and EI =
    /// 93,750 kN·m².
    /// </summary>
    public Result Compute(
        double span = 10.0,      // 跨度 L，m
        double height = 5.0,     // 柱高 H，m
        double udl = 20.0,       // 梁均布载荷 q，kN/m（向下为正）
        double e = 30e6,         // 弹性模量 E，kPa
        double b = 0.3,          // 截面宽 b，m
        double hSec = 0.5)       // 截面高 h，m
    {
        // Geometry and material inputs are checked before any matrix is built, so a zero or
        // negative value throws ArgumentOutOfRangeException.
        double l = RequirePositive(span, nameof(span));
        double hgt = RequirePositive(height, nameof(height));
        // Only the magnitude of udl is used, so 20 and −20 give the same downward load.
        double q = Math.Abs(udl);
        double ee = RequirePositive(e, nameof(e));
        double area = RequirePositive(b, nameof(b)) * RequirePositive(hSec, nameof(hSec));
        double ss = b * hSec * hSec * hSec / 12.0;

        // 节点：0 左柱脚，1 左柱顶，2 右柱顶，3 右柱脚；杆 0 左柱，1 横梁，2 右柱；每节点自由度 [u,v,θ]
        var n = new (double X, double Y)[] { (0, 0), (0, hgt), (l, hgt), (l, 0) };

        // Three DOFs per node, with node n owning indices 3n, 3n+1 and 3n+2 in [u, v, θ] order;
        // four nodes give a 12×12 system.
        int nDof = n.Length * 3;
        double[,] k = new double[nDof, nDof];
        double[] f = new double[nDof];
        // Each call only adds into k, so member order is immaterial; the beam and the columns are
        // coupled through shared nodes 1 and 2.
        AssembleBeam(k, n[0], n[1], 0, 1, ee, area, ss);
        AssembleBeam(k, n[1], n[2], 1, 2, ee, area, ss);
        AssembleBeam(k, n[2], n[3], 2, 3, ee, area, ss);

        // The beam has c = 1, s = 0, so its local y equals global y and the load can go straight
        // into f. With q = 20 and L = 10 this adds −100 kN to each end's v, −166.7 kN·m at node 1
        // and +166.7 kN·m at node 2.
        double qLocD = -q; // 横梁 1→2，局部 y 向上，向下均布取负
        AddUdl(f, 1, 2, l, qLocD);

        // Indices 3 to 8 are u, v and θ of nodes 1 and 2; nodes 0 and 3 are left out, which makes
        // both column feet fully fixed.
        var free = new List<int>();
        for (int i = 3; i < 9; i++) free.Add(i);

        // The returned vector has all 12 entries, with zeros at fixed DOFs, so ElementDisp can
        // index it by node.
        var u = SolveReduced(k, f, free);

        var ub = ElementDisp(u, 1, 2);
        var fBeam = LocalForces(n[1], n[2], ee, area, ss, ub);
        // Subtracting the equivalent nodal load restores the fixed-end reactions that k·u lacks.
        // With qLocD = −20 and L = 10, each shear gains +100 kN and the end moments change by
        // +166.7 and −166.7 kN·m.
        fBeam[1] -= qLocD * l / 2.0;
        fBeam[4] -= qLocD * l / 2.0;
        fBeam[2] -= qLocD * l * l / 12.0;
        fBeam[5] += qLocD * l * l / 12.0;
        // Only the two end values are compared, so the span interior is not sampled.
        double beamM = Math.Max(Math.Abs(fBeam[2]), Math.Abs(fBeam[5]));
        double beamV = Math.Max(Math.Abs(fBeam[1]), Math.Abs(fBeam[4]));

        // Only the left column is evaluated; the frame, supports and load are mirror-symmetric, so
        // the right column has the same magnitudes.
        var uc = ElementDisp(u, 0, 1);
        var fCol = LocalForces(n[0], n[1], ee, area, ss, uc);
        double colM = Math.Max(Math.Abs(fCol[2]), Math.Abs(fCol[5]));

        // Midspan of the beam element: the Hermite shape at ξ = 0.5 of its end displacements plus
        // the fixed-end span deflection qL⁴/384EI.
        double vMid = Math.Abs(0.5 * (u[4] + u[7]) + (u[5] - u[8]) * l / 8.0 + qLocD * l * l * l * l / (384.0 * ee * ss));
        var report = $"门式刚架 FEM 计算书（固端，平面梁元，非完整框架软件）\n" +
                     $"L={l:0.###} m，H={hgt:0.###} m，q={q:0.###} kN/m，E={ee:0.###e+0} kPa\n" +
                     $"梁端 |M|={beamM:0.###} kN·m，梁 |V|={beamV:0.###} kN，柱端 |M|={colM:0.###} kN·m，梁中挠度 {vMid:0.###e+0} m";

        var ops = Drawing.DrawOpsBuilder.StructureRebarSketch(
            "刚架FEM", new[] { new[] { 0.0, 0.0, 0.0 }, new[] { 0.0, hgt, 0.0 }, new[] { l, hgt, 0.0 }, new[] { l, 0.0, 0.0 } },
            new[] { new[] { new[] { 0.0, hgt, 0.0 }, new[] { l, hgt, 0.0 } } },
            new[] { $"M梁={beamM:0.#}", $"M柱={colM:0.#}", $"Δ={vMid:0.###}m" });
        return new Result(beamM, colM, beamV, vMid, report, ops);
    }

    /// <summary>
    /// 柱脚弹性地基（Winkler）门式刚架。
    /// 每柱脚附加竖向弹簧 ks·B²（kN/m）与转动弹簧 ks·B⁴/12；柱脚水平位移固定。
    /// B 为基础条带宽度。
    /// </summary>
    public Result ComputeWinkler(
        double span = 10.0,
        double height = 5.0,
        double udl = 20.0,
        double e = 30e6,
        double b = 0.3,
        double hSec = 0.5,
        double subgradeK = 20_000.0,
        double footingWidth = 1.5)
    {
        double l = RequirePositive(span, nameof(span));
        double hgt = RequirePositive(height, nameof(height));
        double q = Math.Abs(udl);
        double ee = RequirePositive(e, nameof(e));
        double area = RequirePositive(b, nameof(b)) * RequirePositive(hSec, nameof(hSec));
        double ss = b * hSec * hSec * hSec / 12.0;
        double ks = RequirePositive(subgradeK, nameof(subgradeK));
        double bw = RequirePositive(footingWidth, nameof(footingWidth));
        // 柱脚弹簧刚度：竖向 ks·B²（kN/m），转动 ks·B⁴/12。
        double kv = ks * bw * bw;
        double kh = ks * bw * bw * bw * bw / 12.0; // ks·B⁴/12

        // Same geometry as Compute. With defaults ks = 20,000 kN/m³ and B = 1.5 m, kv = 45,000
        // kN/m and the rotational spring is 8,437.5 kN·m/rad.
        var n = new (double X, double Y)[] { (0, 0), (0, hgt), (l, hgt), (l, 0) };
        int nDof = n.Length * 3;
        double[,] k = new double[nDof, nDof];
        double[] f = new double[nDof];
        AssembleBeam(k, n[0], n[1], 0, 1, ee, area, ss);
        AssembleBeam(k, n[1], n[2], 1, 2, ee, area, ss);
        AssembleBeam(k, n[2], n[3], 2, 3, ee, area, ss);

        // 柱脚 Winkler 弹簧：竖向与转动对角刚度。
        k[1, 1] += kv;      // 左柱脚竖向
        k[10, 10] += kv;    // 右柱脚竖向
        k[2, 2] += kh;      // 左柱脚转动
        k[11, 11] += kh;    // 右柱脚转动

        double qLocD = -q;
        AddUdl(f, 1, 2, l, qLocD);

        // DOFs 0 and 9 are the horizontal displacements of the feet. The springs resist only
        // vertical and rotational motion, so freeing these two DOFs would leave rigid sliding
        // unresisted.
        var free = new List<int>() { 1, 2, 3, 4, 5, 6, 7, 8, 10, 11 }; // 柱脚水平位移固定（0, 9）
        var u = SolveReduced(k, f, free);

        var ub = ElementDisp(u, 1, 2);
        var fBeam = LocalForces(n[1], n[2], ee, area, ss, ub);
        fBeam[1] -= qLocD * l / 2.0;
        fBeam[4] -= qLocD * l / 2.0;
        fBeam[2] -= qLocD * l * l / 12.0;
        fBeam[5] += qLocD * l * l / 12.0;
        double beamM = Math.Max(Math.Abs(fBeam[2]), Math.Abs(fBeam[5]));
        double beamV = Math.Max(Math.Abs(fBeam[1]), Math.Abs(fBeam[4]));

        var uc = ElementDisp(u, 0, 1);
        var fCol = LocalForces(n[0], n[1], ee, area, ss, uc);
        double colM = Math.Max(Math.Abs(fCol[2]), Math.Abs(fCol[5]));

        // Midspan of the beam element: the Hermite shape at ξ = 0.5 of its end displacements plus
        // the fixed-end span deflection qL⁴/384EI.
        double vMid = Math.Abs(0.5 * (u[4] + u[7]) + (u[5] - u[8]) * l / 8.0 + qLocD * l * l * l * l / (384.0 * ee * ss));
        // Settlements are the vertical displacements of the foot nodes (DOFs 1 and 10), reported
        // as magnitudes.
        double sLeft = Math.Abs(u[1]);
        double sRight = Math.Abs(u[10]);
        var report = $"弹性地基框架计算书（柱脚 Winkler，非远盛框架/郭氏表内核）\n" +
                     $"L={l:0.###} m，H={hgt:0.###} m，q={q:0.###} kN/m，ks={ks:0.###} kN/m³，B={bw:0.###} m\n" +
                     $"梁端 |M|={beamM:0.###} kN·m，柱端 |M|={colM:0.###} kN·m，梁挠度 {vMid:0.###e+0} m\n" +
                     $"柱脚沉降 左 {sLeft:0.###e+0} m，右 {sRight:0.###e+0} m";

        // Two segments of width B, centred on x = 0 and x = L, sketch the strip footings under the
        // feet.
        var ops = Drawing.DrawOpsBuilder.StructureRebarSketch(
            "弹性地基框架",
            new[] { new[] { 0.0, 0.0, 0.0 }, new[] { 0.0, hgt, 0.0 }, new[] { l, hgt, 0.0 }, new[] { l, 0.0, 0.0 } },
            new[] { new[] { new[] { -bw / 2, 0.0, 0.0 }, new[] { bw / 2, 0.0, 0.0 } },   // 左柱脚条基
                    new[] { new[] { l - bw / 2, 0.0, 0.0 }, new[] { l + bw / 2, 0.0, 0.0 } } },
            new[] { $"M梁={beamM:0.#}", $"δ={sLeft:0.###}m", $"ks={ks:0.#}" });
        // Only this method fills the settlement fields; Compute leaves them at 0.0.
        return new Result(beamM, colM, beamV, vMid, report, ops, sLeft, sRight);
    }

    public Result ComputeTypical() => Compute(10.0, 5.0, 20.0, 30e6, 0.3, 0.5);

    /// <summary>
    /// apexDeflectionM carries the beam midspan deflection; the settlement fields are not included.
    /// </summary>
    public object ToIpc(Result r) => new
    {
        solver = "portal-frame-fem",
        beamMomentKnm = RcFlexure.Round(r.BeamMoment),
        columnMomentKnm = RcFlexure.Round(r.ColumnMoment),
        beamShearKn = RcFlexure.Round(r.BeamShear),
        apexDeflectionM = RcFlexure.Round(r.ApexDeflection),
        reportText = r.ReportText,
        drawOps = r.DrawOps,
    };

    // ---------- 平面梁杆单元直接刚度法 ----------

    private static void AssembleBeam(
        double[,] k,
        (double X, double Y) a,
        (double X, double Y) b,
        int na,
        int nb,
        double e,
        double area,
        double i)
    {
        // Direction cosines run from node a to node b. The left column has c = 0, s = 1, the beam
        // c = 1, s = 0, and the right column, running down, c = 0, s = −1.
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double len = Math.Sqrt(dx * dx + dy * dy);
        double c = dx / len, s = dy / len;
        var kLoc = LocalStiffness(e, area, i, len);
        var kGlb = Triple(Transform(c, s), kLoc);

        // Local DOF p of the member matrix lands at global index ids[p]; += lets members sharing a
        // node accumulate stiffness there.
        int[] ids = { na * 3, na * 3 + 1, na * 3 + 2, nb * 3, nb * 3 + 1, nb * 3 + 2 };
        for (int p = 0; p < 6; p++)
            for (int q = 0; q < 6; q++)
                k[ids[p], ids[q]] += kGlb[p, q];
    }

    /// <summary>
    /// Euler–Bernoulli frame element in local order [u1, v1, θ1, u2, v2, θ2], symmetric. Axial EA/L
    /// couples only entries 0 and 3. For the default beam, 12EI/L³ = 1,125 kN/m and 4EI/L = 37,500
    /// kN·m.
    /// </summary>
    private static double[,] LocalStiffness(double e, double a, double i, double l)
    {
        double ea_l = e * a / l;
        double ei = e * i;
        var kl = new double[6, 6];
        kl[0, 0] = ea_l; kl[0, 3] = -ea_l;
        kl[3, 0] = -ea_l; kl[3, 3] = ea_l;
        kl[1, 1] = 12.0 * ei / (l * l * l); kl[1, 2] = 6.0 * ei / (l * l); kl[1, 4] = -kl[1, 1]; kl[1, 5] = kl[1, 2];
        kl[2, 1] = kl[1, 2]; kl[2, 2] = 4.0 * ei / l; kl[2, 4] = -kl[1, 2]; kl[2, 5] = 2.0 * ei / l;
        kl[4, 1] = kl[1, 4]; kl[4, 2] = kl[2, 4]; kl[4, 4] = kl[1, 1]; kl[4, 5] = -kl[1, 2];
        kl[5, 1] = kl[1, 5]; kl[5, 2] = kl[2, 5]; kl[5, 4] = kl[4, 5]; kl[5, 5] = kl[2, 2];
        return kl;
    }

    /// <summary>
    /// Maps global to local per node as local u = c·ux + s·uy and local v = −s·ux + c·uy; rotations
    /// carry over unchanged.
    /// </summary>
    private static double[,] Transform(double c, double s)
    {
        var t = new double[6, 6];
        t[0, 0] = c; t[0, 1] = s;
        t[1, 0] = -s; t[1, 1] = c;
        t[2, 2] = 1.0;
        t[3, 3] = c; t[3, 4] = s;
        t[4, 3] = -s; t[4, 4] = c;
        t[5, 5] = 1.0;
        return t;
    }

    // 全局刚度 kg = tᵀ·kl·t
    private static double[,] Triple(double[,] t, double[,] ke)
    {
        // The first loop forms tᵀ·ke by reading t transposed (t[p, i]), and the second multiplies
        // that by t.
        int m = 6;
        var tke = new double[m, m];
        var kg = new double[m, m];
        for (int i = 0; i < m; i++)
            for (int j = 0; j < m; j++)
                for (int p = 0; p < m; p++)
                    tke[i, j] += t[p, i] * ke[p, j];
        for (int i = 0; i < m; i++)
            for (int j = 0; j < m; j++)
                for (int p = 0; p < m; p++)
                    kg[i, j] += tke[i, p] * t[p, j];
        return kg;
    }

    // 梁杆局部 y 均布载荷 qLocal 的等效节点力：F = qL/2，M = ±qL²/12
    private static void AddUdl(double[] f, int na, int nb, double l, double qLocal)
    {
        // Half the total load goes to each end's v, with end moments of equal size and opposite
        // sign. Writing to global v and θ directly matches local axes only when c = 1, s = 0, as
        // for the beam.
        f[na * 3 + 1] += qLocal * l / 2.0;
        f[nb * 3 + 1] += qLocal * l / 2.0;
        f[na * 3 + 2] += qLocal * l * l / 12.0;
        f[nb * 3 + 2] -= qLocal * l * l / 12.0;
    }

    /// <summary>
    /// Rows and columns listed in free are copied into a smaller system, solved, and scattered
    /// back. DOFs not in free get zero displacement, and no reactions are computed.
    /// </summary>
    private static double[] SolveReduced(double[,] k, double[] f, List<int> free)
    {
        int nf = free.Count;
        var kr = new double[nf, nf];
        var fr = new double[nf];
        for (int i = 0; i < nf; i++)
        {
            fr[i] = f[free[i]];
            for (int j = 0; j < nf; j++) kr[i, j] = k[free[i], free[j]];
        }
        var ur = DenseSolve.Gauss(kr, fr);
        var u = new double[f.Length];
        for (int i = 0; i < nf; i++) u[free[i]] = ur[i];
        return u;
    }

    /// <summary>
    /// Uses the same node-based ordering as ids in AssembleBeam.
    /// </summary>
    private static double[] ElementDisp(double[] u, int na, int nb)
        => new[] { u[na * 3], u[na * 3 + 1], u[na * 3 + 2], u[nb * 3], u[nb * 3 + 1], u[nb * 3 + 2] };

    /// <summary>
    /// Returns local [N1, V1, M1, N2, V2, M2] = kl·(t·ug). Member loads are not included, so
    /// callers add fixed-end terms.
    /// </summary>
    private static double[] LocalForces(
        (double X, double Y) a,
        (double X, double Y) b,
        double e,
        double area,
        double i,
        double[] ug)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double len = Math.Sqrt(dx * dx + dy * dy);
        var t = Transform(dx / len, dy / len);
        var ul = new double[6];
        for (int r = 0; r < 6; r++)
            for (int c2 = 0; c2 < 6; c2++)
                ul[r] += t[r, c2] * ug[c2];
        var kl = LocalStiffness(e, area, i, len);
        var f = new double[6];
        for (int r = 0; r < 6; r++)
            for (int c2 = 0; c2 < 6; c2++)
                f[r] += kl[r, c2] * ul[c2];
        return f;
    }

    /// <summary>
    /// Zero and negatives throw with the parameter name. NaN fails the &lt;= comparison and is
    /// returned unchanged.
    /// </summary>
    private static double RequirePositive(double v, string name)
    {
        if (v <= 0) throw new ArgumentOutOfRangeException(name, "须为正。");
        return v;
    }

    /// <summary>门式刚架 FEM 结果；弹性地基模型另含左右柱脚沉降。</summary>
    public sealed record Result(
        [property: JsonPropertyName("beamMomentKnm")] double BeamMoment,
        [property: JsonPropertyName("columnMomentKnm")] double ColumnMoment,
        [property: JsonPropertyName("beamShearKn")] double BeamShear,
        [property: JsonPropertyName("apexDeflectionM")] double ApexDeflection,
        [property: JsonPropertyName("reportText")] string ReportText,
        [property: JsonPropertyName("drawOps")] object[] DrawOps,
        [property: JsonPropertyName("settlementLeftM")] double SettlementLeft = 0.0,
        [property: JsonPropertyName("settlementRightM")] double SettlementRight = 0.0);
}

/// <summary>
/// 两等跨连续梁弯矩分配计算书（外支座简支，满跨均布载荷）。
/// 按闭合公式给出内支座弯矩、跨中弯矩、边支座与中支座反力，以及计算书正文与绘图指令。
/// </summary>
public sealed class MomentDistributionService
{
    /// <summary>
    /// Two equal spans L, simply supported at the outer ends and fully loaded. With L = 8 and q =
    /// 20: interior M = 160 kN·m, midspan M = 80, end R = 60 kN and interior R = 200 kN, and 60 +
    /// 200 + 60 = 320 = q·2L.
    /// </summary>
    public Result Compute(Input? input = null)
    {
        // A null input falls back to the record defaults.
        input ??= new Input();
        double l = RequirePositive(input.Span, nameof(input.Span));
        // The sign of Udl is dropped, and only Span is range-checked.
        double q = Math.Abs(input.Udl);

        // 两等跨 L，外支座简支：内支座 M=qL²/8，跨中 M=qL²/16，边支座 R=3qL/8。
        double interior = q * l * l / 8.0;
        // The moment at x = L/2 is 3qL/8·L/2 − q(L/2)²/2 = qL²/16.
        double midspan = q * l * l / 16.0;
        double endReaction = 3.0 * q * l / 8.0;
        // Total load minus both end reactions gives 2qL − 2·3qL/8 = 10qL/8.
        double interiorReaction = 10.0 * q * l / 8.0; // 中支座反力 = 10qL/8

        var report = $"超静定连续梁弯矩分配计算书（两等跨，简支外支座；非完整框架 FEM）\n" +
                     $"L={l:0.###} m，q={q:0.###} kN/m\n" +
                     $"内支座 M={interior:0.###} kN·m，跨中 M={midspan:0.###} kN·m\n" +
                     $"边支座 R={endReaction:0.###} kN，中支座 R={interiorReaction:0.###} kN";

        // The beam runs from 0 to 2L; the polyline rises to interior/20 at x = L, which is 8 with
        // the defaults.
        var ops = Drawing.DrawOpsBuilder.StructureRebarSketch(
            "弯矩分配",
            new[] { new[] { 0.0, 0.0, 0.0 }, new[] { 2 * l, 0.0, 0.0 } },
            new[] { new[] { new[] { 0.0, 0.0, 0.0 }, new[] { l, interior / 20.0, 0.0 }, new[] { 2 * l, 0.0, 0.0 } } },
            new[] { $"M内={interior:0.#}", $"M中={midspan:0.#}", $"RB={interiorReaction:0.#}kN" });
        return new Result(interior, midspan, endReaction, interiorReaction, report, ops);
    }

    public Result ComputeTypical() => Compute();

    public object ToIpc(Result r) => new
    {
        solver = "hardy-cross-two-span",
        interiorMomentKnm = RcFlexure.Round(r.InteriorMoment),
        midspanMomentKnm = RcFlexure.Round(r.MidspanMoment),
        endReactionKn = RcFlexure.Round(r.EndReaction),
        interiorReactionKn = RcFlexure.Round(r.InteriorReaction),
        reportText = r.ReportText,
        drawOps = r.DrawOps,
    };

    private static double RequirePositive(double v, string name)
    {
        if (v <= 0) throw new ArgumentOutOfRangeException(name, "须为正。");
        return v;
    }

    public sealed record Input(
        [property: JsonPropertyName("span")] double Span = 8.0,
        [property: JsonPropertyName("udl")] double Udl = 20.0);

    /// <summary>
    /// JSON names match the ToIpc field names, so both outputs expose the same keys.
    /// </summary>
    public sealed record Result(
        [property: JsonPropertyName("interiorMomentKnm")] double InteriorMoment,
        [property: JsonPropertyName("midspanMomentKnm")] double MidspanMoment,
        [property: JsonPropertyName("endReactionKn")] double EndReaction,
        [property: JsonPropertyName("interiorReactionKn")] double InteriorReaction,
        [property: JsonPropertyName("reportText")] string ReportText,
        [property: JsonPropertyName("drawOps")] object[] DrawOps);
}
