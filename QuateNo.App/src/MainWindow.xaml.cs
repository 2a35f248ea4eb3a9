/*
 * Runs the main window that edits parameter templates stored through AppFacade, sends them and
 * imported canal data to a CAD process over IPC, and syncs local data with the cloud. Every button
 * handler works through the one _facade instance, which the window disposes when it closes.
 * _current holds the template that Save and Send act on; selecting a list item or creating a
 * template sets it. A timer retries the CAD connection in the background, and the IPC actions call
 * EnsureConnectedAsync first, which tries once more and reports failure in a dialog.
 */
using System.IO;
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using QuateNo.App.Views;
using QuateNo.Core.Cad;
using QuateNo.Core.Pdf;
using QuateNo.Core.Models;
using QuateNo.Core.Services;
using QuateNo.Core.Services.Canal;
using QuateNo.Core.Services.Excel;

namespace QuateNo.App;

public partial class MainWindow : Window
{
    private readonly AppFacade _facade = new();
    private readonly DispatcherTimer _connectTimer;
    /// <summary>
    /// Can point at a template the list is not showing, when a new template falls outside the
    /// module filter.
    /// </summary>
    private LsTemplate? _current;

    public MainWindow()
    {
        InitializeComponent();
        // Background retry every 3 seconds. TryConnectAsync only updates the status text, so
        // retries stay silent while CAD is absent.
        _connectTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _connectTimer.Tick += async (_, _) => await TryConnectAsync();
        Loaded += async (_, _) =>
        {
            // The filter is filled before the templates load, because ReloadTemplates reads the
            // module from the filter's selected item.
            RefreshModuleFilter();
            ReloadTemplates();
            UpdateLoginStatus();
            await TryConnectAsync();
            _connectTimer.Start();
        };
        Closed += async (_, _) =>
        {
            // The timer is stopped before the facade is disposed, so a later tick cannot start a
            // connect attempt on a disposed facade.
            _connectTimer.Stop();
            await _facade.DisposeAsync();
        };
    }

    private async Task TryConnectAsync()
    {
        if (_facade.Ipc.IsConnected)
        {
            StatusText.Text = "已连接 CAD";
            return;
        }
        // The timer path uses 2000 ms, shorter than the 3000 ms in EnsureConnectedAsync, and shows
        // no dialog when it fails.
        var ok = await _facade.ConnectCadAsync(timeoutMs: 2000);
        StatusText.Text = ok ? "已连接 CAD" : "等待 CAD 连接…（请先启动 QuateNo.IpcHost 或加载 ARX）";
    }

    private void UpdateLoginStatus()
    {
        LoginStatus.Text = _facade.Api.IsAuthenticated ? "已登录" : "未登录（本地模式）";
    }

    private void RefreshModuleFilter()
    {
        var modules = new[] { "全部", "HD", "GQ", "PQ", "GD", "SQ", "GBNT" };
        ModuleFilter.Items.Clear();
        foreach (var m in modules)
        {
            // "全部" is always enabled. Any other module stays in the list but is disabled and
            // marked when it has no license. Tag keeps the bare code, so the marked label never
            // reaches the template query.
            var enabled = m == "全部" || _facade.License.IsModuleLicensed(m);
            ModuleFilter.Items.Add(new ComboBoxItem
            {
                Content = enabled ? m : m + "（未授权）",
                IsEnabled = enabled,
                Tag = m
            });
        }
        // Index 0 is always "全部", so after a license refresh the filter starts again from all
        // modules.
        ModuleFilter.SelectedIndex = 0;
    }

    private void ReloadTemplates()
    {
        // Returns early while the window is still being built, when a selection change can arrive
        // before TemplateList exists.
        if (!IsInitialized || TemplateList == null) return;
        // Tag is preferred. The Content fallback strips the unlicensed marker, so an item without
        // a Tag whose text is "GQ（未授权）" still resolves to "GQ".
        var module = (ModuleFilter.SelectedItem as ComboBoxItem)?.Tag?.ToString()
                     ?? (ModuleFilter.SelectedItem as ComboBoxItem)?.Content?.ToString()?.Replace("（未授权）", "");
        // A null module is passed to GetTemplates to mean no module filter.
        if (module == "全部") module = null;
        var list = _facade.GetTemplates(module);
        TemplateList.ItemsSource = list;
        // The first item is chosen only when nothing is selected after the new source is assigned,
        // so an empty list leaves _current unchanged.
        if (list.Count > 0 && TemplateList.SelectedItem == null)
            TemplateList.SelectedIndex = 0;
    }

