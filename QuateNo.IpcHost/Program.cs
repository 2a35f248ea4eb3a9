/*
 * Installs the file-based licence checker, then serves the pipe until Ctrl+C is pressed.
 */
using QuateNo.Core.Cloud;
using QuateNo.Core.Ipc;
using QuateNo.IpcHost;

// CAD 侧入口：以客户端保存的授权缓存（license_cache.json）把关收费模块，再应答 "quateno" 管道。
IpcCommandHandler.SetLicenseChecker(new FileLicenseCache());

using var cts = new CancellationTokenSource();
// Cancelling the event keeps the process alive, so RunAsync can end through the token.
Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
Console.WriteLine($"QuateNo.IpcHost 正在监听命名管道 \"{LsIpcClient.PipeName}\"（{PipeHost.Endpoint}），Ctrl+C 退出");
try
{
    await PipeHost.RunAsync(cts.Token);
}
catch (OperationCanceledException) { }
