/*
 * Serves length-prefixed JSON requests over a named pipe. RunAsync keeps one listening instance
 * ready, hands each connected pipe to its own task, and then listens again. Each task reads
 * frames, passes each body to Handle and writes one reply frame per request. It stops when the
 * client closes, sends a bad length or the token is cancelled. Handle turns any request, including
 * a malformed one, into a reply string.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using QuateNo.Core.Ipc;

namespace QuateNo.IpcHost;

/// <summary>
/// 命名管道应答端：每帧为 4 字节小端长度 + UTF-8 JSON，每个请求回一帧。
/// 客户端可先后或同时连接，各自在独立任务中应答。
/// </summary>
public static class PipeHost
{
    /// <summary>
    /// A frame body longer than 1,048,576 bytes, or with a length of 0 or less, closes the
    /// connection with no reply.
    /// </summary>
    private const int MaxFrame = 1024 * 1024;

    /// <summary>
    /// On Unix, .NET maps a named pipe to a domain socket in the temp folder with this prefix, so
    /// the text shows where clients actually connect.
    /// </summary>
    public static string Endpoint => OperatingSystem.IsWindows()
        ? @"\\.\pipe\" + LsIpcClient.PipeName
        : Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + LsIpcClient.PipeName);

    /// <summary>接受连接直到取消。</summary>
    public static async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var pipe = new NamedPipeServerStream(LsIpcClient.PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                // Cancellation while waiting disposes the unused instance and rethrows, which ends
                // RunAsync.
                await pipe.WaitForConnectionAsync(ct);
            }
            catch
            {
                await pipe.DisposeAsync();
                throw;
            }
            // The task is not awaited, so a failing client cannot stop the accept loop.
            // CancellationToken.None lets the task start even during shutdown, while ct still
            // stops its reads and writes.
            _ = Task.Run(() => ServeClientAsync(pipe, ct), CancellationToken.None);
        }
    }

    private static async Task ServeClientAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        await using (pipe)
        {
            try
            {
                var lenBuf = new byte[4];
                while (await ReadExactAsync(pipe, lenBuf, ct))
                {
                    var len = BinaryPrimitives.ReadInt32LittleEndian(lenBuf);
                    if (len <= 0 || len > MaxFrame) break;
                    var body = new byte[len];
                    if (!await ReadExactAsync(pipe, body, ct)) break;

                    var reply = Encoding.UTF8.GetBytes(Handle(body));
                    // lenBuf is reused for the reply prefix; it is read into again only after the
                    // reply has been sent.
                    BinaryPrimitives.WriteInt32LittleEndian(lenBuf, reply.Length);
                    await pipe.WriteAsync(lenBuf, ct);
                    await pipe.WriteAsync(reply, ct);
                    await pipe.FlushAsync(ct);
                }
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException) { }
        }
    }

    /// <summary>
    /// 应答一帧请求；请求文档在处理器返回前保持有效。处理器抛出异常时仍回一条错误结果。
    /// </summary>
    public static string Handle(byte[] body)
    {
        var id = "";
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            id = root.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String ? idEl.GetString() ?? "" : "";
            // A type that is not a string makes GetString throw; the catch turns that into
            // ERR_INTERNAL, keeping the id already read.
            var type = root.TryGetProperty("type", out var t) ? t.GetString() : null;
            switch (type)
            {
                case "ping":
                    return IpcCommandHandler.HandlePing(id);
                case "command":
                    var name = root.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                    JsonElement? parameters = root.TryGetProperty("params", out var p) ? p : null;
                    return IpcCommandHandler.HandleCommand(name, parameters, id);
                default:
                    return Error(id, "ERR_BAD_REQUEST", $"unknown request type: {type}");
            }
        }
        catch (Exception ex)
        {
            return Error(id, "ERR_INTERNAL", ex.Message);
        }
    }

    private static string Error(string id, string code, string message)
        => JsonSerializer.Serialize(new { type = "result", id, ok = false, error = new { code, message } });

    /// <summary>读满缓冲区；对端在帧开始前关闭时返回 false。</summary>
    private static async Task<bool> ReadExactAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        // Returns false whenever a read returns 0, including partway through a frame, so a
        // truncated frame ends the connection quietly.
        var offset = 0;
        while (offset < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(offset), ct);
            if (read == 0) return false;
            offset += read;
        }
        return true;
    }
}
