/*
 * Lets the user edit a chosen project's stored section rows in a grid, save or delete them, turn
 * them into cross-section jobs sent to CAD, and preview a longitudinal profile on a canvas.
 * RefreshGrid reloads rows from the store when the window loads, when the project changes, and
 * after saves and deletes. An optional HDM station list loaded from file is kept in _hdm and
 * passed to the batch builder. Batch generation reads rows from the store, so unsaved grid edits
 * are left out, while the preview reads the grid's rows directly.
 */
using System.Windows;
using Microsoft.Win32;
using QuateNo.Core.Models;
using QuateNo.Core.Services;
using QuateNo.Core.Services.Excel;
using QuateNo.Core.Services.Canal;
using QuateNo.Core.Services.Common;

namespace QuateNo.App.Views;

/// <summary>断面数据维护 — 查询/编辑 ls_section_row + 纵断预览</summary>
public partial class SectionRowWindow : Window
{
    private readonly AppFacade _facade;
    private IReadOnlyList<HdmExportService.HdmStation>? _hdm;

    public SectionRowWindow(AppFacade facade)
    {
        _facade = facade;
        InitializeComponent();
        ProjectCombo.ItemsSource = _facade.Projects.GetAll();
        if (ProjectCombo.Items.Count > 0) ProjectCombo.SelectedIndex = 0;
        Loaded += (_, _) => RefreshGrid();
        ProjectCombo.SelectionChanged += (_, _) => RefreshGrid();
    }

    private void RefreshGrid()
    {
        if (ProjectCombo.SelectedItem is not LsProject proj) return;
        // ToList makes ItemsSource an IList, which Save_Click and PreviewVertical_Click cast it
        // to.
        SectionGrid.ItemsSource = _facade.Sections.GetByProjectId(proj.Id).ToList();
        StatusText.Text = $"项目「{proj.ProjectName}」共 {SectionGrid.Items.Count} 行";
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => RefreshGrid();

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (ProjectCombo.SelectedItem is not LsProject proj) return;
        if (SectionGrid.ItemsSource is not IList<LsSectionRow> rows) return;
        // Every row in the list is marked dirty and saved, whether edited or not. A row with Id 0
        // is new, and storing the id that Insert returns keeps a second save from inserting it
        // again.
        foreach (var row in rows)
        {
            row.ProjectId = proj.Id;
            row.DirtyFlag = 1;
            if (row.Id == 0) row.Id = _facade.Sections.Insert(row);
            else _facade.Sections.Update(row);
        }
        StatusText.Text = "断面数据已保存";
        RefreshGrid();
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Only rows already stored (Id above 0) are deleted, and the grid is then reloaded from
        // the store.
        if (SectionGrid.SelectedItem is LsSectionRow row && row.Id > 0)
        {
            _facade.Sections.Delete(row.Id);
            RefreshGrid();
        }
    }

