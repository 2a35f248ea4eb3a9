/*
 * Runs the CAD–map jobs end to end. Each test gets an AppFacade that first connects to the
 * CAD-side IPC host and then to the map bridge, and can also set the three consistent association
 * points. The test then drives one job through facade.CadMap or facade.Ipc and checks the map's
 * state through bridge ops sent by MapSide. Expected coordinates come from CadAffineSolver fitted
 * on the same points, so they follow whatever transform those points define. The bridge keeps
 * entities, baselines, settings and viewport across calls, so ids carry random suffixes and the
 * follow mode is set back to none at the end.
 */
using System.Text.Json;
using QuateNo.Core.CadMap;
using QuateNo.Core.Services;

namespace QuateNo.Core.Tests;

/// <summary>CAD-map jobs through AppFacade / CadMapService against the map-bridge stand-in and the CAD-side host.</summary>
public class CadMapJobsTests
{
    /// <summary>
    /// CAD origin in metres and the longitude/latitude it truly lies at; every association point is
    /// an offset from this pair.
    /// </summary>
    private const double X0 = 500000, Y0 = 3430000, Lng0 = 114.0, Lat0 = 31.0;

    /// <summary>
    /// xUnit builds a new instance for every test, so both processes are checked for before each
    /// test connects.
    /// </summary>
    public CadMapJobsTests()
    {
        ChildProcesses.EnsureIpcHost();
        ChildProcesses.EnsureMapBridge();
    }

    /// <summary>A CAD point (metres) and the map point it truly lies at.</summary>
    private static CadAssocPointDto Point(double dx, double dy, double errorM = 0) => new()
    {
        CadX = X0 + dx,
        CadY = Y0 + dy,
        Lng = Lng0 + (dx + errorM) / (111320.0 * Math.Cos(Lat0 * Math.PI / 180)),
        Lat = Lat0 + dy / 111320.0
    };

    /// <summary>
    /// Three non-collinear points with no error: 1000 m east and 800 m north of the origin.
    /// Point(1000, 0) gets Lng ≈ 114 + 1000/95420 ≈ 114.01048, since cos 31° ≈ 0.8572 gives about
    /// 95420 m per degree of longitude. Point(0, 800) gets Lat ≈ 31 + 800/111320 ≈ 31.00719. An
    /// affine fit reproduces them exactly, which is why the RMSE stays below 1.
    /// </summary>
    private static readonly CadAssocPointDto[] Consistent = [Point(0, 0), Point(1000, 0), Point(0, 800)];

    /// <summary>
    /// CAD must connect first, because the map session is opened for the drawing CAD reports. The
    /// status's raw text is the assert message, so a failed map connection shows its reason.
    /// </summary>
    private static async Task<AppFacade> ConnectedAsync(bool validated = true)
    {
        var facade = new AppFacade();
        Assert.True(await facade.ConnectCadAsync(5000));
        var status = JsonSerializer.SerializeToElement(await facade.ConnectCadMapAsync());
        Assert.True(status.GetProperty("connected").GetBoolean(), status.GetRawText());
        if (validated)
            Assert.Equal("ok", Status(await facade.CadMapSetAssocAsync(Consistent)));
        return facade;
    }

    /// <summary>
    /// Serializes any result and reads its "status". GetProperty throws KeyNotFoundException when
    /// the result has no such property.
    /// </summary>
    private static string? Status(object result) => JsonSerializer.SerializeToElement(result).GetProperty("status").GetString();

    /// <summary>What the map user does, through the stand-in's map-side ops.</summary>
    private static async Task<JsonElement> MapSide(string op, object payload)
    {
        // A new client for each call, apart from the facade's own, so these map-user ops never go
        // through the app's session.
        using var client = new CadBridgeClient();
        return await client.RpcAsync<JsonElement>(op, payload);
    }

