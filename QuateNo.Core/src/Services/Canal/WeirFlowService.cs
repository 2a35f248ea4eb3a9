/*
 * Computes sluice discharge two ways from one set of positive inputs: broad-crested weir flow and
 * gate orifice flow, both over the same breadth. Compute validates each input, evaluates both
 * formulas, labels the regime by comparing gate opening with orifice head, and builds a report
 * string and a sketch outline; ToIpc then rounds both discharges for the payload.
 */
using QuateNo.Core.Drawing;
using QuateNo.Core.Services.Rc;

namespace QuateNo.Core.Services.Canal;

/// <summary>
/// 水闸/堰流计算书。
/// 宽顶堰 Qw=m·b·√(2g)·H^{1.5}（自由出流式近似）；闸孔孔流 Qo=μ·a·b·√(2g·H0)。
/// </summary>
public sealed class WeirFlowService
{
    public const double Gravity = 9.81;

    public sealed record Input(
        double Breadth = 8.0, double Head = 1.2, double DischargeCoeff = 0.42,
        double GateOpening = 0.8, double OrificeHead = 2.0, double OrificeCoeff = 0.6);

    public sealed record Result(
        double WeirDischarge, double OrificeDischarge, string Regime,
        string ReportText, object[] DrawOps);

    public Result Compute(Input? input = null)
    {
        input ??= new Input();
        var b = RequirePositive(input.Breadth, nameof(input.Breadth));
        var H = RequirePositive(input.Head, nameof(input.Head));
        var m = RequirePositive(input.DischargeCoeff, nameof(input.DischargeCoeff));
        var a = RequirePositive(input.GateOpening, nameof(input.GateOpening));
        var H0 = RequirePositive(input.OrificeHead, nameof(input.OrificeHead));
        var mu = RequirePositive(input.OrificeCoeff, nameof(input.OrificeCoeff));

        // With the defaults: 0.42·8·√19.62·1.2^1.5 ≈ 3.36·4.429·1.315 ≈ 19.56 m³/s.
        var qw = m * b * Math.Sqrt(2 * Gravity) * Math.Pow(H, 1.5);
        // With the defaults: 0.6·0.8·8·√(2·9.81·2) ≈ 3.84·6.264 ≈ 24.05 m³/s.
        var qo = mu * a * b * Math.Sqrt(2 * Gravity * H0);
        // Orifice flow is chosen while the opening stays below 0.65·H0; with the defaults 0.8 <
        // 1.3, so it is orifice flow.
        var regime = a < 0.65 * H0 ? "闸孔孔流" : "堰流为主";

        var report =
            $"闸堰流量计算书（堰流 + 孔流，非远盛水力内核）\n" +
            $"堰宽 b={b:0.###} m，堰上水头 H={H:0.###} m，m={m:0.###}，Qw={qw:0.###} m³/s\n" +
            $"开度 a={a:0.###} m，孔流水头 {H0:0.###} m，μ={mu:0.###}，Qo={qo:0.###} m³/s，{regime}";

        // The outline is a closed b×H rectangle (first point repeated), with a second line marking
        // the water surface at height H.
        var drawOps = DrawOpsBuilder.StructureRebarSketch(
            "闸堰流量",
            new[] { new[] { 0.0, 0, 0 }, new[] { b, 0, 0 }, new[] { b, H, 0 }, new[] { 0.0, H, 0 }, new[] { 0.0, 0, 0 } },
            new[] { new[] { 0.0, H, 0 }, new[] { b, H, 0 } },
            new[] { $"Qw={qw:0.#}m³/s", $"Qo={qo:0.#}m³/s", regime });

        return new Result(qw, qo, regime, report, drawOps);
    }

    public Result ComputeTypical() => Compute();

    /// <summary>IPC 载荷。</summary>
    public object ToIpc(Result r) => new
    {
        method = "weir-orifice",
        weirDischarge = RcFlexure.Round(r.WeirDischarge),
        orificeDischarge = RcFlexure.Round(r.OrificeDischarge),
        regime = r.Regime,
        reportText = r.ReportText,
        drawOps = r.DrawOps,
    };

    private static double RequirePositive(double v, string name)
    {
        if (v <= 0) throw new ArgumentOutOfRangeException(name, "须为正。");
        return v;
    }
}
