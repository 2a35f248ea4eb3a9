/*
 * Hosts a calculation workbench with four parts: a tree of catalog modules grouped by track, a
 * generated parameter form, a raw JSON box and a report box. Selecting a module builds one text
 * box per top-level property of its default JSON, and every form edit is written back into the
 * JSON box as indented text. Compute and send both read parameters through ReadParamsText, which
 * prefers the form and converts each field back to its default's JSON type. Compute runs locally
 * through the facade. Send first makes sure CAD is connected and builds the payload locally. Save
 * exports the current report text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using QuateNo.Core.Services;
using QuateNo.Core.Services.Calc;
using QuateNo.Core.Services.Common;
using Microsoft.Win32;

namespace QuateNo.App.Views;

public partial class CalcWorkbenchWindow : Window
{
    private readonly AppFacade _facade;
    /// <summary>
    /// Null until the first module is selected; compute and send refuse to run while it is null.
    /// </summary>
    private CalcCatalog.Entry? _current;
    /// <summary>
    /// Set while SyncJsonFromForm writes ParamsBox, so a nested call made during that write returns
    /// at once.
    /// </summary>
    private bool _syncingJson;
    /// <summary>
    /// Form fields keyed by top-level property name, cleared and refilled on each selection. It
    /// stays empty when the defaults do not parse as an object, and then the raw JSON box becomes
    /// the parameter source.
    /// </summary>
    private readonly Dictionary<string, TextBox> _paramBoxes = new(StringComparer.Ordinal);

    public CalcWorkbenchWindow(AppFacade facade)
    {
        InitializeComponent();
        _facade = facade;
        Loaded += (_, _) => BuildTree();
    }

    private void BuildTree()
    {
        ModuleTree.Items.Clear();
        ModuleTree.Items.Add(BuildTrackNode("理正岩土", "GEO"));
        ModuleTree.Items.Add(BuildTrackNode("远盛水工", "YST"));
        if (ModuleTree.Items[0] is TreeViewItem first)
            first.IsExpanded = true;
    }

    private TreeViewItem BuildTrackNode(string title, string track)
    {
        var root = new TreeViewItem { Header = title, IsExpanded = true };
        // Each module whose Track equals the code becomes a leaf, with its Entry kept in Tag so
        // the selection handler can recover it. A track with no modules gives an empty root.
        foreach (var e in _facade.CalcModules.Where(m => m.Track == track))
        {
            root.Items.Add(new TreeViewItem { Header = e.Title, Tag = e });
        }

        return root;
    }

    private void ModuleTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Track roots carry no Entry tag, so selecting one leaves the current module and form
        // unchanged.
        if (ModuleTree.SelectedItem is not TreeViewItem { Tag: CalcCatalog.Entry entry })
            return;
        _current = entry;
        TitleText.Text = $"{entry.Title}  ({entry.CommandName})";
        // Each box gets its text in its initializer, before its TextChanged handler is attached,
        // so building the form does not trigger a sync.
        RebuildForm(entry.DefaultParams);
        ParamsBox.Text = PrettyJson(entry.DefaultParams);
        ReportBox.Clear();
        StatusText.Text = $"已选 {entry.Title}";
    }

    private void RebuildForm(string defaultJson)
    {
        ParamForm.Children.Clear();
        _paramBoxes.Clear();
        try
        {
            // Blank defaults become an empty object and give an empty form. A root that is not an
            // object makes EnumerateObject throw, which lands in the catch.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(defaultJson) ? "{}" : defaultJson);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
                var label = new TextBlock
                {
                    Text = prop.Name,
                    Width = 140,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var box = new TextBox
                {
                    Text = JsonValueToString(prop.Value),
                    MinWidth = 220
                };
                DockPanel.SetDock(label, Dock.Left);
                row.Children.Add(label);
                row.Children.Add(box);
                ParamForm.Children.Add(row);
                // A duplicate property name replaces the earlier dictionary entry, but both rows
                // stay visible.
                _paramBoxes[prop.Name] = box;
                // Every keystroke in any field serializes the whole form into ParamsBox again.
                box.TextChanged += (_, _) => SyncJsonFromForm();
            }
        }
        catch
        {
            ParamForm.Children.Add(new TextBlock { Text = "参数解析失败，请用高级 JSON。" });
        }
    }

    private void SyncJsonFromForm()
    {
        // Returns early when there are no fields, so a failed parse never overwrites what the user
        // types in the JSON box.
        if (_syncingJson || _current == null || _paramBoxes.Count == 0)
            return;
        _syncingJson = true;
        ParamsBox.Text = PrettyJson(CollectParamsJson());
        _syncingJson = false;
    }

    /// <summary>
    /// Builds the parameter object from the form alone: keys come from _paramBoxes, and each value
    /// is converted to the JSON kind of the same key in the module defaults. Text typed directly
    /// into ParamsBox is not read while fields exist. Example: for a default of {"h": 1.5}, typing
    /// "3" gives a double 3, because 1.5 fails TryGetInt32.
    /// </summary>
    private string CollectParamsJson()
    {
        if (_current == null)
            return "{}";
        if (_paramBoxes.Count == 0)
            return string.IsNullOrWhiteSpace(ParamsBox.Text) ? "{}" : ParamsBox.Text;

        // There is no blank check here because this line only runs when fields exist, and fields
        // exist only if the defaults parsed as an object.
        using var doc = JsonDocument.Parse(_current.DefaultParams);
        var dict = new Dictionary<string, object?>();
        foreach (var kv in _paramBoxes)
        {
            if (doc.RootElement.TryGetProperty(kv.Key, out var orig))
                dict[kv.Key] = Coerce(orig, kv.Value.Text);
            else
                dict[kv.Key] = kv.Value.Text;
        }

        return JsonSerializer.Serialize(dict);
    }

    private void Compute_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null)
        {
            MessageBox.Show("请先选择计算模块");
            return;
        }

        try
        {
            using var doc = JsonDocument.Parse(ReadParamsText());
            var result = _facade.ComputeGeoYst(_current.CommandName, doc.RootElement);
            ReportBox.Text = CalcCatalog.ExtractReportText(result);
            // When the result carries no report text, the whole result is shown as indented JSON
            // so the user still sees output.
            if (string.IsNullOrWhiteSpace(ReportBox.Text))
                ReportBox.Text = JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true });
            StatusText.Text = "计算完成（本地）";
        }
        catch (Exception ex)
        {
            // Errors from parsing the parameter text and errors from the computation both end up
            // in this message box.
            MessageBox.Show("计算失败: " + ex.Message);
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Needs report text, which Compute or a send that returned a report fills in.
        if (string.IsNullOrWhiteSpace(ReportBox.Text))
        {
            MessageBox.Show("请先计算");
            return;
        }

        var dlg = new SaveFileDialog
        {
            Filter = "文本文件 (*.txt)|*.txt|Markdown (*.md)|*.md|RTF (*.rtf)|*.rtf|所有文件 (*.*)|*.*",
            FileName = $"{_current?.Id ?? "calc"}-report.txt"
        };
        if (dlg.ShowDialog() != true)
            return;
        var export = new ReportExportService();
        var title = _current == null ? "计算书" : $"{_current.Title}计算书";
        // The export format comes from the chosen file path, so the picked extension decides the
        // output. Only the file write is inside the try.
        var content = export.Export(title, ReportBox.Text, ReportExportService.FormatFromPath(dlg.FileName));
        try
        {
            File.WriteAllText(dlg.FileName, content);
            StatusText.Text = $"已保存 {dlg.FileName}";
        }
        catch (Exception ex) { MessageBox.Show(ex.Message); }
    }

    private async void SendToCad_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null)
        {
            MessageBox.Show("请先选择计算模块");
            return;
        }

        // Reuses an existing connection; otherwise it tries to connect, passing 3000 as the
        // timeout argument.
        if (!_facade.Ipc.IsConnected && !await _facade.ConnectCadAsync(3000))
        {
            MessageBox.Show("无法连接 CAD");
            return;
        }

        try
        {
            using var doc = JsonDocument.Parse(ReadParamsText());
            // The payload is computed locally first, and nothing is sent when it has neither
            // drawing operations nor report text.
            var computed = CadSend.BuildCadSendPayload(_current.CommandName, doc.RootElement);
            if (!CadSend.HasNonEmptyDrawOps(computed) && string.IsNullOrWhiteSpace(CadSend.ExtractReportText(computed)))
            {
                StatusText.Text = "未生成 drawOps/计算书，未发送";
                return;
            }

            // Both the computed payload and the original parameters go to the facade.
            var result = await _facade.SendComputedPayloadToCadAsync(_current.CommandName, computed, doc.RootElement);
            StatusText.Text = CadSend.DescribeSend(computed, result);

            var report = CadSend.ExtractReportText(computed);
            // The report box keeps its previous text when the payload has no report.
            if (!string.IsNullOrWhiteSpace(report))
                ReportBox.Text = report;
        }
        catch (Exception ex)
        {
            MessageBox.Show("发送失败: " + ex.Message);
        }
    }

    /// <summary>
    /// Form fields win whenever any exist. Otherwise the ParamsBox text is used, and blank text
    /// becomes an empty object.
    /// </summary>
    private string ReadParamsText()
    {
        if (_paramBoxes.Count > 0)
            return CollectParamsJson();
        return string.IsNullOrWhiteSpace(ParamsBox.Text) ? "{}" : ParamsBox.Text;
    }

    /// <summary>
    /// Converts edited text back to the kind of the default value. A number stays integral only
    /// when the text parses as an int and the default itself fits Int32; otherwise a double is
    /// tried using invariant culture, so "2.5" works and "2,5" does not. Failed parses, and all
    /// string, null, object or array defaults, come back as trimmed strings, so an edited nested
    /// default becomes a JSON string.
    /// </summary>
    private static object? Coerce(JsonElement original, string text)
    {
        text = text.Trim();
        switch (original.ValueKind)
        {
            case JsonValueKind.Number:
                if (int.TryParse(text, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var i) &&
                    original.TryGetInt32(out _))
                    return i;
                if (double.TryParse(text, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var d))
                    return d;
                return text;
            case JsonValueKind.True:
            case JsonValueKind.False:
                if (bool.TryParse(text, out var b))
                    return b;
                return text;
            default:
                return text;
        }
    }

    /// <summary>
    /// Strings are shown without quotes; numbers, objects and arrays keep their raw JSON text.
    /// </summary>
    private static string JsonValueToString(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.String => el.GetString() ?? "",
        JsonValueKind.Number => el.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        _ => el.GetRawText()
    };

    /// <summary>
    /// Invalid JSON is returned unchanged instead of throwing, so a malformed default still appears
    /// in ParamsBox.
    /// </summary>
    private static string PrettyJson(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return JsonSerializer.Serialize(doc.RootElement, new JsonSerializerOptions { WriteIndented = true });
        }
        catch
        {
            return json;
        }
    }
}
