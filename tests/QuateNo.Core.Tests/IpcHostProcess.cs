using System.Diagnostics;

namespace QuateNo.Core.Tests;

/// <summary>Starts QuateNo.IpcHost as users do (its own process, the test profile as ApplicationData), once per run.</summary>
internal static class IpcHostProcess
{
    private static Process? _host;

    public static void EnsureStarted()
    {
        if (_host is { HasExited: false }) return;
        var dll = Path.Combine(AppContext.BaseDirectory, "QuateNo.IpcHost.dll");
        var psi = new ProcessStartInfo("dotnet", $"\"{dll}\"") { RedirectStandardOutput = true, UseShellExecute = false };
        psi.Environment["XDG_CONFIG_HOME"] = TestProfile.Root;
        _host = Process.Start(psi)!;
        // The host prints where it listens once the licence hand-on is done.
        var banner = _host.StandardOutput.ReadLine();
        Assert.Contains("quateno", banner);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { _host.Kill(); } catch { } };
    }
}
