/*
 * Keeps the most recent formatted log lines in memory in a bounded queue. Writing, taking
 * snapshots and clearing are serialized by one instance lock.
 */
using System.Collections.Generic;

namespace Quatetec.Util
{
public class RuntimeStringLogTarget : StreamLogTarget
{
    private readonly Queue<string> _messages = new Queue<string>();
    private readonly object _lock = new object();

    public int Capacity { get; set; } = 500;

    public IReadOnlyList<string> GetSnapshot()
    {
        lock (_lock)
        {
            // Returns a copy, so callers can iterate it while logging goes on.
            return _messages.ToArray();
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _messages.Clear();
        }
    }

    protected override void WriteLine(string formattedLine)
    {
        lock (_lock)
        {
            _messages.Enqueue(formattedLine);
            // Removes the oldest lines first; a lowered Capacity takes effect on the next write.
            while (_messages.Count > Capacity)
                _messages.Dequeue();
        }
    }
}
}
