using System.Text.Json;
using QuateNo.Core.Cloud;
using QuateNo.Core.Models;
using QuateNo.Core.Services;

namespace QuateNo.Core.Tests;

public class IpcHostTests
{
    public IpcHostTests() => ChildProcesses.EnsureIpcHost();

    private static async Task<AppFacade> ConnectedFacadeAsync()
    {
        var facade = new AppFacade();
        Assert.True(await facade.ConnectCadAsync(5000));
        return facade;
    }

    [Fact]
    public async Task Ping_ReturnsVersionAndDeliversFileEvents()
    {
        await using var facade = await ConnectedFacadeAsync();
        var events = new List<string>();
        facade.Ipc.EventReceived += (type, _) => events.Add(type);
        File.AppendAllText(Path.Combine(TestProfile.QuatenoDir, "ipc_events.jsonl"),
            "{\"eventType\":\"dwg_saved\",\"data\":{\"name\":\"a.dwg\"}}\n");

        using var pong = await facade.Ipc.PingAsync();

        Assert.Equal("0.2.0", pong.RootElement.GetProperty("data").GetProperty("version").GetString());
        Assert.Contains("dwg_saved", events);
    }

    [Fact]
    public async Task SendTemplateToCad_ReturnsHandle_AndMissingOrWrongTemplateIdIsAnError()
    {
        await using var facade = await ConnectedFacadeAsync();
        var t = new LsTemplate { Module = "GQ", TemplateName = "梯形渠", ParameterJson = "{\"bottomWidth\":2,\"depth\":1.5}" };
        t.Id = facade.Templates.Insert(t);

        using var reply = await facade.SendToCadAsync(t);
        Assert.True(reply!.RootElement.GetProperty("ok").GetBoolean());
        Assert.False(string.IsNullOrEmpty(reply.RootElement.GetProperty("data").GetProperty("entityHandle").GetString()));

        foreach (var json in new[] { "{\"parameterJson\":{}}", "{\"templateId\":true}" })
        {
            using var p = JsonDocument.Parse(json);
            using var err = await facade.SendComputedToCadAsync("LS_CANAL_SECTION", p.RootElement);
            Assert.False(err.RootElement.GetProperty("ok").GetBoolean());
            Assert.Equal("ERR_INVALID_PARAMS", err.RootElement.GetProperty("error").GetProperty("code").GetString());
        }
    }

    [Fact]
    public async Task WorkbenchSend_GeoAndYst_ReturnOkWithDrawOps()
    {
        await using var facade = await ConnectedFacadeAsync();
        foreach (var command in new[] { "LS_GEO_SEEPAGE", "LS_YST_WEIR_FLOW" })
        {
            var entry = facade.CalcModules.First(m => m.CommandName == command);
            using var doc = JsonDocument.Parse(entry.DefaultParams);
            var computed = CadSend.BuildCadSendPayload(command, doc.RootElement);
            Assert.True(CadSend.HasNonEmptyDrawOps(computed));

            using var reply = await facade.SendComputedPayloadToCadAsync(command, computed, doc.RootElement);

            Assert.True(reply.RootElement.GetProperty("ok").GetBoolean(), reply.RootElement.GetRawText());
            Assert.True(reply.RootElement.GetProperty("data").GetProperty("drawOps").GetArrayLength() > 0);
            Assert.StartsWith("已发送到 CAD", CadSend.DescribeSend(computed, reply));
        }
    }

    [Fact]
    public async Task LicenceGate_EnforcedWithoutModules_RefusesPaidModulesOnly()
    {
        await using var facade = await ConnectedFacadeAsync();
        LicenseFileCache.Save(true, Array.Empty<string>());
        try
        {
            async Task<JsonElement> Send(string name, string json = "{}")
            {
                using var p = JsonDocument.Parse(json);
                using var r = await facade.Ipc.SendCommandAsync(name, p.RootElement);
                return r.RootElement.Clone();
            }

            var gq = await Send("LS_CANAL_ASSIST_LINE");
            Assert.Equal("ERR_LICENSE_DENIED", gq.GetProperty("error").GetProperty("code").GetString());
            foreach (var free in new[] { "LS_HELLO", "LS_GEO_SEEPAGE", "LS_YST_WEIR_FLOW", "LS_CADMAP_SETTINGS" })
                Assert.True((await Send(free)).GetProperty("ok").GetBoolean(), free);
            Assert.Equal("ERR_NOT_FOUND", (await Send("LS_NO_SUCH")).GetProperty("error").GetProperty("code").GetString());
        }
        finally
        {
            LicenseFileCache.ClearLocalMode();
        }
    }
}
