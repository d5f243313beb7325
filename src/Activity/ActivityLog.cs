using FenriVia.Events;

namespace FenriVia.Activity;

/// <summary>One recorded tool invocation: what ran, against which device, and how it went.</summary>
public sealed record ActivityEntry(long Id, DateTimeOffset Time, string Tool, string? Device,
                                   string Details, bool Ok, string Message, long DurationMs);

/// <summary>
/// Rolling log of recent tool invocations — the operator's "what just happened" view.
/// Bounded so a long-running process doesn't grow without limit.
/// </summary>
public sealed class ActivityLog
{
    private const int Capacity = 1000;
    private readonly EventHub _events;
    private readonly LinkedList<ActivityEntry> _entries = new();
    private readonly object _lock = new();
    private long _nextId;

    public ActivityLog(EventHub events) => _events = events;

    public ActivityEntry Add(string tool, string? device, string details,
                             bool ok, string message, long durationMs)
    {
        // The id is taken outside the lock, so ids are unique and start at 1. Concurrent adds may
        // still enter the list slightly out of id order.
        var entry = new ActivityEntry(Interlocked.Increment(ref _nextId), DateTimeOffset.Now,
                                      tool, device, details, ok, message, durationMs);
        lock (_lock)
        {
            // The newest entry goes at the head, and the oldest is dropped from the tail, keeping
            // at most Capacity entries.
            _entries.AddFirst(entry);
            while (_entries.Count > Capacity) _entries.RemoveLast();
        }
        // Publish after releasing the lock so listeners never run while it is held.
        _events.Publish("activity", entry);
        return entry;
    }

    /// <summary>Most recent first.</summary>
    public List<ActivityEntry> List()
    {
        // Returns a copy, so callers can iterate without holding the lock.
        lock (_lock) return _entries.ToList();
    }
}