    private void ModuleFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => ReloadTemplates();

    private void TemplateList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (TemplateList.SelectedItem is LsTemplate t)
        {
            _current = t;
            TemplateNameBox.Text = t.TemplateName;
            ParameterJsonBox.Text = t.ParameterJson;
        }
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        // New templates always start in module GQ as a canal section with default bottom width,
        // depth and side slope. DirtyFlag is 1.
        var t = new LsTemplate
        {
            Module = "GQ",
            TemplateName = "新模板",
            ParameterType = "CanalSection",
            ParameterJson = "{\"bottomWidth\":2.0,\"depth\":1.5,\"sideSlope\":1.5}",
            DirtyFlag = 1
        };
        // Insert returns the stored Id. It is written back onto t so the list lookup below can
        // find the same record.
        t.Id = _facade.Templates.Insert(t);
        ReloadTemplates();
        // Selects the list's own item with the Id that Insert returned. When the module filter hides
        // it, the new template still becomes the one that Save and Send act on.
        TemplateList.SelectedItem = TemplateList.Items.OfType<LsTemplate>().FirstOrDefault(x => x.Id == t.Id);
        // No list item matched, so the editor is filled by hand to keep the boxes and _current in
        // step.
        if (TemplateList.SelectedItem == null)
        {
            _current = t;
            TemplateNameBox.Text = t.TemplateName;
            ParameterJsonBox.Text = t.ParameterJson;
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        try
        {
            // Parsing serves only to validate. It runs before any field of _current changes, so
            // invalid JSON leaves the template untouched.
            JsonDocument.Parse(ParameterJsonBox.Text);
        }
        catch (JsonException ex)
        {
            MessageBox.Show($"JSON 格式错误: {ex.Message}");
            return;
        }
        _current.TemplateName = TemplateNameBox.Text;
        _current.ParameterJson = ParameterJsonBox.Text;
        // Saving sets DirtyFlag to 1, the same value New gives a fresh template.
        _current.DirtyFlag = 1;
        _facade.Templates.Update(_current);
        ReloadTemplates();
        StatusText.Text = "模板已保存";
    }

    private async void Ping_Click(object sender, RoutedEventArgs e)
    {
        if (!await EnsureConnectedAsync()) return;

        try
        {
            using var doc = await _facade.Ipc.PingAsync();
            // A reply without data.version throws from GetProperty and is reported as a Ping
            // failure. A null reply shows "?".
            var version = doc?.RootElement.GetProperty("data").GetProperty("version").GetString() ?? "?";
            StatusText.Text = $"Pong 收到，CAD 版本 {version}";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Ping 失败: {ex.Message}";
        }
    }

