/*
 * A WPF window that links a CAD plugin, reached over `_facade.Ipc`, with a map bridge reached
 * through `_facade` and `_facade.CadMap`. Each button handler awaits one facade call, logs the
 * result as JSON and catches any exception into the log. Results that carry `drawOps` are passed
 * to `ForwardDrawOpsToCadAsync`, which sends them to CAD and needs an `ok: true` reply.
 * Association points build up in `_points` until Validate sends them. Most CAD-side steps first
 * check `Ipc.IsConnected`.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using QuateNo.Core.CadMap;
using QuateNo.Core.Services;

namespace QuateNo.App.Views;

/// <summary>CAD ↔ 天地图会话窗口（PC 端）。</summary>
public partial class CadMapWindow : Window
{
    private readonly AppFacade _facade;
    /// <summary>
    /// Only AddPoint_Click adds to this list, and nothing here removes entries, so Validate_Click
    /// sends every point added since the window opened.
    /// </summary>
    private readonly List<CadAssocPointDto> _points = new();

    public CadMapWindow(AppFacade facade)
    {
        InitializeComponent();
        _facade = facade;
        // Sample values fill the boxes so a point can be added without typing.
        CadXBox.Text = "500000";
        CadYBox.Text = "3500000";
        LngBox.Text = "114";
        LatBox.Text = "31";
    }

    private void Log(string msg)
    {
        // Each entry is timestamped and the log scrolls to its end; the status bar shows the
        // newest message until a later assignment replaces it.
        LogBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {msg}\n");
        LogBox.ScrollToEnd();
        StatusText.Text = msg;
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var status = await _facade.ConnectCadMapAsync();
            // The status is serialized and reparsed so its fields can be read by name whatever its
            // CLR type is.
            var json = JsonSerializer.Serialize(status);
            Log(json);
            using var doc = JsonDocument.Parse(json);
            // Only a JSON `true` counts as connected; a missing or non-boolean property means not
            // connected.
            var connected = doc.RootElement.TryGetProperty("connected", out var connectedEl) && connectedEl.ValueKind == JsonValueKind.True;
            var msg = doc.RootElement.TryGetProperty("status", out var statusEl) ? statusEl.GetString() : "";
            if (!connected || msg == "error")
            {
                // This runs after Log, so it replaces the status text Log just set.
                StatusText.Text = "未连接到地图桥接（请先启动 ls-map-pc）";
            }
        }
        catch (Exception ex)
        {
            Log($"连接失败: {ex.Message}");
        }
    }

    private void AddPoint_Click(object sender, RoutedEventArgs e)
    {
        // Parsing uses the current culture; if any one box fails, no point is added.
        if (!double.TryParse(CadXBox.Text, out var x) || !double.TryParse(CadYBox.Text, out var y) ||
            !double.TryParse(LngBox.Text, out var lng) || !double.TryParse(LatBox.Text, out var lat))
        {
            Log("关联点数值无效");
            return;
        }
        // The label uses the count before adding, so the first point is P1 and the third is P3.
        _points.Add(new CadAssocPointDto { CadX = x, CadY = y, Lng = lng, Lat = lat, Label = $"P{_points.Count + 1}" });
        Log($"已添加关联点 #{_points.Count}: ({x},{y}) -> {lng},{lat}");
    }

    private async void Validate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // An empty or non-numeric EPSG box gives null instead of failing.
            int? epsg = int.TryParse(EpsgBox.Text, out var ep) ? ep : null;
            var r = await _facade.CadMapSetAssocAsync(_points, epsg);
            Log(JsonSerializer.Serialize(r));
        }
        catch (Exception ex)
        {
            Log($"校验失败: {ex.Message}");
        }
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // An empty object is sent to the bridge when CAD is disconnected or returns no
            // non-empty `entities` array.
            object cachedParams = new { };
            if (_facade.Ipc.IsConnected)
            {
                var selected = await _facade.Ipc.SendCommandAsync("LS_CADMAP_SEND_SELECTION", new { });
                if (selected?.RootElement.TryGetProperty("data", out var data) == true
                    && data.TryGetProperty("entities", out var ents)
                    && ents.ValueKind == JsonValueKind.Array
                    && ents.GetArrayLength() > 0)
                {
                    // The entities array is copied into a new object under an `entities` property.
                    cachedParams = new { entities = JsonSerializer.Deserialize<object?>(ents.GetRawText())! };
                }
            }

            // The parameters are serialized and reparsed because the service takes a JsonElement.
            var cacheJson = JsonSerializer.Serialize(cachedParams);
            using var cacheDoc = JsonDocument.Parse(cacheJson);
            var r = await _facade.CadMap.SendSelectionFromParamsAsync(cacheDoc.RootElement);
            Log(JsonSerializer.Serialize(r));
        }
        catch (Exception ex)
        {
            Log($"发送失败: {ex.Message}");
        }
    }

    private async void Receive_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Checking before the map call means the bridge is never asked to hand over objects
            // that CAD could not receive.
            if (!_facade.Ipc.IsConnected)
            {
                Log("请先连接 CAD，地图对象将继续保留在待接收队列");
                return;
            }
            var r = await _facade.CadMap.ReceiveFromMapAsync();
            Log(JsonSerializer.Serialize(r));
            // An exception from forwarding, such as CAD rejecting the draw, lands in the catch
            // below.
            await ForwardDrawOpsToCadAsync(r, "LS_CADMAP_RECEIVE");
        }
        catch (Exception ex) { Log($"接收失败: {ex.Message}"); }
    }

    private async void MatchView_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var r = await _facade.CadMap.MatchViewAsync();
            Log(JsonSerializer.Serialize(r));
            // The zoom array is read as [minX, minY, maxX, maxY], so it needs at least four
            // values.
            var zoom = CadMapService.TryViewportZoom(r);
            if (zoom is not null && zoom.Length >= 4 && _facade.Ipc.IsConnected)
            {
                await _facade.Ipc.SendCommandAsync("LS_CADMAP_MATCH_VIEW",
                    new { minX = zoom[0], minY = zoom[1], maxX = zoom[2], maxY = zoom[3] });
                Log("已向 CAD 下发地图视口 ZoomWindow");
            }
            else Log("无 zoomWindow，未下发 CAD");
        }
        catch (Exception ex) { Log($"匹配视图失败: {ex.Message}"); }
    }

    private async void Basemap_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Requests the online basemap with a null second argument.
            var r = await _facade.CadMap.LoadBasemapAsync("online", null);
            Log(JsonSerializer.Serialize(r));
            await ForwardDrawOpsToCadAsync(r, "LS_CADMAP_LOAD_BASEMAP");
        }
        catch (Exception ex) { Log($"底图失败: {ex.Message}"); }
    }

    private async void Dem_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The DEM request uses fixed demo parameters: provider `synthetic-demo`, interval 10.
            using var param = JsonDocument.Parse("{\"providerId\":\"synthetic-demo\",\"intervalM\":10}");
            var r = await _facade.CadMap.DownloadDemAsync(param.RootElement);
            Log("DEM（演示，工程不可用）: " + JsonSerializer.Serialize(r));
            await ForwardDrawOpsToCadAsync(r, "LS_CADMAP_DOWNLOAD_DEM");
        }
        catch (Exception ex) { Log($"DEM 失败: {ex.Message}"); }
    }

    private async Task ForwardDrawOpsToCadAsync(object r, string command)
    {
        // Returns without logging when CAD is disconnected, so callers go on as if nothing needed
        // sending.
        if (!_facade.Ipc.IsConnected)
        {
            return;
        }

        var json = JsonSerializer.Serialize(r);
        using var doc = JsonDocument.Parse(json);
        // A missing, non-array or empty `drawOps` is logged and skipped rather than sent.
        if (!doc.RootElement.TryGetProperty("drawOps", out var ops)
            || ops.ValueKind != JsonValueKind.Array
            || ops.GetArrayLength() == 0)
        {
            Log("无 drawOps 可下发 CAD");
            return;
        }

        var response = await _facade.Ipc.SendCommandAsync(
            command,
            new { drawOps = JsonSerializer.Deserialize<object?>(ops.GetRawText()) });
        // A null reply, a missing `ok`, or `ok` false all throw. GetBoolean also throws if `ok` is
        // not a boolean. The exception goes to the calling handler's catch.
        if (response is null
            || !response.RootElement.TryGetProperty("ok", out var ok)
            || !ok.GetBoolean())
        {
            throw new InvalidOperationException($"CAD 落图失败：{response?.RootElement.GetRawText()}");
        }

        Log("CAD 已确认落图成功");
    }

    private async void SyncViewport_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!_facade.Ipc.IsConnected)
            {
                Log("请先加载 CAD 插件并连接 CAD");
                return;
            }
            var cadReply = await _facade.Ipc.SendCommandAsync("LS_CADMAP_SYNC_VIEWPORT", new { });
            // A missing coordinate makes GetProperty throw, and a non-numeric one makes GetDouble
            // throw; both are caught and logged.
            if (cadReply is null || !cadReply.RootElement.TryGetProperty("data", out var data))
                throw new InvalidOperationException("CAD 未返回视口");
            var r = await _facade.CadMap.SyncViewportFromCadAsync(
                data.GetProperty("minX").GetDouble(), data.GetProperty("minY").GetDouble(),
                data.GetProperty("maxX").GetDouble(), data.GetProperty("maxY").GetDouble());
            Log(JsonSerializer.Serialize(r));
        }
        catch (Exception ex) { Log($"同步视口失败: {ex.Message}"); }
    }

    private async void ClearBasemap_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!_facade.Ipc.IsConnected)
            {
                Log("请先连接 CAD");
                return;
            }
            // 先让 CAD 清图
            var cadReply = await _facade.Ipc.SendCommandAsync("LS_CADMAP_CLEAR_BASEMAP", new { });
            // The bridge cache below is cleared even when CAD gives no reply.
            Log(cadReply?.RootElement.GetRawText() ?? "CAD 未响应");
            // 再清桥接端缓存
            await _facade.CadMap.ClearBasemapAsync();
        }
        catch (Exception ex) { Log($"清除底图失败: {ex.Message}"); }
    }

    private async void Settings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // With nothing selected, the follow mode sent is `none`.
            var follow = (FollowBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "none";
            // The selected item's text is placed directly into the JSON string.
            using var param = JsonDocument.Parse($"{{\"followMode\":\"{follow}\"}}");
            var r = await _facade.CadMap.GetOrSetSettingsAsync(param.RootElement);
            Log(JsonSerializer.Serialize(r));
        }
        catch (Exception ex) { Log($"设置失败: {ex.Message}"); }
    }
}
