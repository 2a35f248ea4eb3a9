/*
 * Solves a symmetric triangular roof truss under one vertical apex load by the joint method.
 * ComputeTriangle validates the inputs, derives the reactions and signed member forces, and then
 * builds the report text and sketch operations from the same values so that they agree. ToIpc
 * later rounds the numeric fields of that Result with RcFlexure.Round.
 */
using QuateNo.Core.Drawing;
using QuateNo.Core.Services.Rc;

namespace QuateNo.Core.Services.Struct;

/// <summary>
/// 静定桁架计算书——三角形屋架正对称荷载下节点法解析解；
/// 文字 ReportText + DrawOps（杆件草图）+ IPC `report` 形状一致；
/// 取整统一使用 RcFlexure.Round。
/// </summary>
public sealed class PlaneTrussService
{
    /// <summary>
    /// 三角形桁架：跨度 <paramref name="span"/>、矢高 <paramref name="height"/>，
    /// 顶部节点作用竖向 <paramref name="loadAtApex"/>（kN）。
    /// </summary>
    public Result ComputeTriangle(double span = 8.0, double height = 3.0, double loadAtApex = 40.0)
    {
        double l = RequirePositive(span, nameof(span));
        double h = RequirePositive(height, nameof(height));
        double load = RequirePositive(loadAtApex, nameof(loadAtApex));
        // A single apex load on a symmetric span splits equally between the two supports, so the
        // default 40 kN gives 20 kN at each support.
        double ra = load / 2.0; double rc = load / 2.0;

        // This is the length of one rafter from support to apex, and c and s are its cosine and
        // sine. The defaults give sqrt(4²+3²)=5, so c=0.8 and s=0.6.
        double slope = Math.Sqrt((l / 2.0) * (l / 2.0) + h * h);
        double c = (l / 2.0) / slope;
        double s = h / slope;
        // 节点 A：RA + N_AB·(-s) = 0 → N_AB = RA/s（压）→ 取带号 -RA/s
        double nab = -ra / s;
        // With the defaults this is 33.333×0.8 ≈ 26.667 kN.
        double nad = -nab * c; // 下弦由节点 A 水平平衡求得（拉）
        // By symmetry the right rafter carries the same force as the left one.
        double nbc = nab;

        // Keep the order AB, BC, AC, because the report reads each Kind by index 0 to 2.
        var members = new[]
        {
            new MemberForce("AB", nab, nab < 0 ? "压" : "拉"),
            new MemberForce("BC", nbc, nbc < 0 ? "压" : "拉"),
            new MemberForce("AC", nad, nad < 0 ? "压" : "拉"),
        };

        string report = $"静定桁架计算书（三角形屋架，节点法）\n" +
            $"跨径 {l:0.###} m，矢高 {h:0.###} m，节点竖向荷载 {load:0.###} kN\n" +
            $"支座 RA=RC={ra:0.###} kN\n" +
            $"AB={nab:0.###} kN（{members[0].Kind}），BC={nbc:0.###} kN（{members[1].Kind}），下弦 AC={nad:0.###} kN（{members[2].Kind}）";

        // The first point list closes the outline A→C→apex→A by repeating the origin, and the
        // second list draws the two rafters. The labels round forces to one decimal, not the three
        // used in the report.
        var draw = DrawOpsBuilder.StructureRebarSketch("桁架",
            new double[][]
            {
                new double[] { 0, 0, 0 },
                new double[] { l, 0, 0 },
                new double[] { l / 2, h, 0 },
                new double[] { 0, 0, 0 },
            },
            new[]
            {
                new[] { new double[] { 0, 0, 0 }, new double[] { l / 2, h, 0 } },
                new[] { new double[] { l, 0, 0 }, new double[] { l / 2, h, 0 } },
            },
            members.Select(m => $"{m.Name} {m.Force:0.#}kN {m.Kind}").ToArray());

        return new Result(l, h, load, members, report, draw);
    }

    /// <summary>便捷重载：SKILL 风格参数。</summary>
    public Result ComputeTypical() => ComputeTriangle();

    /// <summary>将 Result 转为 IPC `struct.report` Data 形状。</summary>
    public object ToIpc(Result r) => new
    {
        method = "plane-truss",
        span = RcFlexure.Round(r.Span),
        height = RcFlexure.Round(r.Height),
        load = RcFlexure.Round(r.Load),
        members = r.Members.Select(m => new { name = m.Name, force = RcFlexure.Round(m.Force), kind = m.Kind }),
        reportText = r.ReportText,
        drawOps = r.DrawOps,
    };

    /// <summary>
    /// Zero and negative values throw with the parameter name, so ComputeTriangle stops before
    /// dividing by slope or s.
    /// </summary>
    private static double RequirePositive(double v, string name)
    {
        if (v <= 0) throw new ArgumentOutOfRangeException(name, "须为正。");
        return v;
    }

    /// <summary>单元计算结果（带符号，压为负）。</summary>
    public sealed record MemberForce(string Name, double Force, string Kind);

    /// <summary>桁架计算结果；ReportText/DrawOps/IPC 同形状。</summary>
    public sealed record Result(
        double Span, double Height, double Load,
        IReadOnlyList<MemberForce> Members, string ReportText, object[] DrawOps);
}
