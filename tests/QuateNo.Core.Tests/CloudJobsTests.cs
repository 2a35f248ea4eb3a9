/*
 * Runs the cloud features through the app's own classes against the cloud process ensured in the
 * constructor: login, licence, sync, conflict handling, updates and live notify. A second designer
 * is played by a separate QualabexApiClient with a database file of its own from NewDb, so rows
 * move between the two only through the cloud. Row names carry random suffixes so that rows from
 * other tests and runs cannot match. Assert.Single on those names catches both missing rows and
 * duplicate copies.
 */
using QuateNo.Core.Cloud;
using QuateNo.Core.Models;
using QuateNo.Core.Repositories;
using QuateNo.Core.Services;

namespace QuateNo.Core.Tests;

/// <summary>Cloud jobs through the app's own classes against the running cloud stand-in.</summary>
public class CloudJobsTests : IDisposable
{
    /// <summary>
    /// Runs before every test, since xUnit builds a new instance for each.
    /// </summary>
    public CloudJobsTests() => ChildProcesses.EnsureCloud();

    // A log in saves license_cache.json, which the CAD side reads; the other tests run in local mode.
    public void Dispose() => LicenseFileCache.ClearLocalMode();

    /// <summary>MainWindow.Login_Click; without live notify a test controls when it pulls.</summary>
    private static async Task<AppFacade> LoggedInAsync(string user = "designer", bool live = true)
    {
        var facade = new AppFacade();
        // Every account in these tests logs in with the same password.
        Assert.True(await facade.Api.LoginAsync(user, "secret"));
        // Refreshes the licence right after login, so module checks use the server's answer rather
        // than local mode.
        await facade.License.RefreshAsync();
        // With live notify on, pushes by others can start pulls at any time; live: false lets a
        // test decide when pulls run.
        if (live) await facade.ConnectWebSocketAsync();
        return facade;
    }

    /// <summary>
    /// A new database file for each call, one that has never been synced.
    /// </summary>
    private static string NewDb() => Path.Combine(TestProfile.Root, Guid.NewGuid().ToString("N") + ".db");

    [Fact]
    public async Task Login_GoodCredentialsAuthenticate_EmptyPasswordIsRefused()
    {
        await using var facade = await LoggedInAsync();
        Assert.True(facade.Api.IsAuthenticated);
        // Set because LoggedInAsync connects the socket by default.
        Assert.NotNull(facade.WebSocket);

        await using var other = new AppFacade();
        // An empty password is refused, and the client stays unauthenticated.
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
        // SendToCadAsync checks the licence before sending and names the module in its message.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => facade.SendToCadAsync(t));
        Assert.Equal("模块 GQ 未授权", ex.Message);
        // FileLicenseCache reads the file saved at login: GQ is refused there too, while COM is
        // still allowed.
        Assert.False(new FileLicenseCache().IsModuleLicensed("GQ"));
        Assert.True(new FileLicenseCache().IsModuleLicensed("COM"));
    }

