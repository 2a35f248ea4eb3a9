using System.Text.Json;
using QuateNo.Core.Services;
using QuateNo.Core.Services.Bridge;
using QuateNo.Core.Services.Canal;
using QuateNo.Core.Services.Gate;
using QuateNo.Core.Services.Gbnt;
using QuateNo.Core.Services.Geo;
using QuateNo.Core.Services.Pipeline;
using QuateNo.Core.Services.Rc;
using QuateNo.Core.Services.Struct;

namespace QuateNo.Core.Tests;

/// <summary>The engineering rules the workbench's GEO/YST calculations rest on, checked against hand results.</summary>
public class CalcRulesTests
{
    [Fact]
    public async Task SlopeMethods_WithoutFrictionAllGiveTheOrdinaryMethodsFactor()
    {
        // With φ = 0, Bishop and Spencer reduce to c·Σl / ΣW·sinα, the ordinary method.
        await using var facade = new AppFacade();
        double Fs(string method)
        {
            using var p = JsonDocument.Parse($"{{\"method\":\"{method}\",\"cohesion\":15,\"frictionAngle\":0}}");
            return JsonSerializer.SerializeToElement(facade.ComputeGeoYst("LS_GEO_SLOPE_STABILITY", p.RootElement)).GetProperty("fs").GetDouble();
        }
        Assert.Equal(Fs("fellenius"), Fs("bishop"), 3);
        Assert.Equal(Fs("fellenius"), Fs("spencer"), 3);
    }

    [Fact]
    public void GravityStructures_MomentsAboutTheToe()
    {
        // Equal water on both sides: uplift γw·hu·bf·l acts at bf/2 and the resultant stays central.
        var gate = new GateStructureService().Compute(new GateStructureService.Input(4, 3, 2, DownstreamDepth: 2));
        double g = 5.6 * 10 * 0.8 * 24 + 2 * 0.8 * 10 * 3 * 24, u = 9.81 * 2 * 5.6 * 10;
        Assert.Equal(g / u, gate.OverturnFs, 6);
        Assert.Equal((g - u) / 56, gate.SigmaMax, 6);
        Assert.Equal((g - u) / 56, gate.SigmaMin, 6);

        // Typical dam: resultant (MR − MS)/V = 9.376 m from the toe, e = 1.624 m inside B/6.
        var dam = new GravityDamService().ComputeTypical();
        Assert.True(dam.BearingOk);
        Assert.Equal(584.44, dam.SigmaMax, 1);

        var walls = new RetainingWallCalcService();
        // Surcharge q·Ka·H acts at H/2: 85.05 / (125 + 16.667·2.5).
        Assert.Equal(85.05 / (125 + 10 * 5 / 3.0 * 2.5), walls.Compute(new RetainingWallCalcService.Input(5, 0.45, 1.8, Surcharge: 10)).OverturnFs, 6);
        // Earth pressure over the stem and the 0.4 m slab: ½·18·4.4²/3.
        Assert.Equal(58.08, walls.ComputeCantilever().ActiveForce, 6);
        // Panel 32.4 + base 52.272 + heel soil 544.32 + rib 46.08·2.1, over ½·18·6.4²/3·6.4/3.
        Assert.Equal(725.76 / 262.144, walls.ComputeCounterfort().OverturnFs, 6);
    }

    [Fact]
    public void PilesPipesAndFrames_FollowTheirFormulas()
    {
        var pile = new BoredPileService().ComputeTypical();
        // Characteristic shaft and tip values sum to the design capacity.
        Assert.Equal(0.8 * (40 * Math.PI * 0.8 * 18 + 1800 * Math.PI * 0.64 / 4), pile.Design, 6);
        // Free-head long pile: y0 = 2.441·H / (EI·α³).
        var ei = 3.0e7 * Math.PI * Math.Pow(0.8, 4) / 64;
        Assert.Equal(2.441 * 80 / (ei * Math.Pow(8000 * 1.53 / ei, 0.6)), pile.GroundDisplacement, 9);

        var pipes = new MunicipalPipeService();
        var positive = pipes.Compute(new MunicipalPipeService.Input(Projection: "positive"));
        Assert.Equal(positive.LoadCoeff * 18 * 0.8 * 0.8, positive.EarthLoad, 6);
        // Wall inertia per metre, t³/12.
        Assert.Equal(800000 * 0.02 * 0.02 * 0.02 / 12, pipes.ComputeIowa().FlexuralStiffness, 9);

        // Midspan deflection of the fixed portal beam lies between qL⁴/384EI and 5qL⁴/384EI.
        var fixedEnd = 20 * 1e4 / (384 * 30e6 * 0.3 * 0.125 / 12);
        var frame = new FrameFemService().ComputeTypical();
        Assert.InRange(frame.ApexDeflection, fixedEnd, 5 * fixedEnd);
    }

    [Fact]
    public void Rebar_LayoutsKeepSpacingAndAreaAndWeighTheirOwnLength()
    {
        // 300 mm² over 1 m: four Φ12 at 250, not two Φ25 at 500.
        var few = RcFlexure.Layout(300e-6, 1.0);
        Assert.Equal((12, 250.0), (few.DiaMm, few.SpacingMm));
        var dense = RcFlexure.StirrupFromAsv(3000e-6, 1.0);
        Assert.True(dense.AsvPerMmm2 >= 3000 && dense.SpacingMm >= 80, dense.Spec);

        var slab = new SlabBridgeService().Compute().Slab;
        Assert.Equal(slab.Layout.AsProvMm2 * 1e-6 * 8 * RcFlexure.SteelDensityKgM3, slab.WeightKg, 6);
    }

    [Fact]
    public void Hydraulics_WallsDropsAndCrest()
    {
        var rect = new[] { new WaterSurfaceProfileService.OffsetPoint(0, 2), new(0, 0), new(3, 0), new(3, 2) };
        Assert.Equal(5.0, WaterSurfaceProfileService.SectionHydraulics(rect, 1).Wetted, 9);
        Assert.Equal(5.0, WaterSurfaceProfileService.CompoundHydraulics(rect, 1).Wetted, 9);

        var dissipation = new EnergyDissipationService();
        var low = dissipation.Compute(0.6, 6, dropHeight: 2).Drop;
        var high = dissipation.Compute(0.6, 6, dropHeight: 4).Drop;
        Assert.True(high.Y2 > low.Y2 && low.Y2 > low.Yc, $"{low.Y2} {high.Y2}");

        Assert.All(new OgeeWeirService().ComputeTypical().Profile, pt => Assert.True(pt.Y <= 1e-12, pt.ToString()));
    }

    [Fact]
    public void TunnelOutlines_Close()
    {
        var tunnels = new TunnelLiningService();
        foreach (var kind in new[] { "horseshoe", "inclinedHorseshoe", "flatBottomHorseshoe", "cityGate", "straightWallArch", "curvedWallArch" })
        {
            var outer = JsonSerializer.SerializeToElement(tunnels.Compute(new TunnelLiningService.Input(3, SectionType: kind)).DrawOps[0]).GetProperty("points");
            Assert.Equal(outer[0].GetRawText(), outer[outer.GetArrayLength() - 1].GetRawText());
        }
    }

    [Fact]
    public async Task GbntEarthworkGrid_GroundAboveDesignIsCut()
    {
        await using var facade = new AppFacade();
        var r = facade.GbntEarthwork.ComputeGrid(new[] { (Design: 99.6, Existing: 100.0) }, 25);
        Assert.Equal((10.0, 0.0), (Math.Round(r.CutVolume, 9), r.FillVolume));
    }
}
