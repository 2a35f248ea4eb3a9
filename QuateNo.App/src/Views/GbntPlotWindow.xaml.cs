/*
 * Window that lists the stored GBNT plots in a grid, with create, save, delete, split,
 * channel-plot linking and earthwork actions. Each edit writes through GbntPlots with DirtyFlag
 * set to 1, and Refresh then reloads the grid from the store. Split, link and earthwork build a
 * JSON payload, wrap it with CadSend.BuildCadSendPayload and send it through the facade. Without
 * CAD, the split is still saved, the link shows only a count and the earthwork is computed
 * locally.
 */
using System.Text.Json;
using System.Windows;
using QuateNo.Core.Models;
using QuateNo.Core.Services;
using QuateNo.Core.Services.Gbnt;
namespace QuateNo.App.Views;

public partial class GbntPlotWindow : Window
{
    private readonly AppFacade _facade;

    public GbntPlotWindow(AppFacade facade)
    {
        _facade = facade;
        InitializeComponent();
        Loaded += (_, _) => Refresh();
    }

    private void Refresh()
    {
        // ToList is needed because Save_Click reads ItemsSource back as an IList, so the rows
        // edited in the grid are the ones saved.
        PlotGrid.ItemsSource = _facade.GbntPlots.GetAll().ToList();
        StatusText.Text = $"共 {PlotGrid.Items.Count} 个田块";
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        var p = new LsGbntPlot { Name = "新田块", Type = "NT", SaveData = "{}", DirtyFlag = 1 };
        p.Id = _facade.GbntPlots.Insert(p);
        Refresh();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Every row is marked dirty and written, whether or not it changed.
        if (PlotGrid.ItemsSource is not IList<LsGbntPlot> list) return;
        foreach (var p in list)
        {
            p.DirtyFlag = 1;
            // Rows with Id 0 are inserted and all others are updated.
            if (p.Id == 0) _facade.GbntPlots.Insert(p);
            else _facade.GbntPlots.Update(p);
        }
        StatusText.Text = "田块已保存";
        Refresh();
    }

    private async void Split_Click(object sender, RoutedEventArgs e)
    {
        if (PlotGrid.SelectedItem is not LsGbntPlot p) return;
        // Null SaveData is treated as an empty JSON object, both for the split and for the copy
        // below.
        var parts = _facade.GbntSplit.SplitPlot(p.SaveData ?? "{}");
        var saveObj = new Dictionary<string, object?>();
        try
        {
            // Every top-level property except parts and plots is copied over, so the new parts
            // list replaces any old one. If SaveData is not valid JSON or not an object, the catch
            // leaves saveObj empty and only parts is written.
            using var doc = JsonDocument.Parse(p.SaveData ?? "{}");
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                if (prop.Name is "parts" or "plots") continue;
                saveObj[prop.Name] = JsonSerializer.Deserialize<object?>(prop.Value.GetRawText());
            }
        }
        catch { }
        // Each part keeps its index and area, and its ring becomes an array of [x, y] pairs, or
        // null when Ring is null.
        saveObj["parts"] = parts.Select(p => new
        {
            p.Index,
            p.Area,
            ring = p.Ring?.Select(pt => new[] { pt.x, pt.y }),
        }).ToList();
        p.SaveData = JsonSerializer.Serialize(saveObj);
        p.DirtyFlag = 1;
        _facade.GbntPlots.Update(p);
        var msg = $"拆分结果: {parts.Count} 个子块，已写回田块";
        // The split is already stored at this point, so a CAD error only drops the CAD part of the
        // message.
        if (_facade.Ipc.IsConnected)
        {
            try
            {
                var data = JsonSerializer.Serialize(new { savedata = p.SaveData, targetCount = parts.Count });
                using var payload = JsonDocument.Parse(data);
                var computed = CadSend.BuildCadSendPayload("LS_GBNT_PLOT_SPLIT", payload.RootElement);
                var completionDoc = await _facade.SendComputedPayloadToCadAsync("LS_GBNT_PLOT_SPLIT", computed, payload.RootElement);
                msg += $"，{CadSend.DescribeSend(computed, completionDoc)}";
            }
            catch { }
        }
        StatusText.Text = msg;
        Refresh();
    }

    private async void Link_Click(object sender, RoutedEventArgs e)
    {
        var plots = _facade.GbntPlots.GetAll();
        // Channel ids are assigned by position, Q1 for the first plot and so on; a plot without a
        // Uuid is linked by its numeric Id.
        var links = plots.Select((p, i) => new { channelId = $"Q{i + 1}", plotId = p.Uuid ?? p.Id.ToString() }).ToList();
        // Without CAD, only the count is shown and nothing is stored.
        if (!await _facade.ConnectCadAsync(3000))
        {
            StatusText.Text = $"渠田关联 {links.Count} 条";
            return;
        }
        using var payload = JsonDocument.Parse(JsonSerializer.Serialize(new { links, linkedCount = links.Count }));
        var computed = CadSend.BuildCadSendPayload("LS_GBNT_DESIGN_CHANNEL_PLOT", payload.RootElement);
        var completionDoc = await _facade.SendComputedPayloadToCadAsync("LS_GBNT_DESIGN_CHANNEL_PLOT", computed, payload.RootElement);
        StatusText.Text = $"渠田关联 {links.Count} 条；{CadSend.DescribeSend(computed, completionDoc)}";
    }

    private async void Earthwork_Click(object sender, RoutedEventArgs e)
    {
        // Two fixed cells with the same ground level of 100, one design 0.4 below it and one 0.4
        // above it, with a cell area of 25.
        var pts = new[] { new { ground = 100.0, design = 99.6 }, new { ground = 100.0, design = 100.4 } };
        using var payload = JsonDocument.Parse(JsonSerializer.Serialize(new { cells = pts, cellArea = 25.0 }));
        GbntEarthworkService.EarthworkResult res;
        if (await _facade.ConnectCadAsync(3000))
        {
            var computed = CadSend.BuildCadSendPayload("LS_GBNT_EARTHWORK_CALC", payload.RootElement);
            var completionDoc = await _facade.SendComputedPayloadToCadAsync("LS_GBNT_EARTHWORK_CALC", computed, payload.RootElement);
            StatusText.Text = CadSend.DescribeSend(computed, completionDoc);
            return;
        }
        // The local calculation runs only when CAD cannot be reached.
        res = _facade.GbntEarthwork.ComputeGrid(new[] { (100.0, 99.6), (100.0, 100.4) }, 25, 15);
        StatusText.Text = $"挖 {res.CutVolume:0.#} 填 {res.FillVolume:0.#}（CAD 未连接）";
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Rows not yet stored (Id 0) are skipped.
        if (PlotGrid.SelectedItem is LsGbntPlot p && p.Id > 0)
        {
            _facade.GbntPlots.Delete(p.Id);
            Refresh();
        }
    }
}
