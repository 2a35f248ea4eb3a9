using System.Text.Json;
using QuateNo.Core.Drawing;
using QuateNo.Core.Ipc;

namespace QuateNo.Core.Tests;

/// <summary>Answering-side rules the CAD jobs rest on, through IpcCommandHandler as the host calls it.</summary>
public class DispatcherRulesTests
{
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
        Assert.Equal(4, Handle("LS_LAYER_MANAGE", "{\"module\":\"GQ\"}").GetProperty("layers").GetInt32());
    }

    [Fact]
    public void GbntDrawOps_ReachTheirOwnBranches()
    {
        using var p = JsonDocument.Parse("{\"slopeLineCount\":7,\"segmentCount\":2,\"sortedCount\":3}");
        using var links = JsonDocument.Parse("{\"linkedCount\":2}");
        Assert.Equal(7, DrawOpsBuilder.BuildForCommand("LS_GBNT_SLOPE_LINE", p.RootElement)!.Length);
        // three plots: a rectangle and a label each
        Assert.Equal(6, DrawOpsBuilder.BuildForCommand("LS_GBNT_PLOT_SORT", p.RootElement)!.Length);
        // two channels: a line and a label each
        Assert.Equal(4, DrawOpsBuilder.BuildForCommand("LS_GBNT_DESIGN_CHANNEL_PLOT", links.RootElement)!.Length);
        // the boundary branch still serves GBNT commands without an own case
        Assert.Single(DrawOpsBuilder.BuildForCommand("LS_GBNT_BOUNDARY_ADJUST", p.RootElement)!);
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
                new { chainage = 0.0, offset = 5.0, design = 101.0, x = 10.0 },
                new { chainage = 0.0, offset = 0.0, design = 99.5, x = 30.0 },
                new { chainage = 0.0, offset = -5.0, design = 101.0, x = 20.0 },
            }
        }));
        Assert.Equal(99.5, data.GetProperty("rows")[0].GetProperty("designElev").GetDouble());
        Assert.Equal("0,99.5,99.5", File.ReadAllLines(output)[1]);
    }

    [Fact]
    public void HdmExport_WithoutModeIsAnInvalidParamsError()
    {
        using var p = JsonDocument.Parse("{}");
        var reply = JsonDocument.Parse(IpcCommandHandler.HandleCommand("LS_HDM_EXPORT", p.RootElement, "t")).RootElement;
        Assert.Equal("ERR_INVALID_PARAMS", reply.GetProperty("error").GetProperty("code").GetString());
    }
}
