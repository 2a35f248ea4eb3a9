using QuateNo.Core.Cloud;
using QuateNo.Core.Models;
using QuateNo.Core.Repositories;
using QuateNo.Core.Services;

namespace QuateNo.Core.Tests;

/// <summary>Cloud jobs through the app's own classes against the running cloud stand-in.</summary>
public class CloudJobsTests : IDisposable
{
    public CloudJobsTests() => ChildProcesses.EnsureCloud();

    // A log in saves license_cache.json, which the CAD side reads; the other tests run in local mode.
    public void Dispose() => LicenseFileCache.ClearLocalMode();

    /// <summary>MainWindow.Login_Click; without live notify a test controls when it pulls.</summary>
    private static async Task<AppFacade> LoggedInAsync(string user = "designer", bool live = true)
    {
        var facade = new AppFacade();
        Assert.True(await facade.Api.LoginAsync(user, "secret"));
        await facade.License.RefreshAsync();
        if (live) await facade.ConnectWebSocketAsync();
        return facade;
    }

    private static string NewDb() => Path.Combine(TestProfile.Root, Guid.NewGuid().ToString("N") + ".db");

    [Fact]
    public async Task Login_GoodCredentialsAuthenticate_EmptyPasswordIsRefused()
    {
        await using var facade = await LoggedInAsync();
        Assert.True(facade.Api.IsAuthenticated);
        Assert.NotNull(facade.WebSocket);

        await using var other = new AppFacade();
        Assert.False(await other.Api.LoginAsync("designer", ""));
        Assert.False(other.Api.IsAuthenticated);
    }

