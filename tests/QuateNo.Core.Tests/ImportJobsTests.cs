/*
 * Runs the import paths the desktop windows use. A nine-column CSV and other workbooks are parsed
 * into canal section rows and stored against a project, then turned into batch section jobs or
 * vertical-section data; in two tests these are sent to a CAD host whose replies are checked.
 * Setup gives each test its own facade, a project, two uniquely named GQ templates (one
 * trapezoidal, one rectangular) and a CSV. In that CSV the first two rows name the first template
 * and the third names the second. Tests that talk to CAD first make sure the IPC host is running.
 */
using System.Text.Json;
using QuateNo.Core.Models;
using QuateNo.Core.Services;
using QuateNo.Core.Services.Canal;
using QuateNo.Core.Services.Excel;

namespace QuateNo.Core.Tests;

/// <summary>Excel import and the section/vertical windows, through the core calls those windows make.</summary>
public class ImportJobsTests
{
    /// <summary>
    /// Writes three data rows at chainages 0, 50 and 100 under a fixed header, using a random file
    /// name in the run's temporary profile. The design inverts 100.0, 99.8, 99.6 and original
    /// inverts 101.2, 101.0, 100.9 are what later assertions expect.
    /// </summary>
    private static string WriteNamedCsv(string template, string other)
    {
        var path = Path.Combine(TestProfile.Root, Guid.NewGuid().ToString("N") + ".csv");
        File.WriteAllText(path,
            "测量桩号,设计桩号,原始渠底高程,设计渠底高程,地面类型,数据模板名称,左边距,右边距,备注\n" +
            $"0+000,0+000,101.2,100.0,土,{template},1,1,\n" +
            $"0+050,0+050,101.0,99.8,土,{template},1,1,\n" +
            $"0+100,0+100,100.9,99.6,土,{other},1,1,\n");
        return path;
    }

    private static (AppFacade Facade, LsProject Project, string File) Setup()
    {
        var facade = new AppFacade();
        // A GUID fragment keeps the template name unique, because every test shares one profile
        // and its stored templates.
        var template = "梯形-" + Guid.NewGuid().ToString("N")[..8];
        facade.Templates.Insert(new LsTemplate { Module = "GQ", TemplateName = template, ParameterJson = "{\"bottomWidth\":3,\"depth\":2,\"sideSlope\":1.5}" });
        facade.Templates.Insert(new LsTemplate { Module = "GQ", TemplateName = template + "-矩", ParameterType = "CanalRectangular", ParameterJson = "{\"bottomWidth\":1.2,\"depth\":1}" });
        var project = new LsProject { ProjectName = "导入" };
        project.Id = facade.Projects.Insert(project);
        // The facade is returned undisposed; each caller owns it and disposes it with await using.
        return (facade, project, WriteNamedCsv(template, template + "-矩"));
    }

    [Fact]
    public async Task ExcelImport_SendsSectionJobsAndTheImportedVerticalSection()
    {
        ChildProcesses.EnsureIpcHost();
        var (facade, project, file) = Setup();
        await using var _ = facade;
        // MainWindow.ExcelImport_Click
        var canalRows = facade.ExcelImport.ParseFileToRows(file);
        foreach (var row in await facade.ExcelImport.ImportFileAsync(file, project.Id))
            facade.Sections.Insert(row);
        facade.ExcelImport.EnsureTemplatesExist(canalRows, facade.Templates.GetAll("GQ").Select(t => t.TemplateName));
        var jobs = facade.CanalBatch.Build(canalRows, facade.Templates.GetAll("GQ"), null, null, facade.GbntTypes.GetCrossScale());
        // Each job reaches CAD with its own template's dimensions.
        var replies = await ChildProcesses.RecordCadRepliesAsync(async () =>
        {
            Assert.True(await facade.ConnectCadAsync(5000));
            Assert.Equal(3, await facade.SendCanalJobsAsync(jobs));
        });
        // Replies come back in row order: the two trapezoid rows at width 3 and depth 2, then the
        // rectangular row at 1.2 by 1.
        Assert.Equal(new[] { 3.0, 3, 1.2 }, replies.Select(r => r.GetProperty("data").GetProperty("bottomWidth").GetDouble()));
        Assert.Equal(new[] { 2.0, 2, 1 }, replies.Select(r => r.GetProperty("data").GetProperty("depth").GetDouble()));
        // After the recorded exchange, the host is ensured again and the IPC client reconnected
        // before the next send.
        ChildProcesses.EnsureIpcHost();
        Assert.True(await facade.Ipc.ConnectAsync(5000));

        var vertParams = facade.VerticalSection.BuildIpcParams(project.Id, facade.VerticalSection.Compute(
            canalRows.Select(r => (r.DesignChainage, r.DesignInvert, r.OriginalInvert)).ToList()));
        using var vertDoc = JsonDocument.Parse(JsonSerializer.Serialize(vertParams));
        using var reply = await facade.SendComputedToCadAsync("LS_CANAL_VERTICAL_SECTION", vertDoc.RootElement);

        Assert.True(reply.RootElement.GetProperty("ok").GetBoolean(), reply.RootElement.GetRawText());
        var points = reply.RootElement.GetProperty("data").GetProperty("chainagePoints").EnumerateArray().ToList();
        Assert.Equal(100.0, points[^1].GetProperty("chainage").GetDouble());
        Assert.Equal(99.6, points[^1].GetProperty("invertElev").GetDouble(), 6);
        // Ground at chainage 50 is that row's original invert, 101.0.
        Assert.Equal(101.0, points.Single(p => p.GetProperty("chainage").GetDouble() == 50).GetProperty("groundElev").GetDouble(), 6);
    }

