using QuateNo.Core.Drawing;
using QuateNo.Core.Services.Rc;
using static QuateNo.Core.Services.Rc.RcFlexure;

namespace QuateNo.Core.Services.Aqueduct;

/// <summary>
/// 倒虹吸——有压圆管管身沿程损失 + 进出口/弯头局部损失（校核上下游落差），
/// 设计水头下管壁环向抗拉（按高向承压状态估算）配筋与弯剪扭。
/// </summary>
public sealed class InvertedSiphonService
{
    /// <summary>重力加速度 g（m/s²）。</summary>
    public const double G = 9.81;

    /// <summary>计算（输入缺省即典型有压管道）。</summary>
    public Result Compute(Input? input = null)
    {
        input ??= new Input();                                                           // 缺省：典型有压管道
        // Zero is rejected as well, which keeps Q/A and R^(4/3) away from division by zero.
        double q = RequirePositive(input.Discharge, "Discharge");                        // 流量 Q（守卫：>0）
        double d = RequirePositive(input.Diameter, "Diameter");                          // 管径 D（守卫：>0）
        double len = RequirePositive(input.Length, "Length");                            // 管长 L（守卫：>0）
        double drop = RequirePositive(input.Drop, "Drop");                               // 上下游可用落差 ΔH（守卫：>0）
        double n = RequirePositive(input.ManningN, "ManningN");                          // 糙率 n（守卫：>0）
        double ti = RequirePositive(input.Wall, "Wall");                                 // 管壁厚（守卫：>0）

        double area = Math.PI * d * d / 4;                                               // 管截面积 A = πD²/4
        double v = q / area;                                                             // 流速 V = Q/A
        double rh = d / 4;                                                               // 满管水力半径 R = D/4
        // Manning friction loss for a full pipe. With the defaults, V = 3.144 m/s and R = 0.45 m,
        // so R^(4/3) ≈ 0.345 and hf ≈ 0.000196 × 9.88 × 80 / 0.345 ≈ 0.449 m.
        double hf = n * n * v * v / Math.Pow(rh, 4.0 / 3.0) * len;                       // 沿程损失 hf = n²V²/R^(4/3)×L
        // Negative coefficients and a negative bend count are clamped to zero, so they add no loss
        // and never subtract it. With the defaults, Σζ = 0.5 + 1.0 + 2×0.3 = 2.1 and hj ≈ 2.1 ×
        // 0.504 ≈ 1.06 m.
        double hj = (Math.Max(0, input.InletK) + Math.Max(0, input.OutletK) +
                     Math.Max(0, input.BendCount) * Math.Max(0, input.BendK)) * v * v / (2 * G); // 局部损失 Σζ×V²/(2g)
        double ht = hf + hj;                                                             // 总水头损失 = 沿程 + 局部
        // The 1e-9 tolerance lets a head that exactly equals the loss pass despite floating-point
        // rounding. With the defaults, 1.507 m needed against 3.5 m available passes.
        bool okH = drop + 1e-9 >= ht;                                                    // 上下游可用落差 ΔH 须 ≥ 总损失（校核）

        // With the defaults, H = 2 + 1.75 + 1.8 = 5.55 m.
        double h = Math.Max(0, input.Cover) + drop * 0.5 + d;                            // 设计内水头 H = 覆土 + ΔH/2 + D（高向承压状态）
        // With the defaults, N = 9.81 × 5.55 × 1.8 / 2 ≈ 49.0 kN/m.
        double hoopForce = G * h * d / 2;                                                // 环向通用内力 N = γhD/2（γ 取 9.81 kN/m³）
        // 360 MPa is 360000 kN/m², so the result is in m² per metre. 49.0 kN/m gives about 1.36e-4
        // m², or 136 mm².
        double an = hoopForce / FyHrb400KPa;                                             // 环向面配筋等效 Asreq ≈ N/fy（fy=360 MPa）
        MemberRebar ring = Member("倒虹吸管环向", hoopForce * ti * 0.15, 1, ti, Math.PI * d); // 管壁按环向配筋（单位广度 = 周长；M 由附加偏心 N·ti 的 15% 折算）

        // The member result is in mm², so it is divided by 1e6 to match an. The larger of the
        // direct-tension area and the member area governs.
        double asR = Math.Max(an, ring.AsReqMm2 / 1_000_000);                            // 环向需面积 m²
        BarLayout ringLayout = Layout(asR, 1);                                           // 环向质量化网格（1 m）
        // The with-expression keeps the other member fields and puts back the governing area in
        // mm², so the spec and the area agree.
        MemberRebar ringFin = ring with { Layout = ringLayout, AsReqMm2 = asR * 1_000_000 }; // 以质量化配筋为准

        BstRebar bst = Combined("管身", hoopForce * ti * 0.15, hoopForce * 0.20, hoopForce * ti * 0.05, 1, ti, len); // 管壁弯剪扭（箍筋）

        string rep = $"倒虹吸计算书（管身 Manning + 局部损失 + 环向配筋，C30/HRB400）\n" +
                     $"Q={q:0.###} m³/s，D={d:0.###} m，L={len:0.###} m，V={v:0.###} m/s\n" +
                     $"沿程 hf={hf:0.###} m，局部 {hj:0.###} m，需水头 {ht:0.###} m，可用落差 {drop:0.###} m（{(okH ? "满足" : "不满足")}）\n" +
                     $"设计水头 {h:0.###} m，环向 N={hoopForce:0.###} kN/m，{ringFin.Layout.Spec}\n" +
                     $"管壁弯剪扭 {bst.Note}";

        object[] drawName = DrawOpsBuilder.StructureRebarSketch("倒虹吸", new[]
            {
                new[] { 0.0,        drop, 0.0 },                                          // 进口（上游液面 z=ΔH）
                new[] { len * 0.20, drop, 0.0 },                                          // 上斜管起点（z=ΔH）
                new[] { len * 0.35, 0.0,  0.0 },                                          // 谷底
                new[] { len * 0.65, 0.0,  0.0 },                                          // 上升起点（z=0）
                new[] { len * 0.80, drop, 0.0 },                                          // 出斜管末端（z=ΔH）
                new[] { len,        drop, 0.0 }                                           // 出口（下游液面 z=ΔH）
            },
            new[]
            {
                new[] { len * 0.35, ti, 0.0 },                                            // 谷底管壁底筋（沿直段）
                new[] { len * 0.65, ti, 0.0 }                                             // 筑起管壁底筋（沿直段）
            },
            new[] { $"V={v:0.##}m/s", $"ΔH需={ht:0.##}m", ringFin.Layout.Spec, bst.Stirrup.Spec });

        // The overall section width is the outer diameter D + 2·wall.
        object[] drawSec = DrawOpsBuilder.SectionRebarDetail("倒虹吸截面", d + 2 * ti, ti,
            new[] { ringFin.Layout.Spec, bst.Stirrup.Spec, $"N={hoopForce:0.#}kN/m" },
            ringFin.Layout.Spec, ringFin.Layout.Spec, bst.Stirrup.Spec);

        // DrawOps holds the profile sketch ops first, then the section detail ops.
        return new Result(v, hf, hj, ht, okH, hoopForce, ringFin, bst.Stirrup, rep,
            drawName.Concat(drawSec).ToArray());
    }

