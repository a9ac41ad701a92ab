namespace StageCueLive.Server.Services;

/// <summary>
/// Ticks once a second and logs a warning when a tick comes far too late, which means the whole
/// process stalled (thread pool starved, the machine suspended, a long GC pause).
/// </summary>
public sealed class StallWatchdog : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan StallAfter = TimeSpan.FromSeconds(2);
    private readonly ILogger<StallWatchdog> _logger;
    private readonly TimeProvider _time;

    public StallWatchdog(ILogger<StallWatchdog> logger, TimeProvider? time = null)
    {
        _logger = logger;
        _time = time ?? TimeProvider.System;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var last = _time.GetUtcNow();
        using var timer = new PeriodicTimer(Interval, _time);
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                var now = _time.GetUtcNow();
                var late = now - last - Interval;
                if (late > StallAfter)
                    _logger.LogWarning("The server stalled for {Seconds:0.0} s", late.TotalSeconds);
                last = now;
            }
        }
        catch (OperationCanceledException) { }
    }
}