    [Fact]
    public async Task VerticalSlopeImportAndExport_KeepsEachNamedRowsChainageAndInverts_AndCadLeavesTheUsersFile()
    {
        ChildProcesses.EnsureIpcHost();
        var (facade, project, file) = Setup();
        await using var _ = facade;
        // VerticalSlopeWindow.Import_Click reads each stored row back.
        var stored = await facade.ExcelImport.ImportFileAsync(file, project.Id);
        // TryFromDbRow turns each stored row back into a parsed row; the null-forgiving operator
        // asserts that every row converts.
        var nodes = stored.Select(r => CanalExcelImportService.TryFromDbRow(r)!).ToList();

        Assert.Equal(new[] { 0.0, 50, 100 }, nodes.Select(n => n.DesignChainage));
        Assert.Equal(new[] { 100.0, 99.8, 99.6 }, nodes.Select(n => n.DesignInvert));
        Assert.Equal(101.0, nodes[1].OriginalInvert);

        // Interp_Click fills a blank design chainage along the survey chainage, and keeps the ground
        // level and invert a row already has.
        var gaps = facade.VerticalSlope.InterpolateEmptyDesign(new CanalVerticalSlopeService.SlopeNode[]
        {
            new(0, 0, 100, 99, false), new(10, double.NaN, double.NaN, double.NaN, false),
            new(40, double.NaN, 101.5, 98.2, false), new(100, 100, 102, 98, false),
        });
        // Rows 0 and 100 are the only ones with a design chainage, so they anchor the fill. Row 10
        // lies 10/100 of the way along, giving design chainage 10, invert 99 + 0.1 x (98 - 99) =
        // 98.9 and ground 100 + 0.1 x 2 = 100.2.
        Assert.Equal((10.0, 98.9, 100.2), (gaps[1].DesignChainage, Math.Round(gaps[1].DesignInvert, 9), Math.Round(gaps[1].GroundElev, 9)));
        // Row 40 gets design chainage 40 the same way, but keeps its own ground 101.5 and invert
        // 98.2.
        Assert.Equal((40.0, 98.2, 101.5), (gaps[2].DesignChainage, gaps[2].DesignInvert, gaps[2].GroundElev));

        // VerticalSlopeWindow.Export_Click writes the user's file, then tells a connected CAD.
        var slopeNodes = nodes.Select(d => new CanalVerticalSlopeService.SlopeNode(d.SurveyChainage, d.DesignChainage, d.OriginalInvert, d.DesignInvert, false, "")).ToList();
        var userFile = Path.ChangeExtension(file, ".export.csv");
        File.WriteAllText(userFile, facade.VerticalSlope.ExportToCsv(slopeNodes));
        var written = File.ReadAllText(userFile);
        Assert.True(await facade.ConnectCadAsync(5000));
        using var reply = await facade.Ipc.SendCommandAsync("LS_CANAL_VERTICAL_SECTION", new { action = "export", chainagePoints = slopeNodes.Select(n => new { chainage = n.DesignChainage, invert = n.DesignInvert, ground = n.GroundElev }).ToList() });
        // CAD's reply names a file of its own that exists, and the next check confirms the user's
        // export was not rewritten.
        Assert.True(File.Exists(reply.RootElement.GetProperty("data").GetProperty("filePath").GetString()));
        Assert.Equal(written, File.ReadAllText(userFile));
    }

