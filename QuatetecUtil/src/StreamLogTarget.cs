/*
 * Turns each log call into one text line and hands it to WriteLine, which each subclass implements
 * for its own destination. The line can be prefixed with the local time, the level and the tag.
 */
using System;
using System.Text;

namespace Quatetec.Util
{
public abstract class StreamLogTarget : LogTarget
{
    protected sealed override void WriteImpl(LogLevel level, string tag, string message)
    {
        WriteLine(FormatLine(level, tag, message));
    }

    protected virtual string FormatLine(LogLevel level, string tag, string message)
    {
        StringBuilder sb = new StringBuilder();
        if (AddTimestamp)
            sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append(' ');
        if (AddLevelPrefix)
            sb.Append('[').Append(level).Append("] ");
        if (AddTag && !string.IsNullOrEmpty(tag))
            sb.Append('[').Append(tag).Append("] ");
        sb.Append(message);
        return sb.ToString();
    }

    protected abstract void WriteLine(string formattedLine);

    public bool AddTimestamp { get; set; } = true;
    public bool AddLevelPrefix { get; set; } = true;
    public bool AddTag { get; set; } = true;

    protected StreamLogTarget()
    {
    }
}
}
