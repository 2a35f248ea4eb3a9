/*
 * A bounded, lock-guarded queue of UTC-timestamped events: Publish fills it and Drain empties it
 * for the ping reply.
 */
namespace QuateNo.Core.Ipc;

public static class IpcEventHub
{
    private static readonly Queue<object> Pending = new();
    private static readonly object Lock = new();

    public static void Publish(string eventType, object data)
    {
        lock (Lock)
        {
            Pending.Enqueue(new { type = "event", eventType, data, at = DateTimeOffset.UtcNow });
        }

        // Trims to the newest 20 by dropping the oldest. With 21 queued after enqueue, one is
        // dequeued.
        while (true)
        {
            lock (Lock)
            {
                if (Pending.Count <= 20) break;
                Pending.Dequeue();
            }
        }
    }

    public static IReadOnlyList<object> Drain()
    {
        lock (Lock)
        {
            var snapshot = Pending.ToList();
            Pending.Clear();
            return snapshot;
        }
    }
}
