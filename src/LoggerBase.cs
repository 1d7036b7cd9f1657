/*
 * Defines an abstract logger that stamps each call with the clock's local time and passes the
 * level, message and details to a subclass's WriteEntry. It requires an account database, a clock
 * and a device object, and the constructor rejects any that are null. Subclasses can use three
 * helpers: BuildDetails for a fixed set of runtime, process and host key-value pairs, Channel for
 * the current thread id, and FormatTimestamp for culture-invariant timestamp text.
 */
using System;
using System.Collections.Generic;

internal abstract class LoggerBase : AcmeLogger {
    protected readonly AccountDatabase database;
    protected readonly ClockBase clock;
    private readonly DeviceInfo device;

    /// <summary>
    /// Subclasses decide where and how an entry is written; Log is the only caller shown here.
    /// </summary>
    internal abstract void WriteEntry(
        DateTime timestamp,
        PlatformShared.LogLevel level,
        string message,
        params KeyValuePair<string, string>[] details);

    private static readonly string LoggerClassName = StringTable.Get(44967);

    /// <summary>
    /// Builds a new array on every call, so changing values such as the minimum log level and
    /// uptime reflect the moment of the call. The minimum level is only reported here; nothing in
    /// this class filters by it.
    /// </summary>
    protected KeyValuePair<string, string>[] BuildDetails() => [
        PairFactory.Create(StringTable.Get(43039), LoggerClassName),
        PairFactory.Create(StringTable.Get(43115), database.MinimumLogLevel.ToString()),
        PairFactory.Create(StringTable.Get(43125), device.Type.ToString()),
        PairFactory.Create(StringTable.Get(43073), EnvironmentInfo.OSDescription),
        PairFactory.Create(StringTable.Get(43084), EnvironmentInfo.OSArchitecture),
        PairFactory.Create(StringTable.Get(43100), EnvironmentInfo.ProcessArchitecture),
        PairFactory.Create(StringTable.Get(43182), EnvironmentInfo.FrameworkDescription),
        PairFactory.Create(StringTable.Get(43137), EnvironmentInfo.ProcessId),
        PairFactory.Create(StringTable.Get(43152), EnvironmentInfo.ProcessName),
        PairFactory.Create(StringTable.Get(43232), EnvironmentInfo.UserName),
        PairFactory.Create(StringTable.Get(43255), EnvironmentInfo.UserDomainName),
        PairFactory.Create(StringTable.Get(43206), EnvironmentInfo.CurrentDirectory),
        PairFactory.Create(StringTable.Get(43228), EnvironmentInfo.ProcessorCount),
        PairFactory.Create(StringTable.Get(44840), EnvironmentInfo.SystemPageSize),
        PairFactory.Create(StringTable.Get(44856), EnvironmentInfo.RuntimeVersion),
        PairFactory.Create(StringTable.Get(44813), EnvironmentInfo.MachineName),
        PairFactory.Create(StringTable.Get(44824), EnvironmentInfo.StartTime),
        PairFactory.Create(StringTable.Get(44898), EnvironmentInfo.Uptime)
    ];

    protected string Channel => clock.CurrentThreadId.ToString();

    /// <summary>
    /// The invariant culture keeps the output the same whatever the machine's regional settings
    /// are.
    /// </summary>
    protected static string FormatTimestamp(DateTime timestamp) => 
        timestamp.ToString(StringTable.Get(44917), System.Globalization.CultureInfo.InvariantCulture);

    public LoggerBase(
        AccountDatabase database,
        ClockBase clock,
        DeviceInfo device) {
        // Each dependency is checked before any field is assigned, and a null one throws
        // ArgumentNullException.
        if (database is null) {
            throw new ArgumentNullException(StringTable.Get(44864));
        }
        if (clock is null) {
            throw new ArgumentNullException(StringTable.Get(44878));
        }
        if (device is null) {
            throw new ArgumentNullException(StringTable.Get(44891));
        }
        this.database = database;
        this.clock = clock;
        this.device = device;
    }

    public void Log(
        PlatformShared.LogLevel level,
        string message,
        params KeyValuePair<string, string>[] details) {
        // The timestamp is taken here from the clock's local time, not by the subclass. Details
        // pass through unchanged, and when none are given they arrive as an empty array.
        WriteEntry(
            clock.LocalNow,
            level,
            message,
            details);
    }
}
