/*
 * Estimates the deep-sliding factor of safety for a gravity dam resting on an inclined rock wedge.
 * Compute first runs GravityDamService on the same geometry to get the dam's weight, height,
 * hydrostatic force and base sliding factor. It then adds a triangular foundation wedge below the
 * base and evaluates one inclined plane. The Result carries the numbers, a text report and sketch
 * operations, and ToIpc turns it into an anonymous object for transfer.
 */
using QuateNo.Core.Drawing;
using QuateNo.Core.Services.Rc;

namespace QuateNo.Core.Services.Geo;

/// <summary>坝基/坝体深层滑动双滑楔简化。</summary>
public sealed class DamDeepSlideService
{
    /// <summary>
    /// A single dam calculator is held per instance, and every Compute call takes its dam-body
    /// values from it.
    /// </summary>
    private readonly GravityDamService _dam = new();

    public sealed record Input(
        double Height = 30,
        double CrestWidth = 5,
        double BaseWidth = 22,
        double DeepAngleDeg = 18,
        double Cohesion = 80,
        double FrictionDeg = 32,
        double RockUnitWeight = 24);

    public sealed record Result(
        double DeepFs,
        double PlaneLength,
        double WedgeWeight,
        double DamSlideFs,
        string ReportText,
        object[] DrawOps);

    public Result Compute(Input? input = null)
    {
        input ??= new Input();
        var dam = _dam.Compute(new GravityDamService.Input(input.Height, input.CrestWidth, input.BaseWidth, 24, 9.81, 0.25, 0.70));
        // Height comes from the dam result rather than directly from the input, so the report and
        // the sketch show the dam service's value.
        var h = dam.Height;
        var b = RequirePositive(input.BaseWidth, nameof(input.BaseWidth));
        // The angle is clamped to 5–45° and friction to 5–50°, but the report and labels print the
        // unclamped input values.
        var delta = Math.Clamp(input.DeepAngleDeg, 5, 45) * Math.PI / 180.0;
        var c = Math.Max(0, input.Cohesion);
        var phi = Math.Clamp(input.FrictionDeg, 5, 50) * Math.PI / 180.0;
        var gamma = RequirePositive(input.RockUnitWeight, nameof(input.RockUnitWeight));

        // With the defaults B=22 m and δ=18°, L = 22/cos18° ≈ 23.13 m and the wedge weighs
        // 0.5·24·22·(22·tan18°) ≈ 1887 kN/m.
        var length = b / Math.Cos(delta);
        var wedge = 0.5 * gamma * b * (b * Math.Tan(delta));
        var totalWeight = dam.Weight + wedge;
        var driving = totalWeight * Math.Cos(delta);
        var normal = totalWeight * Math.Sin(delta) + dam.Hydrostatic * Math.Cos(delta);
        var resist = c * length + driving * Math.Tan(phi);
        // Fs = (c·L + W·cosδ·tanφ)/(W·sinδ + P·cosδ), where W includes the wedge and P is the
        // dam's hydrostatic force; a near-zero denominator gives infinity instead of a division.
        var deepFs = normal > 1e-9 ? resist / normal : double.PositiveInfinity;

        var report =
            "重力坝深层滑动计算书（双滑楔简化，非理正 ZhongLiBa FEM）\n" +
            $"H={h:0.###} m，B={b:0.###} m，滑面倾角 {input.DeepAngleDeg:0.###}°，L={length:0.###} m\n" +
            $"坝重 {dam.Weight:0.###} kN/m，地基楔 {wedge:0.###} kN/m，c={c:0.###} kPa，φ={input.FrictionDeg:0.###}°\n" +
            $"深层 Fs={deepFs:0.###}；坝基面抗滑 Fs={dam.SlideFs:0.###}（材料力学）";

        // The slip line runs from the heel at the origin down to depth B·tanδ under the toe, which
        // equals the wedge height used above.
        var tip = b * Math.Tan(delta);
        var drawOps = DrawOpsBuilder.StructureRebarSketch("深层滑动",
            new[] { new[] { 0.0, 0, 0 }, new[] { b, 0, 0 }, new[] { input.CrestWidth, h, 0 }, new[] { 0, h, 0 }, new[] { 0.0, 0, 0 } },
            new[] { new[] { 0.0, 0, 0 }, new[] { b, -tip, 0 } },
            new[] { $"Fs深={deepFs:0.##}", $"L={length:0.#}m", $"φ={input.FrictionDeg:0.#}°" });
        return new Result(deepFs, length, wedge, dam.SlideFs, report, drawOps);
    }

    public Result ComputeTypical() => Compute();

    public object ToIpc(Result r) => new
    {
        method = "dam-deep-slide",
        deepFs = RcFlexure.Round(r.DeepFs),
        planeLength = RcFlexure.Round(r.PlaneLength),
        wedgeWeight = RcFlexure.Round(r.WedgeWeight),
        damSlideFs = RcFlexure.Round(r.DamSlideFs),
        reportText = r.ReportText,
        drawOps = r.DrawOps
    };

    private static double RequirePositive(double v, string name)
    {
        // Zero is rejected as well as negative values.
        if (v <= 0)
            throw new ArgumentOutOfRangeException(name, "须为正。");
        return v;
    }
}
