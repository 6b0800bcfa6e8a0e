/*
 * Counts timestamps in a sliding window: each Record call enqueues one, drops any older than
 * occurredAt minus window, and returns the remainder.
 */
namespace TorvaRix.ServerGuard.Core;

public sealed class FileChangeBurstTracker
{
    private readonly Queue<DateTimeOffset> _events = new();

    public int Record(DateTimeOffset occurredAt, TimeSpan window)
    {
        _events.Enqueue(occurredAt);
        while (_events.Count > 0 && _events.Peek() < occurredAt - window)
        {
            _events.Dequeue();
        }

        return _events.Count;
    }

    public void Clear() => _events.Clear();
}
