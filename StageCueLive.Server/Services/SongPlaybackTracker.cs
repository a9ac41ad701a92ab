/*
 * Runs the countdown shown for the current song. It works in two modes. In the internal mode a
 * one-second timer decrements RemainingSeconds. In the external mode there is no timer, and
 * SetExternalPosition supplies the position reported by another player. Every state change happens
 * under _lock, and Changed is raised after the lock is released. Timer ticks raise Changed on a
 * thread-pool thread. A trigger sequence number tells EnsureForSong whether a selection is new or
 * one it has already handled.
 */
namespace StageCueLive.Server.Services;

public class SongPlaybackTracker
{
    /// <summary>
    /// Used whenever the given duration is missing, zero or negative, giving a five-minute
    /// countdown.
    /// </summary>
    public const int FallbackDurationSecondsWhenZero = 300;

    private readonly object _lock = new();
    private System.Threading.Timer? _timer;
    /// <summary>
    /// The trigger sequence last applied. A repeated EnsureForSong call with the same value is
    /// ignored.
    /// </summary>
    private int? _trackedTriggerSequence;

    public event Action? Changed;

    public SongPlaybackState State { get; private set; } = SongPlaybackState.Stopped;

    public int TotalSeconds { get; private set; }

    public int RemainingSeconds { get; private set; }

    public double ProgressPercent
    {
        get
        {
            if (TotalSeconds <= 0)
                return 0;
            // Elapsed share of the total. For example, TotalSeconds 200 and RemainingSeconds 50
            // give 100 * 150 / 200 = 75.
            return Math.Clamp(100.0 * (TotalSeconds - RemainingSeconds) / TotalSeconds, 0, 100);
        }
    }

    public string RemainingTimeText => UI.TimeFormat.MinutesSeconds(Math.Max(0, RemainingSeconds));

    /// <summary>
    /// Resets the countdown only for a trigger sequence it has not seen yet. Repeated calls for the
    /// same selection therefore never restart a running timer. A song without parts is treated as
    /// no song, and both times are set to zero.
    /// </summary>
    public void EnsureForSong(int triggerSequence, bool hasSong, int? durationSeconds, bool hasParts, bool suppressAutoStart)
    {
        lock (_lock)
        {
            if (_trackedTriggerSequence == triggerSequence)
                return;

            _trackedTriggerSequence = triggerSequence;

            if (!hasSong || !hasParts)
            {
                StopTickingLocked();
                TotalSeconds = 0;
                RemainingSeconds = 0;
                State = SongPlaybackState.Stopped;
            }
            else
            {
                var duration = durationSeconds ?? 0;
                TotalSeconds = duration > 0 ? duration : FallbackDurationSecondsWhenZero;
                RemainingSeconds = TotalSeconds;

                if (suppressAutoStart)
                {
                    StopTickingLocked();
                    State = SongPlaybackState.Stopped;
                }
                else
                {
                    StartTickingLocked();
                }
            }
        }

        Changed?.Invoke();
    }

    public void Play()
    {
        lock (_lock)
        {
            if (State == SongPlaybackState.Playing)
                return;
            // Resuming from Paused keeps the remaining time. A countdown that had reached zero
            // starts again from the full total.
            if (RemainingSeconds <= 0)
                RemainingSeconds = TotalSeconds;
            StartTickingLocked();
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Unlike EnsureForSong, this always restarts from the full duration, even for a sequence it
    /// already tracks.
    /// </summary>
    public void StartSong(int triggerSequence, int durationSeconds)
    {
        lock (_lock)
        {
            _trackedTriggerSequence = triggerSequence;
            TotalSeconds = durationSeconds > 0 ? durationSeconds : FallbackDurationSecondsWhenZero;
            RemainingSeconds = TotalSeconds;
            StartTickingLocked();
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Stopping the timer here is what lets SetExternalPosition apply updates, because it ignores
    /// them while an internal timer exists.
    /// </summary>
    public void StartExternal(int triggerSequence, int durationSeconds)
    {
        lock (_lock)
        {
            StopTickingLocked();
            _trackedTriggerSequence = triggerSequence;
            TotalSeconds = durationSeconds > 0 ? durationSeconds : FallbackDurationSecondsWhenZero;
            RemainingSeconds = TotalSeconds;
            State = SongPlaybackState.Playing;
        }
        Changed?.Invoke();
    }

    public void SetExternalPosition(double seconds)
    {
        lock (_lock)
        {
            if (State != SongPlaybackState.Playing || _timer is not null)
                return;
            // Fractional seconds are truncated. For example, a total of 180 with a position of
            // 61.9 gives 119 remaining. A position past the end gives 0, but the state stays
            // Playing.
            var remaining = Math.Max(0, TotalSeconds - (int)seconds);
            if (remaining == RemainingSeconds)
                return;
            RemainingSeconds = remaining;
        }
        Changed?.Invoke();
    }

    public void Pause()
    {
        lock (_lock)
        {
            if (State != SongPlaybackState.Playing)
                return;
            StopTickingLocked();
            State = SongPlaybackState.Paused;
        }
        Changed?.Invoke();
    }

    public void Stop()
    {
        lock (_lock)
        {
            StopTickingLocked();
            // Stop rewinds to the full duration, whereas Pause keeps the remaining time.
            RemainingSeconds = TotalSeconds;
            State = SongPlaybackState.Stopped;
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Must be called while holding _lock. The first tick comes one second after the start. The new
    /// timer is kept in a local variable so each callback can tell whether it still belongs to the
    /// current timer. When the count reaches zero the tracker stops and rewinds to the full total.
    /// </summary>
    private void StartTickingLocked()
    {
        StopTickingLocked();
        State = SongPlaybackState.Playing;
        System.Threading.Timer? timer = null;
        timer = _timer = new System.Threading.Timer(_ =>
        {
            lock (_lock)
            {
                // A tick already queued when its timer was stopped or replaced does nothing.
                if (timer != _timer)
                    return;
                if (RemainingSeconds > 0)
                    RemainingSeconds--;

                if (RemainingSeconds <= 0)
                {
                    StopTickingLocked();
                    RemainingSeconds = TotalSeconds;
                    State = SongPlaybackState.Stopped;
                }
            }
            Changed?.Invoke();
        }, null, 1000, 1000);
    }

    private void StopTickingLocked()
    {
        // Disposing does not wait for a callback that is already running. The identity check in
        // the callback covers that case.
        _timer?.Dispose();
        _timer = null;
    }
}
