/*
 * Lists dynamic drawing records from the facade's store in a grid, where the user can add, save,
 * delete, or send one to CAD. After each change, Refresh reloads the grid with a fresh list, and
 * Save writes back whatever edits the grid made to those objects. Sending wraps the selected
 * record's parameter JSON in a canal-section payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using QuateNo.Core.Models;
using QuateNo.Core.Services;

namespace QuateNo.App.Views;

public partial class DynamicDrawWindow : Window
{
    private readonly AppFacade _facade;

    public DynamicDrawWindow(AppFacade facade)
    {
        _facade = facade;
        InitializeComponent();
        Loaded += (_, _) => Refresh();
    }

    private void Refresh()
    {
        // ToList produces a List, which Save relies on when it checks ItemsSource against IList.
        DrawGrid.ItemsSource = _facade.DynamicDraws.GetAll().ToList();
        StatusText.Text = $"共 {DrawGrid.Items.Count} 条动态绘制";
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        // A new record is stored at once with placeholder values, and the reload then shows it.
        var d = new LsDynamicDraw { DdpType = "CanalSection", DdpName = "新绘制", DdpParamJson = "{}", DirtyFlag = 1 };
        d.Id = _facade.DynamicDraws.Insert(d);
        Refresh();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (DrawGrid.ItemsSource is not IList<LsDynamicDraw> list)
            return;
        // Every row is marked dirty and written, whether edited or not. Rows with Id 0 are
        // inserted and the rest are updated.
        foreach (var d in list)
        {
            d.DirtyFlag = 1;
            if (d.Id == 0)
                _facade.DynamicDraws.Insert(d);
            else
                _facade.DynamicDraws.Update(d, true);
        }
        StatusText.Text = "已保存";
        Refresh();
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // A row with Id 0 was never stored, so nothing is deleted for it.
        if (DrawGrid.SelectedItem is LsDynamicDraw d && d.Id > 0)
        {
            _facade.DynamicDraws.Delete(d.Id);
            Refresh();
        }
    }

    private async void SendToCad_Click(object sender, RoutedEventArgs e)
    {
        if (DrawGrid.SelectedItem is not LsDynamicDraw d)
        {
            MessageBox.Show("请先选择一条动态绘制");
            return;
        }

        // Unlike the workbench, this makes a connection attempt on every send.
        if (!await _facade.ConnectCadAsync(3000))
        {
            MessageBox.Show("无法连接 CAD");
            return;
        }

        try
        {
            // parameterJson is sent as a JSON string rather than a nested object, together with
            // template id 0 and an insert point of three zeros.
            var payload = JsonSerializer.Serialize(new
            {
                templateId = 0,
                parameterJson = d.DdpParamJson,
                insertPoint = new double[3]
            });
            using var doc = JsonDocument.Parse(payload);
            var result = await _facade.SendComputedToCadAsync("LS_CANAL_SECTION", doc.RootElement);
            // A null result or a false ok gives an error status. A result without an ok property
            // throws, and the catch reports it.
            StatusText.Text = result != null && result.RootElement.GetProperty("ok").GetBoolean() ? "已发送到 CAD" : "CAD 返回错误";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message);
        }
    }
}
