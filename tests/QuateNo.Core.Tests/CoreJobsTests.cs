/*
 * Exercises the core facade without CAD. Template and project rows go through insert,
 * module-filtered listing, update and delete, and the geotechnical and hydraulic calculators run
 * from the workbench catalogue's defaults and from hand-written JSON. Each test opens its own
 * AppFacade and disposes it with await using. All tests share the temporary profile set up by
 * TestProfile, so template names are made unique with a GUID.
 */
using System.Text.Json;
using QuateNo.Core.Models;
using QuateNo.Core.Services;

namespace QuateNo.Core.Tests;

public class CoreJobsTests
{
    [Fact]
    public async Task Templates_InsertListByModuleAndUpdate()
    {
        await using var facade = new AppFacade();
        var name = "T-" + Guid.NewGuid().ToString("N");
        var t = new LsTemplate { Module = "HD", TemplateName = name, ParameterJson = "{\"bottomWidth\":3}", DirtyFlag = 1 };
        // Insert returns the new row id, which is written back so the later update and lookups
        // target the same row.
        t.Id = facade.Templates.Insert(t);

        Assert.Contains(facade.GetTemplates("HD"), x => x.Id == t.Id);
        // The same row must not appear under another module, so the listing filters by Module
        // rather than returning everything.
        Assert.DoesNotContain(facade.GetTemplates("GQ"), x => x.Id == t.Id);

        t.ParameterJson = "{\"bottomWidth\":4}";
        facade.Templates.Update(t);
        var stored = facade.Templates.GetById(t.Id)!;
        Assert.Equal("{\"bottomWidth\":4}", stored.ParameterJson);
        // Update must keep the DirtyFlag the object carries, here still 1.
        Assert.Equal(1, stored.DirtyFlag);
    }

    [Fact]
    public async Task Projects_InsertUpdateDelete()
    {
        await using var facade = new AppFacade();
        var p = new LsProject { ProjectName = "P1", Type = "GQ", DirtyFlag = 1 };
        p.Id = facade.Projects.Insert(p);
        // CreateDate is never set on the object, so a non-empty stored value shows that the insert
        // fills it.
        Assert.False(string.IsNullOrEmpty(facade.Projects.GetById(p.Id)!.CreateDate));

        p.ProjectName = "P1-renamed";
        facade.Projects.Update(p);
        Assert.Equal("P1-renamed", facade.Projects.GetById(p.Id)!.ProjectName);

        facade.Projects.Delete(p.Id);
        Assert.Null(facade.Projects.GetById(p.Id));
    }

    [Fact]
    public async Task GeoAndYstCalculations_FromWorkbenchCatalog()
    {
        await using var facade = new AppFacade();
        var geo = facade.CalcModules.First(m => m.CommandName == "LS_GEO_SLOPE_STABILITY");
        using var geoParams = JsonDocument.Parse(geo.DefaultParams);
        // The result object is serialized to a JsonElement so its properties can be read by name
        // whatever its runtime type.
        var slope = JsonSerializer.SerializeToElement(facade.ComputeGeoYst(geo.CommandName, geoParams.RootElement));
        Assert.True(slope.GetProperty("fs").GetDouble() > 0);
        Assert.Contains("安全系数", CadSend.ExtractReportText(facade.ComputeGeoYst(geo.CommandName, geoParams.RootElement)));

        using var frame = JsonDocument.Parse("{\"span\":10,\"height\":5,\"udl\":20,\"subgradeK\":20000,\"footingWidth\":1.5}");
        var efr = JsonSerializer.SerializeToElement(facade.ComputeGeoYst("LS_YST_ELASTIC_FOUNDATION_FRAME", frame.RootElement));
        Assert.True(efr.GetProperty("beamMomentKnm").GetDouble() > 0);
        Assert.True(efr.GetProperty("settlementLeftM").GetDouble() > 0);

        // Reservoir capacity up to the peak level, the area there interpolated: 104 -> 38000, 105 -> 65750.
        foreach (var (peak, capacity) in new[] { (104, 38000.0), (105, 65750.0) })
        {
            using var level = JsonDocument.Parse($"{{\"peakElevation\":{peak}}}");
            Assert.Equal(capacity, JsonSerializer.SerializeToElement(facade.ComputeGeoYst("LS_YST_RESERVOIR", level.RootElement)).GetProperty("capacity").GetDouble(), 6);
        }

        using var bad = JsonDocument.Parse("{\"span\":-10}");
        // A negative span is rejected by throwing, not by returning an error result.
        Assert.Throws<ArgumentOutOfRangeException>(() => facade.ComputeGeoYst("LS_YST_FRAME_FEM", bad.RootElement));
    }
}
