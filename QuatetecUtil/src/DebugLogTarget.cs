/*
 * Sends each formatted log line to the debugger output through Debug.WriteLine.
 */
using System.Diagnostics;

namespace Quatetec.Util
{
public class DebugLogTarget : StreamLogTarget
{
    protected override void WriteLine(string formattedLine)
    {
        Debug.WriteLine(formattedLine);
    }
}
}