    /// <summary>默认计算（典型有压倒虹吸）。</summary>
    public Result ComputeTypical() => Compute(new Input());

    /// <summary>转为 IPC DTO。</summary>
    public object ToIpc(Result r) => new
    {
        method = "inverted-siphon",
        velocity = Round(r.Velocity), frictionLoss = Round(r.FrictionLoss),
        localLoss = Round(r.LocalLoss), headRequired = Round(r.HeadRequired),
        headOk = r.HeadOk, hoopForce = Round(r.HoopForce),
        ringSpec = r.Ring.Layout.Spec, stirrupSpec = r.Stirrup.Spec,
        reportText = r.ReportText, drawOps = r.DrawOps
    };

    private static double RequirePositive(double v, string name)
    {
        if (v <= 0)
        {
            throw new ArgumentOutOfRangeException(name, "须为正。");
        }

        return v;
    }

    /// <summary>倒虹吸输入。</summary>
    /// <param name="Discharge">设计流量 Q（m³/s，缺省 8）。</param>
    /// <param name="Diameter">圆管内径 D（m，缺省 1.8）。</param>
    /// <param name="Length">管长 L（m，缺省 80）。</param>
    /// <param name="Drop">上下游可用落差 ΔH（m，缺省 3.5）。</param>
    /// <param name="ManningN">Manning 糙率 n（缺省 0.014，有压钢筋混凝土管）。</param>
    /// <param name="InletK">进口局部损失系数 ζj（缺省 0.5，边缘凸出进口）。</param>
    /// <param name="OutletK">出口局部损失系数 ζc（缺省 1.0，淹没出流）。</param>
    /// <param name="BendCount">弯头个数（缺省 2）。</param>
    /// <param name="BendK">单个弯头局部损失系数 ζb（缺省 0.3）。</param>
    /// <param name="Cover">管顶覆土 m（缺省 2）。</param>
    /// <param name="Wall">管壁厚（m，缺省 0.18）。</param>
    public sealed record Input(
        double Discharge = 8.0, double Diameter = 1.8, double Length = 80.0, double Drop = 3.5,
        double ManningN = 0.014, double InletK = 0.5, double OutletK = 1.0, int BendCount = 2,
        double BendK = 0.3, double Cover = 2.0, double Wall = 0.18);

    /// <summary>倒虹吸结果。</summary>
    /// <param name="Velocity">管内流速 V（m/s）。</param>
    /// <param name="FrictionLoss">沿程水头损失 hf（m）。</param>
    /// <param name="LocalLoss">局部水头损失 hj（m）。</param>
    /// <param name="HeadRequired">总水头损失 hf+hj（m）。</param>
    /// <param name="HeadOk">可用落差 ΔH ≥ 总损失。</param>
    /// <param name="HoopForce">管壁环向通用内力 N（kN/m）。</param>
    /// <param name="Ring">管壁环向配筋。</param>
    /// <param name="Stirrup">管壁箍筋（弯剪扭）。</param>
    /// <param name="ReportText">计算书（IPC ReportText）。</param>
    /// <param name="DrawOps">绘图指令（侧面布筋示意 + 截面配筋详图）。</param>
    public sealed record Result(
        double Velocity, double FrictionLoss, double LocalLoss, double HeadRequired, bool HeadOk,
        double HoopForce, MemberRebar Ring, StirrupLayout Stirrup,
        string ReportText, object[] DrawOps);
}
