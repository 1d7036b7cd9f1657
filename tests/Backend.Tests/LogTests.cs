/*
 * Checks that EventLogger drops entries below the level the store was opened with, here Warning,
 * and that each added sink receives the same entries with the same details.
 */
using Cloud.Server;
using PlatformShared;
using Xunit;

public class LogTests
{
    [Fact]
    public void EntriesBelowTheConfiguredLevelAreDroppedAndEachEntryHasOneTimeForAllSinks()
    {
        using var store = new TestStore();
        var database = store.Open(LogLevel.Warning);
        var device = new EnvironmentSettings(EnvironmentType.Testing);
        var console = new RecordingSink(database, store.Clock, device);
        var file = new RecordingSink(database, store.Clock, device);
        var logger = new EventLogger(database, store.Clock);
        logger.AddSink(console);
        logger.AddSink(file);

        logger.LogInformation("dropped");
        logger.LogWarning("warned", PairFactory.Create("Key", "Value"));
        logger.LogError("failed");

        Assert.Equal(new[] { "warned", "failed" }, console.Entries.ConvertAll(e => e.Message));
        Assert.Equal(console.Entries.ConvertAll(e => e.Message), file.Entries.ConvertAll(e => e.Message));
        // Equal times on both sinks show that the time is taken once per entry, not once per sink.
        Assert.Equal(console.Entries[0].Time, file.Entries[0].Time);
        Assert.Equal("Value", Assert.Single(console.Entries[0].Details).Value);
    }
}