    [Fact]
    public async Task Connect_ReadsSessionAndSettings_WithoutDiscoveryFileIsAClearError()
    {
        await using var facade = await ConnectedAsync(validated: false);
        // A session id must exist once the map connection succeeds.
        Assert.False(string.IsNullOrEmpty(facade.CadMap.Client.SessionId));
        // The app's map session is opened for the drawing CAD connected for.
        using var cadSide = await facade.Ipc.SendCommandAsync("LS_CADMAP_CONNECT", new { });
        // The document id CAD reports for its drawing, compared below with the one the map session
        // was opened for.
        var documentId = cadSide.RootElement.GetProperty("data").GetProperty("documentId").GetString();
        // Connecting a second time on the same facade is allowed and reports the same document.
        var status = JsonSerializer.SerializeToElement(await facade.ConnectCadMapAsync());
        Assert.Equal(documentId, status.GetProperty("documentId").GetString());
        // The settings read at connect carry an AssocMaxRmseM of 5, the limit that inconsistent
        // points are judged against.
        Assert.Equal(5, facade.CadMap.Settings.AssocMaxRmseM);

        var discovery = CadBridgeClient.CandidateDiscoveryPaths()[0];
        // Moving the first candidate path aside is enough to make the connect fail with the
        // discovery-file message.
        File.Move(discovery, discovery + ".off");
        try
        {
            var offline = JsonSerializer.SerializeToElement(await facade.ConnectCadMapAsync());
            Assert.False(offline.GetProperty("connected").GetBoolean());
            Assert.Contains("未找到 CAD 桥接发现文件", offline.GetProperty("message").GetString());
        }
        finally
        {
            // Put back in finally so that later connects in this and other tests still find the
            // bridge, even when an assert fails.
            File.Move(discovery + ".off", discovery);
        }
    }

