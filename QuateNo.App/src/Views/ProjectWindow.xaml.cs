/*
 * Window for listing, creating, editing and deleting projects through the facade's Projects store.
 * Selecting a row copies it into the name, version tag and type fields and into _current, which
 * Save and Delete then act on. Reload resets the list and selects the first row, which refills the
 * fields through the selection handler.
 */
using System.Windows;
using System.Windows.Controls;
using QuateNo.Core.Models;
using QuateNo.Core.Services;

namespace QuateNo.App.Views;

public partial class ProjectWindow : Window
{
    private readonly AppFacade _facade;
    /// <summary>
    /// Null until a row is selected and again after a delete; SelectedProject exposes it to the
    /// caller.
    /// </summary>
    private LsProject? _current;

    public ProjectWindow(AppFacade facade)
    {
        _facade = facade;
        InitializeComponent();
        Loaded += (_, _) => Reload();
    }

    public LsProject? SelectedProject => _current;

    private void Reload()
    {
        ProjectList.ItemsSource = _facade.Projects.GetAll();
        if (ProjectList.Items.Count > 0)
            ProjectList.SelectedIndex = 0;
    }

    /// <summary>
    /// A selection that becomes empty leaves _current on the previous project.
    /// </summary>
    private void ProjectList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ProjectList.SelectedItem is LsProject p)
        {
            _current = p;
            NameBox.Text = p.ProjectName;
            VersionTagBox.Text = p.VersionTag ?? "";
            SelectType(p.Type);
            StatusText.Text = $"ID={p.Id}  sync_id={p.SyncId?.ToString() ?? "-"}  v{p.Version}";
        }
    }

    private void SelectType(string type)
    {
        foreach (ComboBoxItem item in TypeBox.Items)
        {
            if (item.Content?.ToString() == type)
            {
                TypeBox.SelectedItem = item;
                return;
            }
        }
        // A type that matches no item falls back to the first one.
        TypeBox.SelectedIndex = 0;
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        var p = new LsProject { ProjectName = "新项目", Type = "GQ", DirtyFlag = 1 };
        var id = _facade.Projects.Insert(p);
        p.Id = id;
        Reload();
        // The new project is looked up by id among the reloaded items, so the fields show it
        // rather than the first row.
        ProjectList.SelectedItem = ProjectList.Items.OfType<LsProject>().FirstOrDefault(x => x.Id == id);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        _current.ProjectName = NameBox.Text.Trim();
        _current.VersionTag = VersionTagBox.Text.Trim();
        // With nothing selected the type is saved as GQ, the same default New_Click uses.
        _current.Type = TypeBox.SelectedItem is ComboBoxItem selected ? selected.Content?.ToString()! : "GQ";
        _current.DirtyFlag = 1;
        _facade.Projects.Update(_current);
        Reload();
        StatusText.Text = "已保存";
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        if (MessageBox.Show($"确定删除项目「{_current.ProjectName}」？", "确认", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            return;
        _facade.Projects.Delete(_current.Id);
        // Reload then selects the first remaining project, if any, which sets _current again.
        _current = null;
        Reload();
    }
}