    /// <summary>按断面批量生成横断作业并发送到 CAD</summary>
    private async void BatchSection_Click(object sender, RoutedEventArgs e)
    {
        if (ProjectCombo.SelectedItem is not LsProject proj) return;

        // 从断面数据行构建 CanalSectionRow；只有指明模板的行生成横断
        var dbRows = _facade.Sections.GetByProjectId(proj.Id);
        // TryFromDbRow may return null, and those rows are dropped along with rows that have no
        // template name.
        var sectionRows = dbRows.Select(CanalExcelImportService.TryFromDbRow)
            .Where(r => !string.IsNullOrWhiteSpace(r?.TemplateName)).Select(r => r!).ToList();

        // 仅变更集 = DirtyFlag!=0
        IReadOnlySet<int>? dirty = null;
        // When the box is unchecked, dirty stays null and is passed to Build as null. Otherwise it
        // holds the RowIndex of each row flagged dirty, such as every row Save_Click has stamped.
        if (ModifiedOnlyCheck.IsChecked == true)
            dirty = dbRows.Where(r => r.DirtyFlag != 0).Select(r => r.RowIndex).ToHashSet();

        try
        {
            var templates = _facade.Templates.GetAll("GQ");
            var scales = _facade.GbntTypes.GetCrossScale();
            var jobs = _facade.CanalBatch.Build(sectionRows, templates, _hdm, dirty, scales);
            // If CAD does not connect, with a timeout argument of 3000, the jobs are only counted,
            // not sent. Any exception from building or sending is shown in a message box.
            if (await _facade.ConnectCadAsync(3000))
            {
                var n = await _facade.SendCanalJobsAsync(jobs);
                StatusText.Text = $"已发送 {n} 个横断到 CAD";
            }
            else StatusText.Text = $"已生成 {jobs.Count} 个横断作业（CAD 未连接）";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message); }
    }

    private void LoadHdm_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "HDM|*.hdm;*.txt" };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var text = File.ReadAllText(dlg.FileName);
            // This replaces any stations loaded before. File and parse errors are shown here.
            _hdm = HdmExportService.ParseHdm(text);
            StatusText.Text = $"已读 HDM {_hdm.Count} 站";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message); }
    }

    private void PreviewVertical_Click(object sender, RoutedEventArgs e)
    {
        // 从断面数据预览纵断
        if (SectionGrid.ItemsSource is IList<LsSectionRow> sectionRows && sectionRows.Count > 0)
        {
            var points = ParseSectionRows(sectionRows);
            if (points.Count == 0)
            {
                StatusText.Text = "无有效断面数据，无法预览纵断（请先导入 Excel 或录入断面）";
                return;
            }
            var vertical = _facade.VerticalSection.Compute(points);
            StatusText.Text = $"纵断预览 {vertical.Count} 个点（来自断面数据）";
            DrawVertical(vertical);
            return;
        }

        StatusText.Text = "无断面行，无法预览纵断（请先导入 Excel 或打开工程断面）";
    }

    private static List<(double Chainage, double Invert, double Ground)> ParseSectionRows(
        IEnumerable<LsSectionRow> rows)
    {
        // Rows are ordered by RowIndex. Each stored row is read back as the import does (a named
        // row's JSON or a two-column chainage/invert row), OriginalInvert serving as ground.
        return rows.OrderBy(x => x.RowIndex).Select(CanalExcelImportService.TryFromDbRow)
            .Where(r => r != null).Select(r => (r!.SurveyChainage, r.DesignInvert, r.OriginalInvert)).ToList();
    }

    private void DrawVertical(IReadOnlyList<CanalVerticalSectionService.VerticalPoint> points)
    {
        VerticalCanvas.Children.Clear();
        if (points.Count == 0) return;
        var minC = points.Min(p => p.Chainage);
        var maxC = points.Max(p => p.Chainage);
        var minE = points.Min(p => Math.Min(p.InvertElev, p.GroundElev));
        var maxE = points.Max(p => Math.Max(p.InvertElev, p.GroundElev));
        // Before layout the canvas has zero size, so a default of 800 by 160 is used.
        var w = VerticalCanvas.ActualWidth > 0 ? VerticalCanvas.ActualWidth : 800;
        var h = VerticalCanvas.ActualHeight > 0 ? VerticalCanvas.ActualHeight : 160;
        // X maps chainage to [20, w-20] and Y maps elevation to [h-20, 20], flipped so that higher
        // is up, with one shared scale for both lines. For example, chainages 0..100 on a width of
        // 800 give X(50) = 50/100*760+20 = 400, and elevations 10..12 on a height of 160 give
        // Y(11) = 140-0.5*120 = 80. The floors of 1 and 0.1 keep a flat range from dividing by
        // zero.
        double X(double c) => (c - minC) / Math.Max(1, maxC - minC) * (w - 40) + 20;
        double Y(double r) => h - 20 - (r - minE) / Math.Max(0.1, maxE - minE) * (h - 40);
        var pInv = new System.Windows.Shapes.Polyline { Stroke = System.Windows.Media.Brushes.Blue, StrokeThickness = 2 };
        var pGnd = new System.Windows.Shapes.Polyline { Stroke = System.Windows.Media.Brushes.Green, StrokeThickness = 2 };
        foreach (var pt in points)
        {
            pInv.Points.Add(new System.Windows.Point(X(pt.Chainage), Y(pt.InvertElev)));
            pGnd.Points.Add(new System.Windows.Point(X(pt.Chainage), Y(pt.GroundElev)));
        }
        VerticalCanvas.Children.Add(pInv);
        VerticalCanvas.Children.Add(pGnd);
    }
}
