/*
 * Builds a canal section template from a type picker and boxes for width, depth, slope and
 * material, then inserts it into the facade's template store. The name box can be filled with a
 * name suggested from the selected type, width, depth and material, and a name is required before
 * saving. Numeric fields that do not parse fall back to fixed defaults without any warning.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using QuateNo.Core.Models;
using QuateNo.Core.Services;
using QuateNo.Core.Services.Canal;

namespace QuateNo.App.Views;

public partial class CanalTemplateWindow : Window
{
    private readonly AppFacade _facade;

    public CanalTemplateWindow(AppFacade facade)
    {
        _facade = facade;
        InitializeComponent();
        TypeCombo.ItemsSource = CanalCatalog.Types;
        TypeCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// Any change of type selection recomputes the suggested name and overwrites a name typed by
    /// hand.
    /// </summary>
    private void TypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) => Suggest_Click(sender, e);

    private void Suggest_Click(object sender, RoutedEventArgs e)
    {
        if (TypeCombo.SelectedItem is not CanalCatalog.CanalTypeDef def)
            return;
        var w = Parse(WidthBox.Text, 2);
        var d = Parse(DepthBox.Text, 1.5);
        NameBox.Text = CanalCatalog.SuggestTemplateName(def, w, d, MaterialBox.Text.Trim());
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (TypeCombo.SelectedItem is not CanalCatalog.CanalTypeDef def)
            return;
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            MessageBox.Show("请填写模板名称（建议类型尺寸材质）");
            return;
        }

        // bottomWidth and innerWidth both take the width box value, with the same defaults the
        // suggestion uses: width 2 and depth 1.5.
        var json = JsonSerializer.Serialize(new
        {
            sectionType = def.Key,
            bottomWidth = Parse(WidthBox.Text, 2),
            innerWidth = Parse(WidthBox.Text, 2),
            depth = Parse(DepthBox.Text, 1.5),
            sideSlope = Parse(SlopeBox.Text, 1.5),
            liningType = def.DefaultLining,
            material = MaterialBox.Text.Trim()
        });

        var tpl = new LsTemplate
        {
            Module = "GQ",
            TemplateName = NameBox.Text.Trim(),
            ParameterType = def.ParameterType,
            ParameterJson = json,
            DirtyFlag = 1
        };
        // The id returned by Insert is stored on the template and shown in the status text.
        tpl.Id = _facade.Templates.Insert(tpl);
        StatusText.Text = $"已保存 #{tpl.Id} {tpl.TemplateName}";
        // Setting DialogResult closes the window, and it is only valid when the window was opened
        // with ShowDialog.
        DialogResult = true;
    }

    /// <summary>
    /// Tries invariant culture first, then the current culture, and otherwise returns def; empty or
    /// non-numeric text gives def.
    /// </summary>
    private static double Parse(string s, double def)
    {
        if (double.TryParse(s, NumberStyles.Float,
            CultureInfo.InvariantCulture, out var v))
            return v;
        return double.TryParse(s, out v) ? v : def;
    }
}
