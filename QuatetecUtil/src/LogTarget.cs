/*
 * Base class for log destinations. Send drops a message when the target is disabled or the level
 * is below MinLevel. SendForced skips only the level check and logs as Info. Both go through
 * SafeWrite, which discards any exception thrown by a subclass's WriteImpl.
 */
using System;
using System.Collections.Concurrent;

namespace Quatetec.Util
{
public abstract class LogTarget
{
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public LogLevel MinLevel { get; set; }

    public void Send(LogLevel level, string tag, string message)
    {
        if (!Enabled)
            return;
        // Levels compare by their enum order, so a message passes when its level is equal to or
        // above MinLevel.
        if (level < MinLevel)
            return;
        SafeWrite(level, tag, message);
    }

    public void SendForced(string tag, string message)
    {
        if (!Enabled)
            return;
        SafeWrite(LogLevel.Info, tag, message);
    }

    private void SafeWrite(LogLevel level, string tag, string message)
    {
        try
        {
            WriteImpl(level, tag, message);
        }
        catch (Exception)
        {
            // Swallow provider exceptions
        }
    }

    protected abstract void WriteImpl(LogLevel level, string tag, string message);

    public virtual void SessionStart(string versionInfo)
    {
    }

    public virtual void Flush()
    {
    }

    protected LogTarget()
    {
    }
}
}