    private async void SendToCad_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null) { MessageBox.Show("请先选择模板"); return; }
        if (!await EnsureConnectedAsync()) return;

        try
        {
            using var doc = await _facade.SendToCadAsync(_current);
            // Success needs ok to be true. A non-boolean ok makes GetBoolean throw, which is
            // reported as a send failure.
            if (doc != null && doc.RootElement.TryGetProperty("ok", out var ok) && ok.GetBoolean())
            {
                // entityHandle is read only after ok is confirmed. If it is missing, GetProperty
                // throws into the catch below.
                var handle = doc.RootElement.GetProperty("data").GetProperty("entityHandle").GetString();
                StatusText.Text = $"已发送到 CAD，实体 Handle: {handle}";
            }
            else
            {
                StatusText.Text = "CAD 返回错误";
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = $"发送失败: {ex.Message}";
        }
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        var win = new LoginWindow(_facade.Api) { Owner = this };
        if (win.ShowDialog() == true)
        {
            // The license is refreshed before the filter is rebuilt, so modules the new account
            // may use become enabled at once.
            await _facade.License.RefreshAsync();
            await _facade.ConnectWebSocketAsync();
            RefreshModuleFilter();
            UpdateLoginStatus();
            StatusText.Text = "登录成功，已刷新模块授权";
        }
    }

    private async void CloudPull_Click(object sender, RoutedEventArgs e)
    {
        if (!_facade.Api.IsAuthenticated)
        {
            MessageBox.Show("请先登录");
            return;
        }

        try
        {
            // Template conflicts are resolved first, then project conflicts. Each conflict opens a
            // dialog. Closing it without confirming, or any choice other than KeepRemote or Merge,
            // maps to Skip.
            await _facade.PullWithConflictUiAsync(
                async (local, remote) =>
                {
                    var win = new SyncConflictWindow("template", local, remote) { Owner = this };
                    if (win.ShowDialog() != true) return SyncConflictResolution.Skip;
                    return win.Result switch
                    {
                        SyncConflictWindow.ConflictChoice.KeepRemote => SyncConflictResolution.KeepRemote,
                        SyncConflictWindow.ConflictChoice.Merge => SyncConflictResolution.Merge,
                        _ => SyncConflictResolution.Skip
                    };
                });
            await _facade.PullProjectsWithConflictUiAsync(
                async (local, remote) =>
                {
                    var win = new SyncConflictWindow("project", local, remote) { Owner = this };
                    if (win.ShowDialog() != true) return SyncConflictResolution.Skip;
                    return win.Result switch
                    {
                        SyncConflictWindow.ConflictChoice.KeepRemote => SyncConflictResolution.KeepRemote,
                        SyncConflictWindow.ConflictChoice.Merge => SyncConflictResolution.Merge,
                        _ => SyncConflictResolution.Skip
                    };
                });

            // The counts from the full pull go only into the status text.
            var (tpl, proj, dyn, plots, dikes, bents, savedata) = await _facade.Sync.PullAllAsync();
            ReloadTemplates();
            StatusText.Text = $"云端拉取完成：模板 {tpl}，项目/断面 {proj}，动态绘制 {dyn}，高标田块 {plots}，渠堤 {dikes}，渡槽 {bents}，通用数据 {savedata}";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"拉取失败: {ex.Message}";
        }
    }

    private async void CloudPush_Click(object sender, RoutedEventArgs e)
    {
        if (!_facade.Api.IsAuthenticated)
        {
            MessageBox.Show("请先登录");
            return;
        }

        try
        {
            var (tpl, proj, dyn, plots, dikes, bents, savedata) = await _facade.Sync.PushAllAsync();
            ReloadTemplates();
            StatusText.Text = $"云端推送完成：模板 {tpl}，项目/断面 {proj}，动态绘制 {dyn}，高标田块 {plots}，渠堤 {dikes}，渡槽 {bents}，通用数据 {savedata}";
            // Items skipped because their project has not been synced yet are reported after the
            // totals, and only when there were any.
            if (_facade.Sync.LastPushSkippedUnsyncedProject > 0)
                StatusText.Text += $"；{_facade.Sync.LastPushSkippedUnsyncedProject} 条因项目未同步已跳过";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"推送失败: {ex.Message}";
        }
    }

    private void Project_Click(object sender, RoutedEventArgs e)
    {
        var win = new ProjectWindow(_facade) { Owner = this };
        win.ShowDialog();
    }

    private async void ExcelImport_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Excel/CSV (*.xlsx;*.xls;*.csv;*.txt;*.tsv)|*.xlsx;*.xls;*.csv;*.txt;*.tsv|所有文件 (*.*)|*.*"
        };
        if (dlg.ShowDialog() != true) return;

        // Imported rows always go into the first project that GetAll returns. With no project,
        // nothing is parsed.
        var projects = _facade.Projects.GetAll();
        if (projects.Count == 0) { MessageBox.Show("请先创建项目"); return; }
        var project = projects[0];

        try
        {
            // The file is read twice: once as canal rows for the batch and vertical sections, and
            // once as section rows that are stored.
            var canalRows = _facade.ExcelImport.ParseFileToRows(dlg.FileName);
            var imported = await _facade.ExcelImport.ImportFileAsync(dlg.FileName, project.Id);
            // Rows are inserted one by one. If a later step throws, the rows already inserted stay
            // stored.
            foreach (var row in imported)
                _facade.Sections.Insert(row);

            var namedRows = canalRows.Where(r => !string.IsNullOrWhiteSpace(r.TemplateName)).ToList();
            var jobs = Array.Empty<CanalBatchSectionService.SectionJob>();
            if (namedRows.Count > 0)
            {
                // The GQ templates are queried again after EnsureTemplatesExist, so Build gets the
                // list as it stands after that call.
                var names = _facade.Templates.GetAll("GQ").Select(t => t.TemplateName).ToList();
                _facade.ExcelImport.EnsureTemplatesExist(namedRows, names);
                jobs = _facade.CanalBatch
                    .Build(namedRows, _facade.Templates.GetAll("GQ"), null, null, _facade.GbntTypes.GetCrossScale())
                    .ToArray();
            }

            StatusText.Text = $"Excel 导入 {imported.Count} 行到项目「{project.ProjectName}」";
            if (jobs.Length > 0)
                StatusText.Text += $"，批量横断 {jobs.Length} 条";

            // When CAD cannot be reached, the import is still kept. Only the drawing is skipped,
            // after EnsureConnectedAsync shows its message.
            if (await EnsureConnectedAsync())
            {
                if (jobs.Length > 0)
                    await _facade.SendCanalJobsAsync(jobs);

                // The vertical section is computed from every canal row's chainage and invert
                // pair, named or not, and it is sent even when there are no batch jobs.
                var vertParams = _facade.VerticalSection.BuildIpcParams(project.Id, _facade.VerticalSection.Compute(
                    canalRows.Select(r => (r.DesignChainage, r.DesignInvert, r.OriginalInvert)).ToList()));
                // The computed parameters are turned into a JsonElement through serialize and
                // parse, and that element is what SendComputedToCadAsync takes.
                using var vertDoc = JsonDocument.Parse(JsonSerializer.Serialize(vertParams));
                await _facade.SendComputedToCadAsync("LS_CANAL_VERTICAL_SECTION", vertDoc.RootElement);
                StatusText.Text += jobs.Length > 0 ? "；已发送断面到 CAD" : "；已发送纵断到 CAD";
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"导入失败: {ex.Message}");
        }
    }

    private void Section_Click(object sender, RoutedEventArgs e)
    {
        var win = new SectionRowWindow(_facade) { Owner = this };
        win.ShowDialog();
    }

    private void CanalTemplate_Click(object sender, RoutedEventArgs e)
    {
        var win = new CanalTemplateWindow(_facade) { Owner = this };
        if (win.ShowDialog() == true) ReloadTemplates();
    }

    private void VerticalSlope_Click(object sender, RoutedEventArgs e)
    {
        var win = new VerticalSlopeWindow(_facade) { Owner = this };
        win.ShowDialog();
    }

    private void GbntPlane_Click(object sender, RoutedEventArgs e)
    {
        var win = new GbntPlaneWindow(_facade) { Owner = this };
        win.ShowDialog();
    }

    private void Gbnt_Click(object sender, RoutedEventArgs e)
    {
        var win = new GbntPlotWindow(_facade) { Owner = this };
        win.ShowDialog();
    }

    private void DynamicDraw_Click(object sender, RoutedEventArgs e)
    {
        var win = new DynamicDrawWindow(_facade) { Owner = this };
        win.ShowDialog();
    }

    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A null result and a result without an update both report the latest version, so the
            // two cases cannot be told apart in the UI.
            var result = await _facade.Updates.CheckLatestAsync("cad2020");
            if (result == null)
            {
                StatusText.Text = "已是最新版本";
                return;
            }

            if (!result.HasUpdate)
            {
                StatusText.Text = "已是最新版本";
                return;
            }

            StatusText.Text = "发现新版本 " + result.RemoteVersion + "，MD5=" + result.RemoteConfigMd5;

            // An update with no download URL is only announced. Nothing is downloaded or applied.
            if (string.IsNullOrEmpty(result.DownloadUrl))
            {
                MessageBox.Show("发现新版本但无下载地址", "检查更新", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var answer = MessageBox.Show(
                "发现新版本 " + result.RemoteVersion + "，是否下载并安装？",
                "检查更新", MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Downloading and applying happen only after the user explicitly answers Yes.
            if (answer != MessageBoxResult.Yes) return;

            StatusText.Text = "正在下载更新...";
            var apply = await _facade.Updates.DownloadAndApplyAsync(result);
            StatusText.Text = apply.Success ? apply.Message : "更新失败: " + apply.Message;
        }
        catch (Exception ex)
        {
            StatusText.Text = "检查更新失败: " + ex.Message;
        }
    }

    private void ResourceImport_Click(object sender, RoutedEventArgs e)
    {
        var win = new ResourceImportWindow { Owner = this };
        win.ShowDialog();
    }

    private void PdfPreview_Click(object sender, RoutedEventArgs e)
    {
        var pdf = new PdfPrintService();
        // The preview goes to a fixed file in a temp subfolder. CreateDirectory does nothing when
        // the folder already exists.
        var tmp = Path.Combine(Path.GetTempPath(), "quateno-preview");
        Directory.CreateDirectory(tmp);
        var outPdf = Path.Combine(tmp, "preview.pdf");
        // Page index 0. The status text tells the two outcomes of TryRenderPreview apart.
        var ok = pdf.TryRenderPreview(outPdf, 0);
        StatusText.Text = ok
            ? "已检测到 PdfiumViewer 程序集（本版不渲染页面，仅检测引擎）"
            : "PDF 引擎未安装（已写占位 .preview.txt，非真预览）";
    }

    private void CadMap_Click(object sender, RoutedEventArgs e)
    {
        var win = new CadMapWindow(_facade) { Owner = this };
        // Show, unlike ShowDialog elsewhere, leaves the main window usable. Owner keeps the map
        // window above the main window, and it closes when the main window closes.
        win.Show();
    }

    private void CalcWorkbench_Click(object sender, RoutedEventArgs e)
    {
        var win = new CalcWorkbenchWindow(_facade) { Owner = this };
        win.Show();
    }

    private void Help_Click(object sender, RoutedEventArgs e)
    {
        var manual = ResolveUserManualPath();
        if (manual != null)
        {
            try
            {
                // UseShellExecute hands the .md file to whatever program the shell has registered
                // for it.
                Process.Start(new ProcessStartInfo { FileName = manual, UseShellExecute = true });
                StatusText.Text = "已打开用户手册: " + manual;
                return;
            }
            catch (Exception ex)
            {
                // After this error the method does not return, so the not-found help message is
                // shown as well.
                MessageBox.Show("无法打开手册文件: " + ex.Message + "\n路径: " + manual, "帮助");
            }
        }

        MessageBox.Show(
            "用户手册未找到。请查阅安装目录或仓库下的 doc\\用户手册.md。\n\n另见：资源导入与版权说明.md、安装与使用说明.md、命令对照表.md",
            "帮助",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Candidates are tried in insertion order and the first existing file wins: base directory,
    /// its parent, up to eight ancestors starting with the base directory itself,
    /// QUATENO_PLUGIN_HOME, then Program Files.
    /// </summary>
    private static string? ResolveUserManualPath()
    {
        var candidates = new List<string>();
        var baseDir = AppContext.BaseDirectory;
        candidates.Add(Path.Combine(baseDir, "doc", "用户手册.md"));
        candidates.Add(Path.Combine(baseDir, "..", "doc", "用户手册.md"));

        var dir = new DirectoryInfo(baseDir);
        // Each pass moves dir to its parent. The loop stops after eight levels or at the root,
        // where Parent is null.
        for (int i = 0; i < 8 && dir != null; i++, dir = dir.Parent)
        {
            candidates.Add(Path.Combine(dir.FullName, "doc", "用户手册.md"));
        }

        var plugHome = Environment.GetEnvironmentVariable("QUATENO_PLUGIN_HOME");
        if (!string.IsNullOrWhiteSpace(plugHome))
        {
            candidates.Add(Path.Combine(plugHome, "doc", "用户手册.md"));
        }

        var fromCadInstall = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "quateno", "doc", "用户手册.md");
        candidates.Add(fromCadInstall);

        // Select and FirstOrDefault are lazy, so paths are normalized only until the first
        // existing file is found. Normalizing turns a path ending in "bin\..\doc" into one ending
        // in the parent's "doc".
        return candidates.Select(p =>
        {
            try
            {
                return Path.GetFullPath(p);
            }
            catch
            {
                // A path that GetFullPath rejects is kept as it is, and File.Exists then tests
                // that raw form.
                return p;
            }
        }).FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Ping, Send and Excel import use this gate. It returns true at once when connected, and
    /// otherwise makes one 3000 ms attempt and shows a dialog if that fails.
    /// </summary>
    private async Task<bool> EnsureConnectedAsync()
    {
        if (_facade.Ipc.IsConnected) return true;
        if (!await _facade.ConnectCadAsync(timeoutMs: 3000))
        {
            MessageBox.Show("无法连接 CAD");
            return false;
        }
        return true;
    }
}