    [Fact]
    public async Task PushAll_ReachesASecondDatabaseWhole_AndThePushersOwnPullAddsNoCopies()
    {
        // CloudPush_Click on A, with rows created locally under a project created locally.
        await using var facade = await LoggedInAsync(live: false);
        var name = "推送-" + Guid.NewGuid().ToString("N")[..6];
        // These repositories are built without a path; the push below clears their dirty rows, so
        // they work on the database the facade syncs.
        var dikes = new ChannelDikeRepository();
        var bents = new AqueductBentRepository();
        // DirtyFlag 1 queues each row for the push.
        facade.Templates.Insert(new LsTemplate { Module = "HD", TemplateName = name, DirtyFlag = 1 });
        var projectId = facade.Projects.Insert(new LsProject { ProjectName = name, DirtyFlag = 1 });
        facade.Sections.Insert(new LsSectionRow { ProjectId = projectId, RowIndex = 0, FreezeData = "0+000", DirtyFlag = 1 });
        facade.DynamicDraws.Insert(new LsDynamicDraw { DdpType = "line", DdpName = name, DirtyFlag = 1 });
        facade.GbntPlots.Insert(new LsGbntPlot { Name = name, SaveData = "{\"area\":500}", DirtyFlag = 1 });
        facade.Savedata.Upsert(new LsSavedata { DataType = "layerColor", DataKey = name, DataInfo = "{\"color\":3}" });
        // Dikes and bents are upserted without a flag and are still pushed, so Upsert marks them
        // dirty itself.
        dikes.Upsert(new LsChannelDike { ProjectId = projectId, ChannelName = name });
        bents.Upsert(new LsAqueductBent { ProjectId = projectId, Name = name });

        await facade.Sync.PushAllAsync();

        // No section row was skipped for lack of a project sync id, because the project goes out
        // in the same push.
        Assert.Equal(0, facade.Sync.LastPushSkippedUnsyncedProject);
        // The push gives the locally created project its SyncId.
        Assert.NotNull(facade.Projects.GetById(projectId)!.SyncId);
        Assert.DoesNotContain(facade.Sections.GetDirty(), r => r.ProjectId == projectId);
        Assert.Empty(dikes.GetDirty().Concat<object>(bents.GetDirty()));
        // The pusher pulls its own rows straight back; the Single checks below show that no copies
        // are added.
        await facade.Sync.PullAllAsync();
        Assert.Single(facade.Templates.GetAll(), t => t.TemplateName == name);
        Assert.Single(facade.Projects.GetAll(), p => p.ProjectName == name);
        Assert.Single(facade.DynamicDraws.GetAll(), d => d.DdpName == name);
        Assert.Single(facade.GbntPlots.GetAll(), g => g.Name == name);

        // B, a second designer on an empty database (CloudPull_Click's last step), receives all eight tables.
        using var api2 = new QualabexApiClient();
        // A second user, so the pull below comes from another designer's account.
        Assert.True(await api2.LoginAsync("second", "secret"));
        var db2 = NewDb();
        await new SyncService(api2, db2).PullAllAsync();
        // B's project has its own local Id. Looking rows up by project2.Id shows that pulled rows
        // are relinked to B's project.
        var project2 = new ProjectRepository(db2).GetAll().Single(p => p.ProjectName == name);
        Assert.Single(new TemplateRepository(db2).GetAll(), t => t.TemplateName == name);
        Assert.Equal("0+000", new SectionRowRepository(db2).GetByProjectId(project2.Id).Single().FreezeData);
        Assert.Single(new DynamicDrawRepository(db2).GetAll(), d => d.DdpName == name);
        Assert.Single(new GbntPlotRepository(db2).GetAll(), g => g.Name == name);
        // Savedata is keyed by data type and key rather than by project.
        Assert.Equal("{\"color\":3}", new SavedataRepository(db2).Get("layerColor", name)!.DataInfo);
        Assert.Equal(name, new ChannelDikeRepository(db2).ListByProject(project2.Id).Single().ChannelName);
        Assert.Equal(name, new AqueductBentRepository(db2).ListByProject(project2.Id).Single().Name);

        // A's later edits of the synced rows, saved as loaded (flag 0), are queued again.
        dikes.Upsert(dikes.ListByProject(projectId).Single());
        bents.Upsert(bents.ListByProject(projectId).Single());
        // Counts A's dirty dike and bent: the pattern reads ProjectId from a dike, otherwise casts
        // to a bent. One of each gives 2.
        Assert.Equal(2, dikes.GetDirty().Concat<object>(bents.GetDirty()).Count(r => r is LsChannelDike { ProjectId: var d } ? d == projectId : ((LsAqueductBent)r).ProjectId == projectId));
    }

