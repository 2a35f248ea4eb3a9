/*
 * Linearly interpolates an elevation between two chainage/elevation points; a wrapper supplies
 * default sample points.
 */
namespace QuateNo.Core.Services.Common;

/// <summary>横断面插值。</summary>
public sealed class CrossSectionInterpService
{
    public object Interpolate(string module, double chainageA, double elevA, double chainageB, double elevB, double targetChainage)
    {
        // If the chainages coincide the fraction would divide by zero, so elevA is returned
        // unrounded and flagged as not interpolated.
        if (Math.Abs(chainageB - chainageA) < 1e-9)
        {
            return new { status = "ok", module, chainage = targetChainage, elevation = elevA, interpolated = false, chainageA, elevA, chainageB, elevB };
        }

        // The fraction is clamped, so targets outside A–B get the nearer endpoint; A=0/100,
        // B=1000/98 and target 250 give t=0.25 and elevation 99.5.
        var t = Math.Clamp((targetChainage - chainageA) / (chainageB - chainageA), 0.0, 1.0);
        var e = elevA + t * (elevB - elevA);
        return new { status = "ok", module, chainage = targetChainage, elevation = Math.Round(e, 4), interpolated = true, chainageA, elevA, chainageB, elevB, targetChainage };
    }

    public object BuildInterpResult(string module, double chainageA = 0, double elevA = 100, double chainageB = 1000, double elevB = 98, double targetChainage = 500)
        => Interpolate(module, chainageA, elevA, chainageB, elevB, targetChainage);
}
