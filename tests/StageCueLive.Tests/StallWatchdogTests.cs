/*
 * Runs the watchdog on a FakeTimeProvider and captures its warnings: ticks one second apart pass
 * quietly, while a five-second jump yields one stall message.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Time.Testing;
using StageCueLive.Server.Services;

namespace StageCueLive.Tests;

public sealed class StallWatchdogTests
{
    /// <summary>
    /// Keeps the text of warnings only, under a lock because the watchdog may log from another
    /// thread.
    /// </summary>
    private sealed class Capture : ILogger<StallWatchdog>
    {
        public readonly List<string> Warnings = [];
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel level, EventId id, TState state, Exception? e, Func<TState, Exception?, string> format)
        {
            if (level == LogLevel.Warning) lock (Warnings) Warnings.Add(format(state, e));
        }
    }

    [Fact]
    public async Task A_tick_that_comes_seconds_late_is_logged_and_on_time_ticks_are_not()
    {
        var time = new FakeTimeProvider();
        var log = new Capture();
        using var watchdog = new StallWatchdog(log, time);
        await watchdog.StartAsync(default);

        // The short real delays let the watchdog's loop run between clock steps.
        for (var i = 0; i < 3; i++) { time.Advance(TimeSpan.FromSeconds(1)); await Task.Delay(50); }
        Assert.Empty(log.Warnings);

        time.Advance(TimeSpan.FromSeconds(5));   // the process was frozen for four seconds past its tick
        Assert.True(await ServerFixture.Eventually(() => log.Warnings.Count == 1, 2));
        // Five seconds since the last tick, minus the one-second interval, is reported as 4.0 s.
        Assert.Equal("The server stalled for 4.0 s", log.Warnings[0]);
        await watchdog.StopAsync(default);
    }
}