    [Fact]
    public async Task Pull_KeepRemoteTakesTheCloudCopy_SkipAndMergeKeepTheLocalEditUntilItIsPushed()
    {
        // No live notify, so the second designer's push cannot trigger a pull before PullAs runs.
        await using var facade = await LoggedInAsync(live: false);
        var name = "冲突-" + Guid.NewGuid().ToString("N")[..6];
        var localT = new LsTemplate { Module = "HD", TemplateName = name, ParameterJson = "{\"depth\":1}", DirtyFlag = 1 };
        localT.Id = facade.Templates.Insert(localT);
        var localP = new LsProject { ProjectName = name, DirtyFlag = 1 };
        localP.Id = facade.Projects.Insert(localP);
        // Puts both rows in the cloud, where they get the sync ids the second designer edits
        // against.
        await facade.Sync.PushAllAsync();
        using var api2 = new QualabexApiClient();
        Assert.True(await api2.LoginAsync("second", "secret"));
        var db2 = NewDb();
        var templates2 = new TemplateRepository(db2);
        var projects2 = new ProjectRepository(db2);

        // The second designer and this one change the same template and project; the second pushes first.
        async Task BothEdit(string round)
        {
            // The second designer pulls first, so it edits the current cloud version in each
            // round.
            await new SyncService(api2, db2).PullAllAsync();
            var remoteT = templates2.GetAll().Single(t => t.TemplateName == name);
            remoteT.ParameterJson = "{\"depth\":\"云端" + round + "\"}";
            templates2.Update(remoteT);
            // Found by A's SyncId, since the name changes every round.
            var remoteP = projects2.GetAll().Single(p => p.SyncId == facade.Projects.GetById(localP.Id)!.SyncId);
            remoteP.ProjectName = name + "-云端" + round;
            remoteP.DirtyFlag = 1;
            projects2.Update(remoteP);
            // The second designer pushes before A, so both sides now hold different unpushed edits
            // of the same rows.
            await new SyncService(api2, db2).PushAllAsync();
            // A reloads its row before editing, so its edit sits on top of the last pull.
            localT = facade.Templates.GetById(localT.Id)!;
            localT.ParameterJson = "{\"depth\":\"本地" + round + "\"}";
            facade.Templates.Update(localT);
            localP = facade.Projects.GetById(localP.Id)!;
            localP.ProjectName = name + "-本地" + round;
            localP.DirtyFlag = 1;
            facade.Projects.Update(localP);
        }

        // CloudPull_Click: the template and project conflict passes, then the full pull.
        async Task PullAs(SyncConflictResolution template, SyncConflictResolution project)
        {
            // Records what the template conflict callback was shown.
            var seen = new List<string>();
            await facade.PullWithConflictUiAsync((l, r) => { seen.Add(l.ParameterJson + r.ParameterJson); return Task.FromResult(template); });
            // Exactly one project conflict, resolved with the given choice.
            Assert.Equal(1, await facade.PullProjectsWithConflictUiAsync((_, _) => Task.FromResult(project)));
            // The full pull after the conflict passes must not overwrite what those passes kept.
            await facade.Sync.PullAllAsync();
            // The callback ran once, for this round's template only.
            Assert.Single(seen);
        }

        await BothEdit("1");
        await PullAs(SyncConflictResolution.Merge, SyncConflictResolution.Skip);
        // Merge keeps the local template and leaves it dirty (flag 1), so it stays queued.
        Assert.Equal(("{\"depth\":\"本地1\"}", 1), (facade.Templates.GetById(localT.Id)!.ParameterJson, facade.Templates.GetById(localT.Id)!.DirtyFlag));
        // Skip does the same for the project.
        Assert.Equal((name + "-本地1", 1), (facade.Projects.GetById(localP.Id)!.ProjectName, facade.Projects.GetById(localP.Id)!.DirtyFlag));
        // The kept edits go out with the next push and reach the second designer.
        await facade.Sync.PushAllAsync();
        await new SyncService(api2, db2).PullAllAsync();
        // After A's push, the second designer receives A's kept edits.
        Assert.Equal("{\"depth\":\"本地1\"}", templates2.GetAll().Single(t => t.TemplateName == name).ParameterJson);
        Assert.Single(projects2.GetAll(), p => p.ProjectName == name + "-本地1");

        await BothEdit("2");
        await PullAs(SyncConflictResolution.KeepRemote, SyncConflictResolution.KeepRemote);
        // KeepRemote takes the cloud copy and clears the flag, so nothing is left to push.
        Assert.Equal(("{\"depth\":\"云端2\"}", 0), (facade.Templates.GetById(localT.Id)!.ParameterJson, facade.Templates.GetById(localT.Id)!.DirtyFlag));
        Assert.Equal((name + "-云端2", 0), (facade.Projects.GetById(localP.Id)!.ProjectName, facade.Projects.GetById(localP.Id)!.DirtyFlag));
    }

