/*
 * Calls IpcCommandHandler.HandleCommand directly, with no pipe or CAD process, to check how single
 * commands answer. The tests cover which request fields a command honours, how many draw
 * operations DrawOpsBuilder emits per command, and what the plot-split and earthwork replies
 * carry. They also cover which files the plane export and printer lookup touch, and which error
 * code a malformed request gets. Every call goes through Handle except the one expecting a
 * failure, because Handle asserts success.
 */
using System.Text.Json;
using QuateNo.Core.Drawing;
using QuateNo.Core.Ipc;

namespace QuateNo.Core.Tests;

/// <summary>Answering-side rules the CAD jobs rest on, through IpcCommandHandler as the host calls it.</summary>
public class DispatcherRulesTests
{
    /// <summary>
    /// Parses the request, calls the handler and parses its JSON reply. When ok is false it fails
    /// the test with the raw reply as the message; otherwise it returns only the data object.
    /// </summary>
    private static JsonElement Handle(string name, string json)
    {
        using var p = JsonDocument.Parse(json);
        var reply = JsonDocument.Parse(IpcCommandHandler.HandleCommand(name, p.RootElement, "t")).RootElement;
        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.GetRawText());
        return reply.GetProperty("data");
    }

    [Fact]
    public void LayerManage_NamesGivenInTheRequestWin()
    {
        var data = Handle("LS_LAYER_MANAGE", "{\"module\":\"GQ\",\"layerNames\":[\"A\",\"B\"]}");
        Assert.Equal(new[] { "A", "B" }, data.GetProperty("layerNames").EnumerateArray().Select(e => e.GetString()));
        // Without layerNames the command falls back to its own layer set, which for module GQ
        // counts four layers.
        Assert.Equal(4, Handle("LS_LAYER_MANAGE", "{\"module\":\"GQ\"}").GetProperty("layers").GetInt32());
    }

    [Fact]
    public void GbntDrawOps_ReachTheirOwnBranches()
    {
        using var p = JsonDocument.Parse("{\"slopeLineCount\":7,\"segmentCount\":2,\"sortedCount\":3}");
        using var links = JsonDocument.Parse("{\"linkedCount\":2}");
        // One draw operation per requested slope line: slopeLineCount 7 gives 7.
        Assert.Equal(7, DrawOpsBuilder.BuildForCommand("LS_GBNT_SLOPE_LINE", p.RootElement)!.Length);
        // three plots: a rectangle and a label each
        Assert.Equal(6, DrawOpsBuilder.BuildForCommand("LS_GBNT_PLOT_SORT", p.RootElement)!.Length);
        // two channels: a line and a label each
        Assert.Equal(4, DrawOpsBuilder.BuildForCommand("LS_GBNT_DESIGN_CHANNEL_PLOT", links.RootElement)!.Length);
    }

    [Fact]
    public void GbntPlotSplitAndEarthwork_AnswersCarryAndDrawWhatWasComputed()
    {
        // GbntPlotWindow.Split_Click sends the plot's savedata (boundary and canals kept) after the split.
        var split = Handle("LS_GBNT_PLOT_SPLIT", JsonSerializer.Serialize(new
        {
            savedata = "{\"boundary\":[[0,0],[100,0],[100,50],[0,50]],\"canals\":[[[50,-5],[50,55]]]}",
            targetCount = 2
        }));
        var rings = split.GetProperty("parts").EnumerateArray().Select(x => x.GetProperty("ring").EnumerateArray()
            .Select(pt => (pt[0].GetDouble(), pt[1].GetDouble())).ToList()).ToList();
        var outlines = split.GetProperty("drawOps").EnumerateArray().Select(o => o.GetProperty("points").EnumerateArray()
            .Select(pt => (pt[0].GetDouble(), pt[1].GetDouble())).ToList()).ToList();
        Assert.Equal(2, rings.Count);
        // The canal at x = 50 crosses the whole 100 x 50 boundary, so one part must lie wholly
        // left of it and the other wholly right.
        Assert.True(rings[0].Max(pt => pt.Item1) < 50 && rings[1].Min(pt => pt.Item1) > 50);
        // Only the leading points of each outline, as many as its ring holds, are compared with
        // the ring, so an outline may be longer than its ring.
        Assert.Equal(rings, outlines.Select(o => o.Take(rings[0].Count).ToList()));

        // Cells at ground 100 over design 99.6 and 99.8 give cut depths 0.4 and 0.2; times
        // cellArea 25 that is 10 + 5 = 15 of cut and no fill, over an area of 2 x 25 = 50.
        var earth = Handle("LS_GBNT_EARTHWORK_CALC", "{\"cells\":[{\"ground\":100,\"design\":99.6},{\"ground\":100,\"design\":99.8}],\"cellArea\":25}");
        var table = earth.GetProperty("drawOps").EnumerateArray().Single(o => o.GetProperty("op").GetString() == "text").GetProperty("text").GetString();
        Assert.Equal($"Area:50 Cut:{earth.GetProperty("cutVolume").GetDouble():0.0} Fill:{earth.GetProperty("fillVolume").GetDouble():0.0}", table);
        // Ground above design is cut.
        Assert.Equal((15.0, 0.0), (Math.Round(earth.GetProperty("cutVolume").GetDouble(), 9), earth.GetProperty("fillVolume").GetDouble()));
    }

    [Fact]
    public void HdmPlaneExport_ReadsOffsetsAndDesignElevations()
    {
        var output = Path.Combine(TestProfile.Root, "plane.csv");
        var data = Handle("LS_HDM_EXPORT_PLANE", JsonSerializer.Serialize(new
        {
            outputPath = output,
            samples = new[]
            {
                new { chainage = 0.0, offset = 5.0, design = 101.0, x = 10.0, elev = 100.0 },
                new { chainage = 0.0, offset = 0.0, design = 99.5, x = 30.0, elev = 98.7 },
                new { chainage = 0.0, offset = -5.0, design = 101.0, x = 20.0, elev = 100.0 },
            }
        }));
        // The zero-offset sample is listed second, yet its design elevation 99.5 heads the rows,
        // so the export picks the centreline sample rather than the first one given.
        Assert.Equal(99.5, data.GetProperty("rows")[0].GetProperty("designElev").GetDouble());
        // The file's second line holds chainage 0, ground 98.7 and design 99.5, all from that same
        // zero-offset sample.
        Assert.Equal("0,98.7,99.5", File.ReadAllLines(output)[1]);
        Assert.Equal(4, Handle("LS_CANAL_IMPORT_PLANE_LEVEL", "{\"importedLevels\":4}").GetProperty("importedLevels").GetInt32());
    }

    [Fact]
    public void CanalPlaneLevelImport_WithABatch_BuildsTheSectionsOfTheModifiedRows()
    {
        // An empty modifiedRowIndexes builds every row, in row order T3 then T1; listing only row
        // 1 builds just the T1 section.
        foreach (var (mod, names) in new[] { (new int[0], new[] { "T3", "T1" }), (new[] { 1 }, new[] { "T1" }) })
        {
            var data = Handle("LS_CANAL_IMPORT_PLANE_LEVEL", JsonSerializer.Serialize(new
            {
                batch = true,
                modifiedRowIndexes = mod,
                canalRows = new[]
                {
                    new { rowIndex = 0, templateName = "T3", designChainage = 0.0, designInvert = 100.0, originalInvert = 101.0 },
                    new { rowIndex = 1, templateName = "T1", designChainage = 50.0, designInvert = 99.9, originalInvert = 100.8 },
                },
                templates = new[]
                {
                    new { templateName = "T3", parameterType = "CanalTrapezoid", parameterJson = "{\"bottomWidth\":3,\"depth\":2}" },
                    new { templateName = "T1", parameterType = "CanalTrapezoid", parameterJson = "{\"bottomWidth\":1,\"depth\":0.8}" },
                }
            }));
            Assert.Equal(names.Length, data.GetProperty("sectionCount").GetInt32());
            Assert.Equal(names, data.GetProperty("jobs").EnumerateArray().Select(j => j.GetProperty("TemplateName").GetString()));
        }
    }

    [Fact]
    public void PrinterSet_FindsThePlotterFileUnderResourcesPlotters()
    {
        var pc3 = Path.GetFullPath(Path.Combine("resources", "plotters", "HDG_PDF.pc3"));
        Directory.CreateDirectory(Path.GetDirectoryName(pc3)!);
        // An empty file is enough, since only its path is reported. It is created relative to the
        // current directory and deleted in finally, so later tests start without it.
        File.WriteAllText(pc3, "");
        try { Assert.Equal(pc3, Handle("LS_PRINTER_SET", "{}").GetProperty("pc3Path").GetString()); }
        finally { File.Delete(pc3); }
    }

    [Fact]
    public void HdmExport_WithoutModeIsAnInvalidParamsError()
    {
        using var p = JsonDocument.Parse("{}");
        // Called directly rather than through Handle, because Handle would fail on the expected ok
        // = false.
        var reply = JsonDocument.Parse(IpcCommandHandler.HandleCommand("LS_HDM_EXPORT", p.RootElement, "t")).RootElement;
        Assert.Equal("ERR_INVALID_PARAMS", reply.GetProperty("error").GetProperty("code").GetString());
    }
}
