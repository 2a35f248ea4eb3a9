/*
 * Copies CAD support files (hatch patterns, shx and ttf fonts, linetypes, plotter configurations,
 * drawings) from a chosen folder into a resources folder under the plugin home, and writes an MD5
 * manifest of what was copied. The constructor pre-fills the source box with a guessed folder, and
 * Browse_Click can replace it. Import_Click resolves the actual resource folder and copies each
 * category through the local CopyDir helper, which shares the counter and the manifest list. It
 * then reports any expected shx fonts that are not in the destination.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;

namespace QuateNo.App.Views;

/// <summary>资源导入 — pat/shx/plotters（HJCADPlugin 资源）</summary>
public partial class ResourceImportWindow : Window
{
    public ResourceImportWindow()
    {
        InitializeComponent();
        SourcePathBox.Text = ResolveDefaultSource();
    }

    private static string ResolveDefaultSource()
    {
        string[] candidates =
        [
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "reference", "hjcad-plugin")),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "reference", "hjcad-plugin")),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "resources")),
        ];
        // Returns the first candidate that exists. If none exists, the first candidate is still
        // returned so the user sees a concrete path to correct.
        return candidates.FirstOrDefault(Directory.Exists) ?? candidates[0];
    }

    private static bool IsHjCadPluginRoot(string path)
    {
        // Trailing separators are trimmed first, because GetFileName of a path ending in a
        // separator returns an empty string.
        var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return name.Equals("HJCADPlugin", StringComparison.OrdinalIgnoreCase)
            || name.Equals("hjcad-plugin", StringComparison.OrdinalIgnoreCase);
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "选择 HJCADPlugin 或 hdgResource 目录" };
        if (dlg.ShowDialog() == true)
            SourcePathBox.Text = dlg.FolderName;
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var src = SourcePathBox.Text.Trim();
        if (!Directory.Exists(src))
        {
            ResultText.Text = "源目录不存在。";
            return;
        }

        // HJCADPlugin 根目录 → 资源在 hdgResource 子目录
        var resourceSrc = IsHjCadPluginRoot(src)
            ? Path.Combine(src, "hdgResource")
            : src;
        // A folder whose name does not match still descends into hdgResource when it has one, so a
        // plugin root under another name works as well as an hdgResource folder itself.
        if (resourceSrc == src && Directory.Exists(Path.Combine(src, "hdgResource")))
            resourceSrc = Path.Combine(src, "hdgResource");

        var pluginHome = Environment.GetEnvironmentVariable("QUATENO_PLUGIN_HOME")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "quateno", "plugin");
        var dest = Path.Combine(pluginHome, "resources");
        Directory.CreateDirectory(dest);

        var manifest = new List<object>();
        int copied = 0;

        // Searches recursively and keeps each file's path relative to fromDir, so
        // resourceSrc\sub\a.shx lands at dest\shx\sub\a.shx and is listed as "shx/sub/a.shx".
        // Existing files are overwritten, and a missing fromDir is skipped without error.
        void CopyDir(string fromDir, string toSubDir, string searchPattern = "*")
        {
            if (!Directory.Exists(fromDir)) return;
            foreach (var file in Directory.GetFiles(fromDir, searchPattern, SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(fromDir, file);
                var target = Path.Combine(dest, toSubDir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target, overwrite: true);
                copied++;
                manifest.Add(new { path = (toSubDir + "/" + rel).Replace('\\', '/'), md5 = ComputeMd5(file) });
            }
        }

        CopyDir(Path.Combine(resourceSrc, "pat"), "pat", "*.pat");
        CopyDir(resourceSrc, "shx", "*.shx");
        // An empty subfolder puts linetype files directly in dest, and their manifest paths start
        // with a slash, e.g. "/a.lin".
        CopyDir(resourceSrc, "", "*.lin");
        CopyDir(resourceSrc, "fonts", "*.ttf");
        CopyDir(Path.Combine(resourceSrc, "plotters"), "plotters", "*");
        // Drawings come from the selected folder itself, not from the hdgResource folder.
        CopyDir(Path.Combine(src, "dwg"), "dwg", "*");

        var shxNames = new[] { "tssdeng.shx", "TSSDCHN.SHX", "ht.shx", "hztxt.shx", "ZDM.SHX" };
        // A font counts as present only directly in dest\shx or dest, so one copied into a deeper
        // subfolder is still reported missing.
        var missingShx = shxNames.Where(f =>
            !File.Exists(Path.Combine(dest, "shx", f))
            && !File.Exists(Path.Combine(dest, f))).ToList();

        Directory.CreateDirectory(AppSettingsDir());
        // The manifest is overwritten on each run and lists only the files copied in that run.
        var manifestPath = Path.Combine(AppSettingsDir(), "resource_manifest.json");
        File.WriteAllText(manifestPath, JsonSerializer.Serialize(new
        {
            importedAt = DateTime.UtcNow,
            files = manifest,
        }, new JsonSerializerOptions { WriteIndented = true }));

        // Storing the plugin home in the user environment lets later processes find the same
        // folder.
        Environment.SetEnvironmentVariable("QUATENO_PLUGIN_HOME", pluginHome, EnvironmentVariableTarget.User);
        var shxMsg = missingShx.Count > 0
            ? $"\n缺少字体 shx（需完整 HDGCADInstall.exe）：{string.Join(", ", missingShx)}"
            : "";
        ResultText.Text = $"已复制 {copied} 个资源文件到 {dest}\n清单: {manifestPath}{shxMsg}";
    }

    private static string AppSettingsDir() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "quateno");

    private static string ComputeMd5(string path)
    {
        using var md5 = MD5.Create();
        // The whole file is read into memory, and the hash is returned as lowercase hex.
        return Convert.ToHexString(md5.ComputeHash(File.ReadAllBytes(path))).ToLowerInvariant();
    }
}