    [Fact]
    public async Task CheckForUpdate_DownloadsAndApplies_ThenSaysUpToDate()
    {
        // A release folder for cad2020 version 1.2.0, served from the updates root the cloud
        // process uses.
        var release = Directory.CreateDirectory(Path.Combine(ChildProcesses.UpdatesRoot, "cad2020", "1.2.0")).FullName;
        File.WriteAllText(Path.Combine(release, "config.xml"), "<config version=\"1.2.0\"/>");
        File.WriteAllText(Path.Combine(release, "plugin.txt"), "plugin 1.2.0");
        await using var facade = new AppFacade();
        // The local config says 1.0.0, so the remote 1.2.0 counts as newer.
        File.WriteAllText(facade.Updates.LocalConfigPath, "<config version=\"1.0.0\"/>");

        var check = await facade.Updates.CheckLatestAsync("cad2020");
        // check.Message becomes the failure text when no update is found.
        Assert.True(check.HasUpdate, check.Message);
        Assert.Equal("1.2.0", check.RemoteVersion);

        var applied = await facade.Updates.DownloadAndApplyAsync(check);

        Assert.True(applied.Success, applied.Message);
        // The release's plugin file is copied under the profile's plugin folder.
        Assert.Equal("plugin 1.2.0", File.ReadAllText(Path.Combine(TestProfile.QuatenoDir, "plugin", "plugin.txt")));
        // The local config is replaced by the release's, which is why the next check finds nothing
        // newer.
        Assert.Equal("<config version=\"1.2.0\"/>", File.ReadAllText(facade.Updates.LocalConfigPath));
        Assert.False((await facade.Updates.CheckLatestAsync("cad2020")).HasUpdate);
    }

    [Fact]
    public async Task LiveNotify_AnotherDesignersPushAllArrivesOnce()
    {
        // This facade listens; another designer, on a database of its own, pushes a project with rows in several tables.
        await using var listener = await LoggedInAsync("listener");
        using var api2 = new QualabexApiClient();
        Assert.True(await api2.LoginAsync("pusher", "secret"));
        // The pusher's own database, so the listener can get the rows only through the cloud's
        // notifications.
        var db2 = NewDb();
        var name = "通知-" + Guid.NewGuid().ToString("N")[..6];
        new TemplateRepository(db2).Insert(new LsTemplate { Module = "HD", TemplateName = name, DirtyFlag = 1 });
        var projectId = new ProjectRepository(db2).Insert(new LsProject { ProjectName = name, DirtyFlag = 1 });
        new SectionRowRepository(db2).Insert(new LsSectionRow { ProjectId = projectId, RowIndex = 0, FreezeData = "0+000", DirtyFlag = 1 });
        new DynamicDrawRepository(db2).Insert(new LsDynamicDraw { DdpType = "line", DdpName = name, DirtyFlag = 1 });
        // Rows in five tables, each push of which notifies the listener.
        new GbntPlotRepository(db2).Insert(new LsGbntPlot { Name = name, DirtyFlag = 1 });

        // The listener makes no pull call itself; only its live notifications can bring these rows
        // in.
        await new SyncService(api2, db2).PushAllAsync();

        // One notification a table; the pulls they start run one at a time and add the project once.
        for (var i = 0; i < 50 && !listener.Projects.GetAll().Any(p => p.ProjectName == name); i++)
            await Task.Delay(100);
        // Waits on after the first copy appears, so pulls started by later notifications finish
        // before the copies are counted.
        await Task.Delay(1500);
        Assert.Single(listener.Projects.GetAll(), p => p.ProjectName == name);
        // The template arrives once as well, with no duplicate from overlapping pulls.
        Assert.Single(listener.Templates.GetAll(), t => t.TemplateName == name);
    }
}
