namespace VeldaLia.Services;

/// <summary>
/// Short, ordered memory of what the manager did with the kill switch, so a
/// diagnostics bundle shows more than the CURRENT filter state.
///
/// This is deliberately ring-buffered and lost on restart: what matters is the
/// current service session.
///
/// What it must NOT contain: addresses, filter LUIDs, peer keys. It is embedded
/// in a bundle a user is asked to attach to a support ticket. Use reason strings
/// only ("WireGuard attached", "service stopping").
/// </summary>
public static class KillSwitchHistory
{
    /// <summary>
    /// At 20 entries, the oldest is dropped on each new Add.
    /// </summary>
    private const int Capacity = 20;

    private static readonly object Sync = new();
    private static readonly Queue<string> Entries = new();

    public static void Add(string message)
    {
        // The timestamp is taken before the lock, so under concurrent Adds the queue order can
        // differ slightly from timestamp order.
        var entry = $"{System.DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z {message}";
        lock (Sync)
        {
            Entries.Enqueue(entry);
            while (Entries.Count > Capacity) Entries.Dequeue();
        }
    }

    /// <summary>Oldest first, so a reader can follow the story top to bottom.</summary>
    public static IReadOnlyList<string> Snapshot()
    {
        // The copy is made under the lock, so callers can enumerate it while other threads keep
        // adding.
        lock (Sync) return Entries.ToList();
    }
}
