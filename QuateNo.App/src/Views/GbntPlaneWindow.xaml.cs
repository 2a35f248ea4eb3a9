/*
 * Window that edits plane and cross-section scales and canal and road types in the facade's
 * GbntTypes library, and sends centerline and monomer commands to CAD. Save buttons write straight
 * to the library and use fixed values for every field the window has no box for. Every CAD button
 * goes through SendComputed, which reports only whether the reply carried ok true. The monomer
 * buttons build locally first, then try to connect, and skip the send when the connection fails.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows;
using QuateNo.Core.Services;
using QuateNo.Core.Services.Gbnt;

namespace QuateNo.App.Views;

public partial class GbntPlaneWindow : Window
{
    private readonly AppFacade _facade;

    public GbntPlaneWindow(AppFacade facade)
    {
        _facade = facade;
        InitializeComponent();
        // Joint material choices are fixed here; SaveCanal falls back to the first entry when
        // nothing is selected.
        JointCombo.ItemsSource = new[] { "聚乙烯闭孔泡沫板", "沥青杉木板" };
        JointCombo.SelectedIndex = 0;
        StyleCombo.ItemsSource = GbntTypeLibraryService.ExistingCanalStyles;
        StyleCombo.SelectedIndex = 0;
        // Both scale boxes are filled and read with invariant formatting, so a fractional scale
        // always uses a dot as its decimal separator.
        ScaleBox.Text = _facade.GbntTypes.GetPlaneScale().ToString(CultureInfo.InvariantCulture);
        CrossScaleBox.Text = _facade.GbntTypes.GetCrossScale().ToString(CultureInfo.InvariantCulture);
    }

    private void SaveScale_Click(object sender, RoutedEventArgs e)
    {
        // Text that is not a number, zero and negative values all fall back to 1000; e.g. "0"
        // saves 1:1000, while "500" saves 1:500.
        if (!double.TryParse(ScaleBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var s) || s <= 0) s = 1000;
        _facade.GbntTypes.SetPlaneScale(s);
        StatusText.Text = $"平面比例已设为 1:{s}（图纸单位毫米）";
    }

    private void SaveCanal_Click(object sender, RoutedEventArgs e)
    {
        // Only the name, joint material and style come from the form; the numbers 20 and 6000, the
        // two empty strings and the two invert rows ("0" at 100.0, "J" at 99.5) are the same for
        // every saved canal. The name is trimmed but not checked for being empty.
        _facade.GbntTypes.SaveCanal(new GbntTypeLibraryService.CanalType(
            CanalNameBox.Text.Trim(),
            JointCombo.SelectedItem?.ToString() ?? "聚乙烯闭孔泡沫板",
            20, 6000, "", "",
            StyleCombo.SelectedItem?.ToString() ?? "土沟",
            new[]
            {
                new GbntTypeLibraryService.InvertRow("0", 100.0, "", ""),
                new GbntTypeLibraryService.InvertRow("J", 99.5, "", ""),
            }));
        StatusText.Text = "渠道类型已保存";
    }

    private void SaveRoad_Click(object sender, RoutedEventArgs e)
    {
        double pw;
        // The parse result is ignored: on failure pw stays 0, so it takes the same 3000 default as
        // a zero or negative width.
        double.TryParse(PavementBox.Text, out pw);
        if (pw <= 0) pw = 3000;
        // Only the name and pavement width come from the form; both sides get identical fixed
        // values.
        _facade.GbntTypes.SaveRoad(new GbntTypeLibraryService.RoadType(
            RoadNameBox.Text.Trim(), pw, 0.1, "通用挡墙", 250, 20, "碎石", "通用挡墙", 250, 20, "碎石"));
        StatusText.Text = "道路类型已保存";
    }

    private void SaveCrossScale_Click(object sender, RoutedEventArgs e)
    {
        // Same rule as the plane scale, but with 100 as the fallback.
        if (!double.TryParse(CrossScaleBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var s) || s <= 0) s = 100;
        _facade.GbntTypes.SetCrossScale(s);
        StatusText.Text = $"横断出图比例已设为 1:{s}";
    }

    /// <summary>
    /// The payload is serialized and parsed again because the facade takes a JsonElement. The
    /// document is disposed only after the send completes, because the element cannot be used once
    /// its document is disposed. Returns whether CAD answered ok; a failed send is shown and gives false.
    /// </summary>
    private async Task<bool> SendComputed(string command, object payload)
    {
        var completionDoc = JsonDocument.Parse(JsonSerializer.Serialize(payload));
        try
        {
            using var reply = await _facade.SendComputedToCadAsync(command, completionDoc.RootElement);
            // A reply without an ok property set to boolean true, including false or a string
            // "true", counts as unconfirmed.
            return reply.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message);
            return false;
        }
        finally
        {
            completionDoc.Dispose();
        }
    }

    private async void Centerline_Click(object sender, RoutedEventArgs e)
    {
        // A failed connection stops here with its own status, instead of showing the unconfirmed
        // message.
        if (!await _facade.ConnectCadAsync(3000)) { StatusText.Text = "CAD 未连接"; return; }
        var sent = await SendComputed("LS_GBNT_CENTERLINE", new
        {
            lines = new[]
            {
                new
                {
                    // The line is a fixed 80-unit segment along the x axis from the origin; only
                    // the type name is taken from the form.
                    kind = "irrigation",
                    layer = "HDG_GBNT_CHANNEL",
                    points = new[] { new[] { 0.0, 0.0 }, new[] { 80.0, 0.0 } },
                    typeName = CanalNameBox.Text.Trim(),
                },
            },
        });
        StatusText.Text = sent ? "已发送中心线" : "CAD 未确认中心线";
    }

    private async void CanalMonomer_Click(object sender, RoutedEventArgs e)
    {
        // A name not found in the library gets a temporary type with 10 and 4000 in place of the
        // saved 20 and 6000; this fallback is not saved.
        var type = _facade.GbntTypes.GetCanal(CanalNameBox.Text.Trim()) ?? new GbntTypeLibraryService.CanalType(
            CanalNameBox.Text.Trim(), "聚乙烯闭孔泡沫板", 10, 4000, "", "",
            StyleCombo.SelectedItem?.ToString() ?? "土沟",
            new[]
            {
                new GbntTypeLibraryService.InvertRow("0", 100.0, "", ""),
                new GbntTypeLibraryService.InvertRow("J", 99.5, "", ""),
            });
        // The monomer is built before the connection attempt, so it runs even when CAD is
        // unreachable.
        var local = _facade.GbntMonomer.BuildCanalMonomer(type, 100, 1.2, 0.8);
        var sent = false;
        if (await _facade.ConnectCadAsync(3000))
        {
            // The cross-section command is reused with monomer set, and kind separates the canal
            // case from the road case.
            sent = await SendComputed("LS_GBNT_CROSS_SECTION", new
            {
                monomer = true,
                kind = "canal",
                typeName = type.Name,
                existingStyle = type.ExistingStyle,
                jointMaterial = type.JointMaterial,
            });
        }
        StatusText.Text = sent ? "渠单体已发送（复用 CROSS_SECTION）" : "渠单体未发送";
    }

    private async void RoadMonomer_Click(object sender, RoutedEventArgs e)
    {
        // A name not in the library gets an unsaved road type with a 3000 pavement width.
        var type = _facade.GbntTypes.GetRoad(RoadNameBox.Text.Trim()) ?? new GbntTypeLibraryService.RoadType(
            RoadNameBox.Text.Trim(), 3000, 0.1, "挡墙", 250, 20, "碎石", "挡墙", 250, 20, "碎石");
        _facade.GbntMonomer.BuildRoadMonomer(type);
        var sent = false;
        if (await _facade.ConnectCadAsync(3000))
        {
            sent = await SendComputed("LS_GBNT_CROSS_SECTION", new
            {
                monomer = true,
                kind = "road",
                typeName = type.Name,
                pavementWidth = type.PavementWidth,
            });
        }
        StatusText.Text = sent ? "路单体已发送（复用 CROSS_SECTION）" : "路单体未发送";
    }
}