    [Fact]
    public async Task AssociationPoints_ConsistentValidate_InconsistentOrTooFewAreInvalidAndSendingStaysRefused()
    {
        await using var facade = await ConnectedAsync(validated: false);
        var ok = JsonSerializer.SerializeToElement(await facade.CadMapSetAssocAsync(Consistent));
        Assert.True(ok.GetProperty("validated").GetBoolean());
        // The consistent points fit with almost no residual.
        Assert.True(ok.GetProperty("rmseM").GetDouble() < 1);

        // One point entity in CAD coordinates, 10 m east and 10 m north of the origin, used to try
        // a send.
        using var entity = JsonDocument.Parse("{\"entities\":[{\"syncId\":\"p1\",\"geometryCad\":{\"type\":\"Point\",\"coordinates\":[500010,3430010]}}]}");
        // Two bad sets. The first has four points whose fourth longitude is off by 60 m east, an
        // error one affine fit cannot absorb, so the RMSE goes over the limit. The second is a
        // single point, which cannot fix a transform. Each set replaces the Consistent points
        // validated above, so a failed validation must also drop the earlier good one.
        foreach (var points in new[] { [Point(0, 0), Point(1000, 0), Point(0, 800), Point(1000, 800, errorM: 60)], new[] { Point(0, 0) } })
        {
            Assert.Equal("invalid", Status(await facade.CadMapSetAssocAsync(points)));
            // The send is refused before anything reaches the bridge, with this exact message.
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => facade.CadMap.SendSelectionFromParamsAsync(entity.RootElement));
            Assert.Equal("坐标系未校验，拒绝发送", ex.Message);
        }
    }

    [Fact]
    public async Task SendSelection_AcceptedAfterValidation_AndTheMapHoldsTheEntities()
    {
        await using var facade = await ConnectedAsync();
        // Random suffix, so entities the bridge already holds from other tests cannot satisfy the
        // Contains below.
        var id = "cad-" + Guid.NewGuid().ToString("N")[..8];
        // A polyline from the CAD origin to 100 m east and 50 m north.
        using var p = JsonDocument.Parse($"{{\"entities\":[{{\"syncId\":\"{id}\",\"kind\":\"polyline\",\"geometryCad\":{{\"type\":\"LineString\",\"coordinates\":[[500000,3430000],[500100,3430050]]}}}}]}}");

        var sent = JsonSerializer.SerializeToElement(await facade.CadMap.SendSelectionFromParamsAsync(p.RootElement));

        Assert.True(sent.GetProperty("sent").GetBoolean());
        // map.entities lists everything CAD has sent; the new syncId must be among them.
        var held = await MapSide("map.entities", new { });
        Assert.Contains(held.GetProperty("entities").EnumerateArray(), e => e.GetProperty("syncId").GetString() == id);
    }

    [Fact]
    public async Task MapObjects_ReachCadByReceiveAndByHeartbeat()
    {
        await using var facade = await ConnectedAsync();
        // At Lng0/Lat0, so under the Consistent transform its CAD position is X0/Y0.
        var well = new { syncId = "m1", name = "井", geometryMap = new { type = "Point", coordinates = new[] { Lng0, Lat0 } } };

        // Receive_Click, with the heartbeat held back by the CAD focus guard.
        facade.CadMap.CanReceiveMapToCad = () => false;
        // The bridge queues the object for every open session, including this facade's.
        await MapSide("map.addObjects", new { objects = new[] { well } });
        // Drains this session's queue into draw ops. The heartbeat is held back, so it cannot take
        // the object first.
        var received = await facade.CadMap.ReceiveFromMapAsync();
        var ops = JsonSerializer.SerializeToElement(received).GetProperty("drawOps");
        Assert.Equal("井", ops[0].GetProperty("text").GetString());
        // Precision 0 rounds both values to whole metres, enough to show the map point landed on
        // X0.
        Assert.Equal(X0, ops[0].GetProperty("pos")[0].GetDouble(), 0);
        // CadMapWindow hands the ops to CAD, which draws and confirms those very ops.
        using (var confirmed = await facade.Ipc.SendCommandAsync("LS_CADMAP_RECEIVE", new { drawOps = ops }))
            Assert.Equal(ops.GetRawText(), confirmed.RootElement.GetProperty("data").GetProperty("drawOps").GetRawText());

        // The heartbeat path delivers the next object once, through ForwardCadMapDrawOpsAsync.
        var delivered = new TaskCompletionSource<object>();
        // TrySetResult, because a later heartbeat firing the event again must not throw.
        facade.CadMap.MapToCadReady += r => delivered.TrySetResult(r);
        // Lets the heartbeat deliver again while the IPC link is up.
        facade.CadMap.CanReceiveMapToCad = () => facade.Ipc.IsConnected;
        // A copy of the same object. The first one was already drained by the receive, so only
        // this one is pending.
        await MapSide("map.addObjects", new { objects = new[] { well with { } } });
        // WaitAsync throws a TimeoutException if no heartbeat forwards anything within 10 s.
        var r = await delivered.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Exactly one entity: the new object arrives once and the earlier one does not come back.
        Assert.Equal(1, JsonSerializer.SerializeToElement(r).GetProperty("entityCount").GetInt32());
    }

    [Fact]
    public async Task Viewports_MoveTheOtherSideByTheTransform_AndFollowModesDriveIt()
    {
        await using var facade = await ConnectedAsync();
        // The same fit the app derives from the points, used here only to compute expected values.
        var t = CadAffineSolver.Solve(Consistent);

        // Match view: the map viewport reaches CAD in CAD coordinates.
        await MapSide("map.setViewport", new { bounds = new[] { Lng0, Lat0, Lng0 + 0.01, Lat0 + 0.005 } });
        // TryViewportZoom pulls [minX, minY, maxX, maxY] out of the match result; the ! asserts
        // that a zoom was found.
        var zoom = CadMapService.TryViewportZoom(await facade.CadMap.MatchViewAsync())!;
        var (ex, ey) = CadAffineSolver.LngLatToCad(t, Lng0 + 0.01, Lat0 + 0.005);
        // The west edge at Lng0 maps to X0.
        Assert.Equal(X0, zoom[0], 1);
        // The east and north edges are 0.01° and 0.005° from the origin, about 954 m east and 557
        // m north, taken exactly from t.
        Assert.Equal(ex, zoom[2], 6);
        Assert.Equal(ey, zoom[3], 6);
        // Zooms CAD to a known 200 × 100 m box at the origin, the view the sync step below reads
        // back.
        using var match = await facade.Ipc.SendCommandAsync("LS_CADMAP_MATCH_VIEW", new { minX = X0, minY = Y0, maxX = X0 + 200, maxY = Y0 + 100 });
        Assert.True(match.RootElement.GetProperty("ok").GetBoolean());

        // Sync viewport (SyncViewport_Click): CAD answers the view it was zoomed to, and the read
        // leaves the map where it was; the app then moves the map to it.
        using var cad = await facade.Ipc.SendCommandAsync("LS_CADMAP_SYNC_VIEWPORT", new { });
        var d = cad.RootElement.GetProperty("data");
        // CAD reports exactly the box it was zoomed to.
        Assert.Equal(new[] { X0, Y0, X0 + 200, Y0 + 100 }, new[] { "minX", "minY", "maxX", "maxY" }.Select(k => d.GetProperty(k).GetDouble()));
        // The map's east edge is still the one set before, so reading CAD's view did not move the
        // map.
        Assert.Equal(Lng0 + 0.01, (await MapSide("viewport.getMap", new { })).GetProperty("bounds")[2].GetDouble(), 9);
        // Converts CAD's box through the transform and sets it as the map viewport.
        await facade.CadMap.SyncViewportFromCadAsync(d.GetProperty("minX").GetDouble(), d.GetProperty("minY").GetDouble(),
            d.GetProperty("maxX").GetDouble(), d.GetProperty("maxY").GetDouble());
        var bounds = (await MapSide("viewport.getMap", new { })).GetProperty("bounds");
        // The east edge is now CAD's north-east corner in longitude: 200 m east is about 0.0021°.
        Assert.Equal(CadAffineSolver.CadToLngLat(t, X0 + 200, Y0 + 100).Lng, bounds[2].GetDouble(), 9);

        // Follow modes: with "none" the map stays; with mapFollowsCad the heartbeat moves it to CAD's view.
        async Task<double> MapWest() => (await MapSide("viewport.getMap", new { })).GetProperty("bounds")[0].GetDouble();
        using (var none = JsonDocument.Parse("{\"followMode\":\"none\"}"))
            await facade.CadMap.GetOrSetSettingsAsync(none.RootElement);
        // A map view far from the origin, so any move is easy to see in its west edge.
        await MapSide("map.setViewport", new { bounds = new[] { 120.0, 30.0, 120.01, 30.01 } });
        // Gives heartbeats time to run; with mode none the west edge must still be 120.
        await Task.Delay(2500);
        Assert.Equal(120.0, await MapWest());
        using (var follow = JsonDocument.Parse("{\"followMode\":\"mapFollowsCad\"}"))
            await facade.CadMap.GetOrSetSettingsAsync(follow.RootElement);
        // Polls for up to 60 × 100 ms = 6 s until a heartbeat moves the map to CAD's view.
        for (var i = 0; i < 60 && await MapWest() == 120.0; i++) await Task.Delay(100);
        Assert.NotEqual(120.0, await MapWest());
        // With cadFollowsMap CAD is zoomed to the map's view and the map stays where its user put it.
        using (var cadFollows = JsonDocument.Parse("{\"followMode\":\"cadFollowsMap\"}"))
            await facade.CadMap.GetOrSetSettingsAsync(cadFollows.RootElement);
        // A map view 0.02° east of the origin, which CAD should now follow.
        await MapSide("map.setViewport", new { bounds = new[] { Lng0 + 0.02, Lat0, Lng0 + 0.03, Lat0 + 0.005 } });
        // About 1908 m east of X0 (0.02 × 95420).
        var west = CadAffineSolver.LngLatToCad(t, Lng0 + 0.02, Lat0).X;
        async Task<double> CadWest()
        {
            // Reads CAD's current view; the earlier check shows this read leaves the map where it
            // is.
            using var view = await facade.Ipc.SendCommandAsync("LS_CADMAP_SYNC_VIEWPORT", new { });
            return view.RootElement.GetProperty("data").GetProperty("minX").GetDouble();
        }
        // Polls for up to 6 s until CAD's west edge is within 1e-3 m of the map's.
        for (var i = 0; i < 60 && Math.Abs(await CadWest() - west) > 1e-3; i++) await Task.Delay(100);
        Assert.Equal(west, await CadWest(), 3);
        // cadFollowsMap only moves CAD, so the map keeps the view its user set.
        Assert.Equal(Lng0 + 0.02, await MapWest(), 9);
        // The bridge's settings outlive this test, so following is switched off to keep later
        // tests from seeing views move.
        using (var off = JsonDocument.Parse("{\"followMode\":\"none\"}"))
            await facade.CadMap.GetOrSetSettingsAsync(off.RootElement);
    }

    [Fact]
    public async Task BasemapLoadAndClear_AndDemContoursOnTheContourLayer()
    {
        await using var facade = await ConnectedAsync();
        var online = JsonSerializer.SerializeToElement(await facade.CadMap.LoadBasemapAsync("online"));
        // The facade wraps the bridge's answer under "result".
        Assert.Equal("online", online.GetProperty("result").GetProperty("mode").GetString());
        var cleared = JsonSerializer.SerializeToElement(await facade.CadMap.ClearBasemapAsync());
        Assert.Equal("clear", cleared.GetProperty("result").GetProperty("mode").GetString());

        // 0.002° of latitude rise ≈ 11.1 m on the stand-in's surface: levels 100 and 110.
        using var p = JsonDocument.Parse("{\"west\":114.0,\"south\":31.0,\"east\":114.01,\"north\":31.002,\"intervalM\":10}");
        // Takes the bounds and interval as separate properties and returns the contours already
        // converted into CAD draw ops.
        var dem = JsonSerializer.SerializeToElement(await facade.CadMap.DownloadDemAsync(p.RootElement));
        var ops = dem.GetProperty("drawOps").EnumerateArray().ToList();
        Assert.Equal(2, ops.Count);
        Assert.All(ops, op => Assert.Equal("HDG-等高", op.GetProperty("layer").GetString()));
        Assert.All(ops, op => Assert.Equal("polyline", op.GetProperty("op").GetString()));
        // The first contour, level 100, lies on the south edge at Lat0, which maps to Y0.
        Assert.Equal(Y0, ops[0].GetProperty("points")[0][1].GetDouble(), 0);
        // Dem_Click hands the contours to CAD, which draws and confirms those very ops.
        using var confirmed = await facade.Ipc.SendCommandAsync("LS_CADMAP_DOWNLOAD_DEM", new { drawOps = dem.GetProperty("drawOps") });
        Assert.Equal(dem.GetProperty("drawOps").GetRawText(), confirmed.RootElement.GetProperty("data").GetProperty("drawOps").GetRawText());

        // An EPSG code given beside the points leaves the contours converting through the points.
        await facade.CadMapSetAssocAsync(Consistent, 4547);
        Assert.Equal(2, JsonSerializer.SerializeToElement(await facade.CadMap.DownloadDemAsync(p.RootElement)).GetProperty("drawOps").GetArrayLength());
        // Sets the points again without an EPSG code, so later tests see the plain set.
        await facade.CadMapSetAssocAsync(Consistent);
    }

    [Fact]
    public async Task SectionBaseline_RegisteredLocallyAndAtTheBridge()
    {
        // Unvalidated, because attaching a baseline needs no transform.
        await using var facade = await ConnectedAsync(validated: false);
        var id = "sec-" + Guid.NewGuid().ToString("N")[..8];
        using var p = JsonDocument.Parse($"{{\"syncId\":\"{id}\",\"name\":\"干渠\",\"side\":\"left\"}}");

        await facade.CadMap.AttachSectionBaselineAsync(p.RootElement);

        // The baseline is registered in the local section registry with its side kept.
        Assert.Contains(facade.CadMap.Section.Baselines, b => b.SyncId == id && b.Side == "left");
        var held = await MapSide("map.entities", new { });
        // The bridge also lists it among its baselines.
        Assert.Contains(held.GetProperty("baselines").EnumerateArray(), b => b.GetProperty("syncId").GetString() == id);
    }
}
