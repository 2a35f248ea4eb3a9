/*
 * The client side of the local pipe "quateno". Each request and each reply is a frame: a 4-byte
 * little-endian length, then UTF-8 JSON. The semaphore lets one exchange run at a time, so each
 * reply pairs with its request. ConnectAsync must succeed before sending. Events reach the client
 * only through PingAsync, which raises EventReceived for each entry in data.events.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace QuateNo.Core.Ipc;

public sealed class LsIpcClient : IAsyncDisposable
{
    public const string PipeName = "quateno";
    private NamedPipeClientStream? _pipe;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public bool IsConnected => _pipe?.IsConnected == true;

    public async Task<bool> ConnectAsync(int timeoutMs = 3000, CancellationToken ct = default)
    {
        // Reconnecting first drops any existing pipe.
        Disconnect();
        _pipe = new NamedPipeClientStream(
            ".",
            PipeName,
            PipeDirection.InOut,
            PipeOptions.Asynchronous);

        try
        {
            await _pipe.ConnectAsync(timeoutMs, ct);
            return true;
        }
        catch
        {
            // Any connect failure, timeout or cancellation included, yields false with _pipe null
            // rather than throwing.
            Disconnect();
            return false;
        }
    }

    public void Disconnect()
    {
        _pipe?.Dispose();
        _pipe = null;
    }

    public async Task<JsonDocument> PingAsync(CancellationToken ct = default)
    {
        var payload = JsonSerializer.Serialize(new { type = "ping", id = Guid.NewGuid().ToString() });
        var result = await SendRawAsync(payload, ct);
        // Handlers run after the semaphore is released, on the caller's continuation.
        ProcessPendingEvents(result);
        return result;
    }

    public event Action<string, JsonElement>? EventReceived;

    private void ProcessPendingEvents(JsonDocument doc)
    {
        if (doc == null) return;
        if (!doc.RootElement.TryGetProperty("data", out var data)) return;
        if (!data.TryGetProperty("events", out var events)) return;
        if (events.ValueKind != JsonValueKind.Array) return;
        foreach (var evt in events.EnumerateArray())
        {
            // A missing eventType becomes "". Each element belongs to the returned document, so
            // handlers must not keep it after that document is disposed.
            var eventType = evt.TryGetProperty("eventType", out var et) ? et.GetString() ?? "" : "";
            EventReceived?.Invoke(eventType, evt);
        }
    }

    public async Task<JsonDocument> SendCommandAsync(string name, object? parameters = null, CancellationToken ct = default)
    {
        var id = Guid.NewGuid().ToString();
        var payload = new Dictionary<string, object?>
        {
            ["type"] = "command",
            ["id"] = id,
            ["name"] = name
        };

        // Null parameters omit the "params" key entirely instead of sending null.
        if (parameters != null)
            payload["params"] = parameters;

        return await SendRawAsync(JsonSerializer.Serialize(payload), ct);
    }

    private async Task<JsonDocument> SendRawAsync(string json, CancellationToken ct)
    {
        // The wait sits outside the try, so a cancelled wait never releases a slot it did not
        // take.
        await _lock.WaitAsync(ct);
        try
        {
            // Checked under the lock, since a send that failed before may have disconnected.
            if (_pipe == null || !_pipe.IsConnected)
                throw new InvalidOperationException("Not connected to CAD");
            var bytes = Encoding.UTF8.GetBytes(json);
            var lenPrefix = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(lenPrefix, bytes.Length);

            await _pipe.WriteAsync(lenPrefix, ct);
            await _pipe.WriteAsync(bytes, ct);
            await _pipe.FlushAsync(ct);

            var readLen = new byte[4];
            await ReadExactAsync(_pipe, readLen, ct);
            var payloadLen = BinaryPrimitives.ReadInt32LittleEndian(readLen);
            // Accepts 1 to 1,048,576 bytes. A zero length is rejected.
            if (payloadLen <= 0 || payloadLen > 1024 * 1024)
                throw new InvalidDataException("Invalid payload length");

            var payload = new byte[payloadLen];
            await ReadExactAsync(_pipe, payload, ct);
            // A JsonException from Parse is not caught below. The frame was fully read, so the
            // connection stays usable.
            return JsonDocument.Parse(payload);
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or InvalidDataException)
        {
            // EndOfStreamException derives from IOException, so a pipe closed mid-read also drops
            // the connection. A cancelled send or a bad length prefix leaves the frame half read,
            // so they drop it too.
            Disconnect();
            throw;
        }
        finally
        {
            _lock.Release();
        }
    }

    private static async Task ReadExactAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(offset, buffer.Length - offset), ct);
            // A zero-byte read means the server closed the pipe.
            if (read == 0) throw new EndOfStreamException("Pipe closed");
            offset += read;
        }
    }

    public ValueTask DisposeAsync()
    {
        Disconnect();
        // Disconnects before disposing the semaphore.
        _lock.Dispose();
        return ValueTask.CompletedTask;
    }
}