    [Fact]
    public async Task Licence_AfterLoginNoModuleIsGranted_BeforeLoginLocalModeAllowsAll()
    {
        await using (var local = new AppFacade())
            Assert.True(local.License.IsModuleLicensed("GQ"));

        await using var facade = await LoggedInAsync();
        foreach (var m in new[] { "HD", "GQ", "PQ", "GD", "SQ", "GBNT" })
            Assert.False(facade.License.IsModuleLicensed(m), m);
        var t = new LsTemplate { Module = "GQ", TemplateName = "未授权" };
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => facade.SendToCadAsync(t));
        Assert.Equal("模块 GQ 未授权", ex.Message);
        Assert.False(new FileLicenseCache().IsModuleLicensed("GQ"));
        Assert.True(new FileLicenseCache().IsModuleLicensed("COM"));
    }

    [Fact]
    public async Task Push_SendsEveryDirtyTable_ClearsFlags_AndCountsRowsOfUnsyncedProjectsAsSkipped()
    {
        await using var facade = await LoggedInAsync();
        var dikes = new ChannelDikeRepository();
        var bents = new AqueductBentRepository();
        facade.Templates.Insert(new LsTemplate { Module = "HD", TemplateName = "推送模板", DirtyFlag = 1 });
        facade.Projects.Insert(new LsProject { ProjectName = "推送项目", DirtyFlag = 1 });
        facade.DynamicDraws.Insert(new LsDynamicDraw { DdpType = "line", DdpName = "推送绘制", DirtyFlag = 1 });
        facade.GbntPlots.Insert(new LsGbntPlot { Name = "推送田块", SaveData = "{\"area\":500}", DirtyFlag = 1 });
        facade.Savedata.Upsert(new LsSavedata { DataType = "layerColor", DataKey = "HDG-渠系", DataInfo = "{\"color\":3}" });
        await facade.Sync.PushAllAsync();
        // The pushed project comes back with its server id; rows under it can now be pushed.
        await facade.Sync.PullProjectsAsync();
        var synced = facade.Projects.GetAll().First(p => p.ProjectName == "推送项目" && p.SyncId != null);
        var unsynced = facade.Projects.GetAll().First(p => p.ProjectName == "推送项目" && p.SyncId == null);
        facade.Sections.Insert(new LsSectionRow { ProjectId = synced.Id, RowIndex = 0, FreezeData = "0+000", DirtyFlag = 1 });
        foreach (var project in new[] { synced, unsynced })
        {
            dikes.Upsert(new LsChannelDike { ProjectId = project.Id, ChannelName = "左堤" });
            bents.Upsert(new LsAqueductBent { ProjectId = project.Id, Name = "排架1" });
        }

        var (_, projects, _, _, channelDike, aqueductBent, _) = await facade.Sync.PushAllAsync();

        Assert.Equal((1, 1, 1), (projects, channelDike, aqueductBent));
        Assert.Equal(2, facade.Sync.LastPushSkippedUnsyncedProject);
        Assert.DoesNotContain(facade.Templates.GetDirty(), t => t.TemplateName == "推送模板");
        Assert.DoesNotContain(facade.Sections.GetDirty(), r => r.ProjectId == synced.Id);
        Assert.DoesNotContain(facade.DynamicDraws.GetDirty(), d => d.DdpName == "推送绘制");
        Assert.DoesNotContain(facade.GbntPlots.GetDirty(), g => g.Name == "推送田块");
        Assert.DoesNotContain(facade.Savedata.GetDirty(), d => d.DataKey == "HDG-渠系");
        // Only the unsynced project's rows stay dirty, to be sent once it has a server id.
        Assert.Equal(new long[] { unsynced.Id }, dikes.GetDirty().Select(d => d.ProjectId));
        Assert.Equal(new long[] { unsynced.Id }, bents.GetDirty().Select(b => b.ProjectId));
    }

    [Fact]
    public async Task Pull_SecondDatabaseReceivesWhatWasPushed_AndConflictsReachTheResolver()
    {
        await using var facade = await LoggedInAsync(live: false);
        var name = "冲突-" + Guid.NewGuid().ToString("N")[..6];
        facade.Templates.Insert(new LsTemplate { Module = "HD", TemplateName = name, ParameterJson = "{\"depth\":1}", DirtyFlag = 1 });
        facade.Projects.Insert(new LsProject { ProjectName = name, DirtyFlag = 1 });
        await facade.Sync.PushAllAsync();
        await facade.Sync.PullAllAsync();

        // A second designer on an empty database (CloudPull_Click's last step) receives both.
        using var api2 = new QualabexApiClient();
        Assert.True(await api2.LoginAsync("second", "secret"));
        var db2 = NewDb();
        await new SyncService(api2, db2).PullAllAsync();
        var templates2 = new TemplateRepository(db2);
        var projects2 = new ProjectRepository(db2);
        var remoteT = templates2.GetAll().Single(t => t.TemplateName == name);
        var remoteP = projects2.GetAll().Single(p => p.ProjectName == name);
        Assert.Equal("{\"depth\":1}", remoteT.ParameterJson);

        // Both sides change the same template and project; the second designer pushes first.
        remoteT.ParameterJson = "{\"depth\":2}";
        templates2.Update(remoteT);
        remoteP.ProjectName = name + "-云端";
        remoteP.DirtyFlag = 1;
        projects2.Update(remoteP);
        await new SyncService(api2, db2).PushAllAsync();
        var localT = facade.Templates.GetAll().Single(t => t.TemplateName == name && t.SyncId == remoteT.SyncId);
        localT.ParameterJson = "{\"depth\":3}";
        facade.Templates.Update(localT);
        var localP = facade.Projects.GetAll().Single(p => p.SyncId == remoteP.SyncId);
        localP.ProjectName = name + "-本地";
        localP.DirtyFlag = 1;
        facade.Projects.Update(localP);

        var seen = new List<string>();
        await facade.PullWithConflictUiAsync((l, r) => { seen.Add(l.ParameterJson + r.ParameterJson); return Task.FromResult(SyncConflictResolution.KeepRemote); });
        Assert.Contains("{\"depth\":3}{\"depth\":2}", seen);
        var kept = facade.Templates.GetById(localT.Id)!;
        Assert.Equal(("{\"depth\":2}", 0), (kept.ParameterJson, kept.DirtyFlag));

        // Skip leaves the local project and its pending edit; KeepRemote takes the server copy.
        Assert.Equal(1, await facade.PullProjectsWithConflictUiAsync((_, _) => Task.FromResult(SyncConflictResolution.Skip)));
        Assert.Equal((name + "-本地", 1), (facade.Projects.GetById(localP.Id)!.ProjectName, facade.Projects.GetById(localP.Id)!.DirtyFlag));
        Assert.Equal(1, await facade.PullProjectsWithConflictUiAsync((_, _) => Task.FromResult(SyncConflictResolution.KeepRemote)));
        Assert.Equal((name + "-云端", 0), (facade.Projects.GetById(localP.Id)!.ProjectName, facade.Projects.GetById(localP.Id)!.DirtyFlag));
    }

    [Fact]
    public async Task CheckForUpdate_DownloadsAndApplies_ThenSaysUpToDate()
    {
        var release = Directory.CreateDirectory(Path.Combine(ChildProcesses.UpdatesRoot, "cad2020", "1.2.0")).FullName;
        File.WriteAllText(Path.Combine(release, "config.xml"), "<config version=\"1.2.0\"/>");
        File.WriteAllText(Path.Combine(release, "plugin.txt"), "plugin 1.2.0");
        await using var facade = new AppFacade();
        File.WriteAllText(facade.Updates.LocalConfigPath, "<config version=\"1.0.0\"/>");

        var check = await facade.Updates.CheckLatestAsync("cad2020");
        Assert.True(check.HasUpdate, check.Message);
        Assert.Equal("1.2.0", check.RemoteVersion);

        var applied = await facade.Updates.DownloadAndApplyAsync(check);

        Assert.True(applied.Success, applied.Message);
        Assert.Equal("plugin 1.2.0", File.ReadAllText(Path.Combine(TestProfile.QuatenoDir, "plugin", "plugin.txt")));
        Assert.Equal("<config version=\"1.2.0\"/>", File.ReadAllText(facade.Updates.LocalConfigPath));
        Assert.False((await facade.Updates.CheckLatestAsync("cad2020")).HasUpdate);
    }

    [Fact]
    public async Task LiveNotify_AnotherClientsPushMakesThisFacadePull()
    {
        await using var listener = await LoggedInAsync("listener");
        await using var pusher = await LoggedInAsync("pusher");
        await Task.Delay(200);
        var name = "通知-" + Guid.NewGuid().ToString("N")[..6];
        pusher.Templates.Insert(new LsTemplate { Module = "HD", TemplateName = name, DirtyFlag = 1 });

        await pusher.Sync.PushTemplatesAsync();

        // Only the listener pulls: the server copy (with its sync id) arrives in the local database.
        for (var i = 0; i < 50 && !listener.Templates.GetAll().Any(t => t.TemplateName == name && t.SyncId != null); i++)
            await Task.Delay(100);
        Assert.Contains(listener.Templates.GetAll(), t => t.TemplateName == name && t.SyncId != null);
    }
}
