namespace Quatetec.Util
{
    /// <summary>
    /// Severity of a log line, in ascending order. Targets and AppLogging drop lines below their
    /// minimum level. The names are persisted in the settings.
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Log,
        Info,
        Warn,
        Error,
        Critical
    }
}
