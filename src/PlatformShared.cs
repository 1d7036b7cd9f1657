namespace PlatformShared
{
    /// <summary>
    /// Severity of a log entry; an entry passes a filter when it is at or above the minimum.
    /// </summary>
    public enum LogLevel
    {
        Trace,
        Debug,
        Information,
        Warning,
        Error,
        Critical,
        None
    }

    /// <summary>
    /// The environment the program runs in, as EnvironmentDetector finds it.
    /// </summary>
    public enum EnvironmentType
    {
        Development,
        Testing,
        Staging,
        Productive
    }
}
