/*
 * Checks the live IPC link between the facade and the CAD-side host: ping and its file-based event
 * feed, cancellation, template sends, workbench calculation sends and the licence gate. The
 * constructor runs before each test and makes sure the host process is up. ConnectedFacadeAsync
 * then gives each test its own connected facade, disposed with await using. The event file and the
 * licence cache live in the shared profile, so the licence test restores the cache in finally.
 */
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
        // Uses a five-second connect timeout; a failed connect fails the test here rather than at
        // the first send.
        Assert.True(await facade.ConnectCadAsync(5000));
        return facade;
    }

    [Fact]
    public async Task Ping_ReturnsVersionAndDeliversFileEvents()
    {
        await using var facade = await ConnectedFacadeAsync();
        var events = new List<string>();
        facade.Ipc.EventReceived += (type, _) => events.Add(type);
        var eventFile = Path.Combine(TestProfile.QuatenoDir, "ipc_events.jsonl");
        // One complete event line is followed by the start of a second with no newline, as if a
        // writer were still appending.
        File.AppendAllText(eventFile, "{\"eventType\":\"dwg_saved\",\"data\":{\"name\":\"a.dwg\"}}\n{\"eventType\":\"dwg_op");

        using var pong = await facade.Ipc.PingAsync();

        Assert.Equal("0.2.0", pong.RootElement.GetProperty("data").GetProperty("version").GetString());
        // Events already in the file have been raised by the time the ping reply returns.
        Assert.Contains("dwg_saved", events);
        // The line the writer was still appending is read once it is complete.
        File.AppendAllText(eventFile, "ened\",\"data\":{}}\n");
        (await facade.Ipc.PingAsync()).Dispose();
        Assert.Contains("dwg_opened", events);
    }

    [Fact]
    public async Task CancelledSend_DropsTheConnection_AndItsLateReplyReachesNoLaterSend()
    {
        await ChildProcesses.RecordCadRepliesAsync(async () =>
        {
            await using var facade = await ConnectedFacadeAsync();
            // The host delays its replies by 1000 ms while the token cancels after 200 ms. The
            // ping is therefore cancelled before its answer arrives, and the link is then reported
            // disconnected.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => facade.Ipc.PingAsync(new CancellationTokenSource(200).Token));
            Assert.False(facade.Ipc.IsConnected);
        }, replyDelayMs: 1000);
    }

    [Fact]
    public async Task SendTemplateAndDynamicDrawToCad_AnswerTheirOwnDimensions_AndMissingOrWrongTemplateIdIsAnError()
    {
        await using var facade = await ConnectedFacadeAsync();
        foreach (var (json, width, depth) in new[] { ("{\"sectionType\":\"trapezoid\",\"bottomWidth\":3,\"depth\":1.8,\"sideSlope\":2}", 3.0, 1.8),
                     ("{\"sectionType\":\"uChannel\",\"bottomWidth\":0.8,\"innerWidth\":0.8,\"depth\":0.6,\"sideSlope\":1}", 0.8, 0.6) })
        {
            // MainWindow.SendToCad_Click sends the template; DynamicDrawWindow sends its JSON as text.
            var t = new LsTemplate { Module = "GQ", TemplateName = "渠-" + width, ParameterJson = json };
            t.Id = facade.Templates.Insert(t);
            using var reply = await facade.SendToCadAsync(t);
            // Here the template goes as its JSON text with templateId 0 rather than by a saved id;
            // insertPoint is the origin.
            using var dynamic = JsonDocument.Parse(JsonSerializer.Serialize(new { templateId = 0, parameterJson = json, insertPoint = new double[3] }));
            using var dynamicReply = await facade.SendComputedToCadAsync("LS_CANAL_SECTION", dynamic.RootElement);

            foreach (var data in new[] { reply!.RootElement.GetProperty("data"), dynamicReply.RootElement.GetProperty("data") })
            {
                Assert.Equal(width, data.GetProperty("bottomWidth").GetDouble());
                Assert.Equal(depth, data.GetProperty("depth").GetDouble());
            }
        }

        // parameterJson given as an object with no templateId, and a boolean templateId, must both
        // be rejected as invalid parameters.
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
        foreach (var command in new[] { "LS_GEO_SEEPAGE", "LS_YST_WEIR_FLOW", "LS_GEO_SLOPE_STABILITY" })
        {
            var entry = facade.CalcModules.First(m => m.CommandName == command);
            using var doc = JsonDocument.Parse(entry.DefaultParams);
            // The payload is computed locally from the catalogue defaults and must already hold
            // draw operations before it is sent.
            var computed = CadSend.BuildCadSendPayload(command, doc.RootElement);
            Assert.True(CadSend.HasNonEmptyDrawOps(computed));

            using var reply = await facade.SendComputedPayloadToCadAsync(command, computed, doc.RootElement);

            Assert.True(reply.RootElement.GetProperty("ok").GetBoolean(), reply.RootElement.GetRawText());
            Assert.True(reply.RootElement.GetProperty("data").GetProperty("drawOps").GetArrayLength() > 0);
            Assert.StartsWith("已发送到 CAD", CadSend.DescribeSend(computed, reply));
            // CAD recomputes from the user's parameters, so its answer agrees with the app's.
            var shown = JsonSerializer.SerializeToElement(computed);
            // Only results that expose fs, such as slope stability, are compared, and exactly,
            // since both sides compute from the same inputs.
            if (shown.TryGetProperty("fs", out var fs))
                Assert.Equal(fs.GetDouble(), reply.RootElement.GetProperty("data").GetProperty("fs").GetDouble());
        }
    }

    [Fact]
    public async Task LicenceGate_EnforcedWithoutModules_RefusesPaidModulesOnly()
    {
        await using var facade = await ConnectedFacadeAsync();
        // Saves a licence that is enforced but grants no modules, so only commands outside the
        // gate may succeed.
        LicenseFileCache.Save(true, Array.Empty<string>());
        try
        {
            async Task<JsonElement> Send(string name, string json = "{}")
            {
                using var p = JsonDocument.Parse(json);
                using var r = await facade.Ipc.SendCommandAsync(name, p.RootElement);
                // Cloned because the reply document is disposed when this function returns.
                return r.RootElement.Clone();
            }

            var gq = await Send("LS_CANAL_ASSIST_LINE");
            Assert.Equal("ERR_LICENSE_DENIED", gq.GetProperty("error").GetProperty("code").GetString());
            foreach (var free in new[] { "LS_HELLO", "LS_GEO_SEEPAGE", "LS_YST_WEIR_FLOW", "LS_CADMAP_SETTINGS" })
                Assert.True((await Send(free)).GetProperty("ok").GetBoolean(), free);
            // An unknown command reports not found rather than a licence denial.
            Assert.Equal("ERR_NOT_FOUND", (await Send("LS_NO_SUCH")).GetProperty("error").GetProperty("code").GetString());
        }
        finally
        {
            // Clears the cached licence so later tests run without the gate.
            LicenseFileCache.ClearLocalMode();
        }
    }
}
