/*
 * Solves a six-node, ten-member plane truss by the direct stiffness method, with two translations
 * per node. Compute builds the geometry from span and height, and Assemble adds each member into
 * one shared global matrix. SolveReduced drops the supported degrees of freedom and solves the
 * rest. Axial then turns the displacements into member forces. The force extremes, the per-member
 * list, a report and sketch operations go into Result, which ToIpc rounds.
 */
using QuateNo.Core.Drawing;
using QuateNo.Core.Services.Rc;

namespace QuateNo.Core.Services.Struct;

/// <summary>
/// 钢平面桁架 2D FEM：直接刚度法，每节点 2 自由度（ux, uy）；杆件轴向压/拉。
/// Pratt 三节间。
///
/// 节点顺序：
///   下弦 B0 B1 B2 B3（左到右）+ 上弦 T0 T1（左到右）
/// 拓扑：下弦 3 杆、上弦 1 杆、2 条竖杆、4 条斜杆；B0 铰支，B3 竖向滚动支座。
/// </summary>
public sealed class TrussFemService
{
    public TrussFemService.Result Compute(double span = 24.0, double height = 3.0, double panelLoad = 40.0,
        double e = 2.06e8, double area = 0.004)
    {
        double l = RequirePositive(span, "span"); double h = RequirePositive(height, "height");
        // Only the magnitude of panelLoad is used, so a negative load still acts downward. A zero
        // load is accepted.
        double p = Math.Abs(panelLoad); double eModulus = RequirePositive(e, "e"); double a = RequirePositive(area, "area");
        // The span is split into three equal panels. With the default 24 m the panels are 8 m, so
        // the top nodes sit at x=8 and x=16.
        double pw = l / 3.0;
        (double X, double Y)[] nodes =
        {
            (0, 0), (pw, 0), (2 * pw, 0), (3 * pw, 0), // B0..B3
            (pw, h), (2 * pw, h),                      // T0..T1
        };
        (int I, int J, string Name)[] members =
        {
            (0, 1, "B01"), (1, 2, "B12"), (2, 3, "B23"), (4, 5, "T45"),
            (1, 4, "V14"), (2, 5, "V25"), (0, 4, "D04"), (4, 2, "D42"), (1, 5, "D15"), (5, 3, "D53"),
        };
        // Node n owns DOF 2n for x and 2n+1 for y, so six nodes give a 12×12 matrix.
        int nd = nodes.Length * 2;
        var k = new double[nd, nd];
        foreach (var m in members) Assemble(k, nodes[m.I], nodes[m.J], m.I, m.J, eModulus, a);

        var f = new double[nd];
        // Only nodes 1 and 2 on the bottom chord are loaded, downward, at DOF 2·1+1=3 and 2·2+1=5.
        // The top nodes carry no load.
        f[3] = -p; f[5] = -p; // B1、B2 竖向 → 自由度 3、5

        var free = new List<int>();
        for (int i = 0; i < nd; i++)
            if (i > 1 && i != 7) free.Add(i); // B0=0,1 铰支；B3 y=7 滚动支座

        var u = SolveReduced(k, f, free);
        var forces = new List<MemberForce>();
        double maxC = 0, maxT = 0;
        foreach (var m in members)
        {
            // A positive n means tension and a negative n means compression, so maxC keeps the
            // minimum and maxT the maximum. Both start at 0, so a case with no compression reports
            // 0.
            double n = Axial(nodes[m.I], nodes[m.J], eModulus, a, u, m.I, m.J);
            forces.Add(new MemberForce(m.Name, n));
            if (n < maxC) maxC = n;
            if (n > maxT) maxT = n;
        }

        string text = $"平面桁架 FEM 计算书（三节间 Pratt 形，非大跨钢桁架全家桶）\n" +
                      $"L={l:0.###} m，H={h:0.###} m，节点竖向 {p:0.###} kN，杆件 {forces.Count}\n" +
                      $"最大压力 {maxC:0.###} kN，最大拉力 {maxT:0.###} kN";
        // The sketch shows only the outer trapezoid and two diagonals, D04 and D15, not every
        // member.
        object[] ops = DrawOpsBuilder.StructureRebarSketch(
            "桁架FEM",
            [[0, 0, 0], [l, 0, 0], [2 * pw, h, 0], [pw, h, 0], [0, 0, 0]],
            [
                [[0, 0, 0], [pw, h, 0]],
                [[pw, 0, 0], [2 * pw, h, 0]],
            ],
            new[] { $"N压={maxC:0.#}", $"N拉={maxT:0.#}", $"P={p:0.#}kN" });
        return new Result(maxC, maxT, forces, text, ops);
    }

    public TrussFemService.Result ComputeTypical() => Compute();

    public sealed record MemberForce(string Name, double Force);

    public sealed record Result(double MaxCompression, double MaxTension, IReadOnlyList<MemberForce> Members,
        string ReportText, object[] DrawOps);

    public object ToIpc(Result r) => new
    {
        method = "plane-truss-fem",
        maxCompression = RcFlexure.Round(r.MaxCompression),
        maxTension = RcFlexure.Round(r.MaxTension),
        memberCount = r.Members.Count,
        members = r.Members.Select(m => new { name = m.Name, force = RcFlexure.Round(m.Force) }),
        reportText = r.ReportText,
        drawOps = r.DrawOps,
    };

    /// <summary>
    /// Adds EA/L times the outer product of (c, s, -c, -s) into the rows and columns of both end
    /// nodes. Entries accumulate because members share nodes.
    /// </summary>
    private static void Assemble(double[,] k, (double X, double Y) a, (double X, double Y) b,
        int na, int nb, double e, double area)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double L = Math.Sqrt(dx * dx + dy * dy);
        double c = dx / L, s = dy / L;
        double ea = e * area / L;
        double[] ev = { c, s, -c, -s };
        int[] ix = { na * 2, na * 2 + 1, nb * 2, nb * 2 + 1 };
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
                k[ix[i], ix[j]] += ea * ev[i] * ev[j];
    }

    private static double Axial((double X, double Y) a, (double X, double Y) b,
        double e, double area, double[] u, int na, int nb)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double L = Math.Sqrt(dx * dx + dy * dy);
        double c = dx / L, s = dy / L;
        // Projects the end-b minus end-a displacement onto the member axis, so elongation is
        // positive. For example, with c=1 and s=0 only the x difference counts.
        double axialDisp = (u[nb * 2] - u[na * 2]) * c + (u[nb * 2 + 1] - u[na * 2 + 1]) * s;
        return e * area / L * axialDisp;
    }

    /// <summary>
    /// Copies the free rows and columns into a smaller system and solves it with DenseSolve.Gauss.
    /// It then writes the answers back by index, so constrained DOFs stay 0 in the full vector.
    /// </summary>
    private static double[] SolveReduced(double[,] k, double[] f, List<int> free)
    {
        int m = free.Count;
        var ar = new double[m, m];
        var fr = new double[m];
        for (int i = 0; i < m; i++)
        {
            fr[i] = f[free[i]];
            for (int j = 0; j < m; j++) ar[i, j] = k[free[i], free[j]];
        }

        var ur = DenseSolve.Gauss(ar, fr);
        var u = new double[f.Length];
        for (int i = 0; i < m; i++) u[free[i]] = ur[i];
        return u;
    }

    private static double RequirePositive(double v, string name)
    {
        if (v <= 0) throw new ArgumentOutOfRangeException(name, "须为正。");
        return v;
    }
}
