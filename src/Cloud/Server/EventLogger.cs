/*
 * Sends each log entry to every registered sink, dropping entries below the database's minimum
 * level. Each entry is stamped with one clock reading, so all sinks record the same time.
 * Disposing it also disposes each sink that implements IDisposable.
 */
using System.Collections.Generic;
using PlatformShared;

namespace Cloud.Server;
sealed class EventLogger(AccountDatabase database, ClockBase clock) : AcmeLogger, System.IDisposable
{
    private readonly AccountDatabase _database = database ?? throw new System.ArgumentNullException(nameof(database));
    private readonly ClockBase _clock = clock ?? throw new System.ArgumentNullException(nameof(clock));

    private readonly System.Collections.Generic.List<LoggerBase> _loggers =
    [
    ];

    private bool _disposed;
    
    public void AddSink(LoggerBase sink) => _loggers.Add(sink);

    public void Log(LogLevel level, string message, params System.Collections.Generic.KeyValuePair<string, string>[] properties)
    {
        // The minimum level is read on every call rather than cached.
        if(_database.MinimumLogLevel > level) return;
        var timestamp = _clock.LocalNow;
        foreach(var logger in _loggers) logger.WriteEntry(timestamp, level, message, properties);
    }

    protected void Dispose(bool disposing)
    {
        if(_disposed) return;
        if(disposing)
        {
            // Sinks are disposed only through Dispose(); the finalizer path skips them because
            // they may already have been finalized.
            foreach(var logger in _loggers) if(logger is System.IDisposable disposable) disposable.Dispose();
        }
        _disposed = true;
    }

    public void Dispose()
    {
        Dispose(true);
        System.GC.SuppressFinalize(this);
    }
    ~EventLogger() => Dispose(false);
}
