/*
 * A window that holds one list of canal slope nodes and lets the user build, adjust, draw and
 * export it. Import fills the list from a spreadsheet or text file. The HDM, interpolation and
 * control-point actions each pass the current list to a facade service and replace it with the
 * result. Drawing and exporting read the list without changing it. Each change ends in Refresh, so
 * the grid and node count always show the latest list.
 */
using System.Text.Json;
using System.Windows;
using QuateNo.Core.Services;
using QuateNo.Core.Services.Canal;
using QuateNo.Core.Services.Common;
using QuateNo.Core.Services.Excel;
using Microsoft.Win32;

namespace QuateNo.App.Views;

public partial class VerticalSlopeWindow : Window
{
    private readonly AppFacade _facade;
    /// <summary>
    /// Starts empty, so actions used before an import work on no nodes. Handlers assign a new list
    /// rather than editing this one in place.
    /// </summary>
    private List<CanalVerticalSlopeService.SlopeNode> _nodes = [];

    public VerticalSlopeWindow(AppFacade facade)
    {
        _facade = facade;
        InitializeComponent();
    }

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "Excel/CSV|*.xlsx;*.xls;*.csv;*.txt;*.tsv" };
        if (dlg.ShowDialog() != true) return;
        // Rows are imported into the first project that GetAll returns. With no project, a message
        // is shown and nothing is read.
        var projects = _facade.Projects.GetAll();
        if (projects.Count == 0) { MessageBox.Show("请先创建项目"); return; }
        var sections = await _facade.ExcelImport.ImportFileAsync(dlg.FileName, projects[0].Id);
        _nodes = sections.Select(r => {
            // Each stored row is read back into its CanalSectionRow (a named row's JSON or a
            // two-column chainage/invert row). If nothing is read, the row becomes a node at
            // RowIndex × 20 with inverts 102 and 100; for example, row 3 gives chainage 60.
            var d = CanalExcelImportService.TryFromDbRow(r);
            return d != null ? new CanalVerticalSlopeService.SlopeNode(d.SurveyChainage, d.DesignChainage, d.OriginalInvert, d.DesignInvert, false, "")
                : new CanalVerticalSlopeService.SlopeNode(r.RowIndex * 20, r.RowIndex * 20, 102, 100, false, "");
        }).ToList();
        // If the import yields no rows, the raw file text is parsed directly instead. Nodes from
        // this path keep their remarks.
        if (_nodes.Count == 0)
        {
            var d = _facade.ExcelImport.ParseContent(await File.ReadAllTextAsync(dlg.FileName), projects[0].Id);
            _nodes = d.Select(n => new CanalVerticalSlopeService.SlopeNode(n.SurveyChainage, n.DesignChainage, n.OriginalInvert, n.DesignInvert, false, n.Remark)).ToList();
        }
        Refresh();
    }

    private void Hdm_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "HDM|*.hdm;*.txt" };
        if (dlg.ShowDialog() != true) return;
        var hdm = HdmExportService.ParseHdm(File.ReadAllText(dlg.FileName));
        // The nodes are only as current as the last action, so HDM ground is applied to whatever
        // list exists, including an empty one.
        _nodes = _facade.VerticalSlope.ApplyHdmGround(_nodes, hdm).ToList();
        Refresh();
        // The count is the number of parsed HDM entries, not the number of nodes that received a
        // ground value.
        StatusText.Text = $"已套用 {hdm.Count} 个 HDM 断面高程";
    }

    private void Interp_Click(object sender, RoutedEventArgs e)
    {
        _nodes = _facade.VerticalSlope.InterpolateEmptyDesign(_nodes).ToList();
        Refresh();
    }

    private async void Draw_Click(object sender, RoutedEventArgs e)
    {
        // Only design chainage, design invert and ground elevation reach the section computation.
        // Survey chainage and original invert are left out.
        var r = _facade.VerticalSection.Compute(_nodes.Select(n => (n.DesignChainage, n.DesignInvert, n.GroundElev)).ToList());
        var p = _facade.VerticalSection.BuildIpcParams(1, r);
        // The section is computed before connecting. If the connection fails, the result is
        // dropped and only the status changes.
        if (!await _facade.ConnectCadAsync(3000)) { StatusText.Text = "CAD 未连接"; return; }
        using var doc = JsonDocument.Parse(JsonSerializer.Serialize<object>(p));
        using var reply = await _facade.SendComputedToCadAsync("LS_CANAL_VERTICAL_SECTION", doc.RootElement);
        // Success needs an "ok" property that is true. A missing property or false shows the
        // unconfirmed message.
        StatusText.Text = reply.RootElement.TryGetProperty("ok", out var ok) && ok.GetBoolean() ? "已发送纵坡到 CAD" : "CAD 未确认纵坡";
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog { Filter = "CSV|*.csv|Excel|*.xlsx", FileName = "纵坡导出.csv" };
        if (dlg.ShowDialog() != true) return;
        // The case-insensitive check means "a.XLSX" goes to Excel. Any other name, whatever its
        // extension, is written as CSV text.
        if (dlg.FileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
            _facade.VerticalSlope.ExportToXlsx(_nodes, dlg.FileName);
        else File.WriteAllText(dlg.FileName, _facade.VerticalSlope.ExportToCsv(_nodes));
        // CAD is told about the export only if a connection already exists. No connection is
        // attempted here. CAD writes its own copy, not over the user's file.
        if (_facade.Ipc.IsConnected)
            _facade.Ipc.SendCommandAsync("LS_CANAL_VERTICAL_SECTION", new { action = "export", chainagePoints = _nodes.Select(n => new { chainage = n.DesignChainage, invert = n.DesignInvert, ground = n.GroundElev }).ToList() });
        StatusText.Text = $"已导出 {dlg.FileName}";
    }

    private void Control_Click(object sender, RoutedEventArgs e)
    {
        if (_nodes.Count == 0) return;
        // The first and last nodes become the controls. For nodes at 0, 20 and 200, the chainages
        // are {0, 200}. A single node supplies its chainage twice.
        var controlChainages = new[] { _nodes[0].DesignChainage, _nodes[_nodes.Count - 1].DesignChainage };
        _nodes = _facade.VerticalSlope.ApplyControlNodes(_nodes, new CanalVerticalSlopeService.BaseInfo(1e-3, 20, controlChainages)).ToList();
        Refresh();
        // Reports how many nodes the service marked as controls, which may differ from the two
        // chainages passed in.
        StatusText.Text = $"已标记 {_nodes.Count(n => n.IsControl)} 个控制点";
    }

    private void ExportHdm_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog { Filter = "HDM|*.hdm|CSV|*.csv", FileName = "纵坡.hdm" };
        if (dlg.ShowDialog() != true) return;
        var svc = new HdmExportService();
        if (dlg.FileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            svc.FromPlane(_nodes.Select(n => (n.DesignChainage, 0.0, n.GroundElev, n.GroundElev)).ToList(), dlg.FileName);
        else
        {
            // Each station gets a three-point profile at offsets -5, 0 and 5, with the sides 0.4
            // above ground. Ground 100 gives 100.4, 100 and 100.4.
            var stations = _nodes.Select(n => new HdmExportService.HdmStation(
                n.DesignChainage,
                new[] { new HdmExportService.HdmOffset(-5, n.GroundElev + 0.4), new HdmExportService.HdmOffset(0, n.GroundElev), new HdmExportService.HdmOffset(5, n.GroundElev + 0.4) },
                n.GroundElev)).ToList();
            svc.FromCrossSections(stations, true, "比例尺: 横向 1:100 纵向 1:100", true, dlg.FileName);
        }
        StatusText.Text = $"已导出 HDM {dlg.FileName}";
    }

    /// <summary>
    /// Clearing ItemsSource first makes the grid re-read the list even when the same list instance
    /// is assigned again.
    /// </summary>
    private void Refresh() { NodeGrid.ItemsSource = null; NodeGrid.ItemsSource = _nodes; StatusText.Text = $"{_nodes.Count} 个节点"; }
}