    [Fact]
    public async Task SectionRowWindow_PreviewsNamedAndTwoColumnRows_AndBatchBuildsTheNamedOnes()
    {
        var (facade, project, file) = Setup();
        await using var _ = facade;
        var twoColumn = Path.ChangeExtension(file, ".two.csv");
        // A two-column file holds only chainage and elevation, so these rows name no template.
        File.WriteAllText(twoColumn, "桩号,高程\n0+150,99.4\n0+200,99.2\n");
        // The legacy binary workbook holds 桩号,高程 rows 0+300 98.9 and 0+350 98.7.
        foreach (var path in new[] { file, twoColumn, Path.Combine(AppContext.BaseDirectory, "data", "legacy.xls") })
            foreach (var row in await facade.ExcelImport.ImportFileAsync(path, project.Id))
                facade.Sections.Insert(row);

        // SectionRowWindow reads each stored row back as the import does.
        var rows = facade.Sections.GetByProjectId(project.Id).OrderBy(r => r.RowIndex)
            .Select(CanalExcelImportService.TryFromDbRow).ToList();
        // Unlike the first test, this keys on survey chainage; for the named CSV rows survey and
        // design chainages match.
        var vertical = facade.VerticalSection.Compute(rows.Select(r => (r!.SurveyChainage, r.DesignInvert, r.OriginalInvert)).ToList());

        Assert.Equal(new CanalVerticalSectionService.VerticalPoint(50, 99.8, 101.0), vertical.Single(v => v.Chainage == 50));
        // A two-column row has one elevation, which serves as both invert and ground: 99.2 at
        // chainage 200.
        Assert.Equal(new CanalVerticalSectionService.VerticalPoint(200, 99.2, 99.2), vertical.Single(v => v.Chainage == 200));
        Assert.Equal(new CanalVerticalSectionService.VerticalPoint(350, 98.7, 98.7), vertical.Single(v => v.Chainage == 350));
        // BatchSection_Click builds the rows that name a template.
        var named = rows.Where(r => !string.IsNullOrWhiteSpace(r!.TemplateName)).Select(r => r!).ToList();
        // Only the three rows of the named CSV carry a template, so the two-column and legacy rows
        // are left out.
        Assert.Equal(3, facade.CanalBatch.Build(named, facade.Templates.GetAll("GQ")).Count);

        // A U-channel template keeps its width under innerWidth, and is built that wide.
        var uTemplates = new[] { "{\"innerWidth\":0.8,\"depth\":0.6}", "{\"bottomWidth\":0.8,\"depth\":0.6}" }
            .Select((json, i) => new LsTemplate { TemplateName = "U" + i, ParameterType = "CanalUChannel", ParameterJson = json }).ToList();
        var uJobs = facade.CanalBatch.Build(uTemplates.Select((t, i) => new CanalSectionRow { RowIndex = i, TemplateName = t.TemplateName, DesignInvert = 100, OriginalInvert = 101 }).ToList(), uTemplates);
        // Equal profiles show that an innerWidth of 0.8 builds the same section as a bottomWidth
        // of 0.8.
        Assert.Equal(uJobs[1].Profile, uJobs[0].Profile);
    }

    [Fact]
    public async Task GbntPlotSplit_SavedPartsKeepTheirRings()
    {
        await using var facade = new AppFacade();
        var plot = new LsGbntPlot { Name = "田块", SaveData = "{\"boundary\":[[0,0],[100,0],[100,50],[0,50]],\"canals\":[[[50,-5],[50,55]]]}" };
        plot.Id = facade.GbntPlots.Insert(plot);
        // The canal line runs past the boundary at both ends, so it cuts the 100 x 50 plot into
        // two parts.
        var parts = facade.GbntSplit.SplitPlot(plot.SaveData);
        Assert.Equal(2, parts.Count);

        // GbntPlotWindow.Split_Click writes the parts back.
        plot.SaveData = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["parts"] = parts.Select(p => new { p.Index, p.Area, ring = p.Ring?.Select(pt => new[] { pt.x, pt.y }) }).ToList()
        });
        facade.GbntPlots.Update(plot);

        var stored = JsonDocument.Parse(facade.GbntPlots.GetAll().Single(x => x.Id == plot.Id).SaveData!).RootElement;
        var rings = stored.GetProperty("parts").EnumerateArray().Select(x => x.GetProperty("ring").EnumerateArray()
            .Select(pt => (X: pt[0].GetDouble(), Y: pt[1].GetDouble())).ToList()).ToList();
        // Each saved ring spans its part: the left half and the right half of the 100 x 50 plot.
        Assert.Equal(2, rings.Count);
        // Each half is 50 x 50 = 2500, so a bounding area above 1000 rules out a degenerate ring
        // after the round trip through SaveData.
        Assert.All(rings, r => Assert.True((r.Max(pt => pt.X) - r.Min(pt => pt.X)) * (r.Max(pt => pt.Y) - r.Min(pt => pt.Y)) > 1000));
        Assert.True(rings[0].Max(pt => pt.X) < 50 && rings[1].Min(pt => pt.X) > 50);
    }
}
