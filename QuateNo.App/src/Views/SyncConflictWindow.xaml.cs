/*
 * Shows a modal dialog with local and cloud summaries of one conflicting entity and records the
 * user's pick in Result. Each button sets Result and then sets DialogResult to true, which closes
 * a window shown with ShowDialog. Closing the window any other way leaves DialogResult not true
 * and leaves Result at its default, KeepLocal.
 */
using System.Windows;
using QuateNo.Core.Models;

namespace QuateNo.App.Views;

/// <summary>同步冲突处理（保留本地 / 保留云端 / 合并）</summary>
public partial class SyncConflictWindow : Window
{
    public enum ConflictChoice { KeepLocal, KeepRemote, Merge }
    public ConflictChoice Result { get; private set; }

    /// <summary>
    /// The template and project overloads only format the two summaries and pass them to the string
    /// constructor.
    /// </summary>
    public SyncConflictWindow(string entityType, LsTemplate local, LsTemplate remote)
        : this(entityType,
            $"本地: {local.TemplateName} v{local.Version}\n{local.ParameterJson}",
            $"云端: {remote.TemplateName} v{remote.Version}\n{remote.ParameterJson}") { }

    public SyncConflictWindow(string entityType, LsProject local, LsProject remote)
        : this(entityType,
            $"本地: {local.ProjectName} v{local.Version} tag={local.VersionTag}",
            $"云端: {remote.ProjectName} v{remote.Version} tag={remote.VersionTag}") { }

    public SyncConflictWindow(string entityType, string localSummary, string remoteSummary)
    {
        InitializeComponent();
        Title = "同步冲突";
        EntityText.Text = "实体类型: " + entityType;
        LocalText.Text = localSummary;
        RemoteText.Text = remoteSummary;
    }

    private void KeepLocal_Click(object sender, RoutedEventArgs e)
    {
        Result = ConflictChoice.KeepLocal;
        DialogResult = true;
    }

    private void KeepRemote_Click(object sender, RoutedEventArgs e)
    {
        Result = ConflictChoice.KeepRemote;
        DialogResult = true;
    }

    private void Merge_Click(object sender, RoutedEventArgs e)
    {
        Result = ConflictChoice.Merge;
        DialogResult = true;
    }
}
