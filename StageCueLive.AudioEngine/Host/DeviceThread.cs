using System.Collections.Concurrent;

namespace StageCueLive.AudioEngine.Host;

/// <summary>
/// A thread with work serialised onto it. Device creation, configuration and teardown for each
/// backend happens here — and only here. Audio callbacks never run on this thread.
/// </summary>
internal sealed class DeviceThread : IDisposable
{
    private readonly BlockingCollection<Action> _queue = new();

    private readonly Thread _thread;

    public DeviceThread()
    {
        // Work runs in submission order, one item at a time, so device calls never overlap; an
        // item that blocks holds up everything queued behind it.
        _thread = new Thread(() =>
        {
            foreach (var item in _queue.GetConsumingEnumerable())
                item();
        })
        {
            // Background, so a queue that never drains cannot keep the process alive at exit.
            IsBackground = true,
            Name = "Audio device",
        };

        // STA suits the Windows Audio Session API (WASAPI) best.
        if (OperatingSystem.IsWindows())
            _thread.SetApartmentState(ApartmentState.STA);

        _thread.Start();
    }

    /// <summary>
    /// Run work on the device thread; the task says how it ended. Work submitted after the
    /// component has been disposed never runs, and its task is cancelled.
    /// </summary>
    public Task<T> Invoke<T>(Func<T> work)
    {
        // Continuations run asynchronously so awaiting code never resumes on the device thread and
        // holds it.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            // Add throws InvalidOperationException once CompleteAdding has run, which is how work
            // after disposal is turned into a cancelled task.
            _queue.Add(() =>
            {
                try
                {
                    // Exceptions are caught per item so one failing piece of work cannot end the
                    // loop and strand later tasks.
                    done.SetResult(work());
                }
                catch (Exception ex)
                {
                    done.SetException(ex);
                }
            });
        }
        catch (InvalidOperationException)
        {
            done.TrySetCanceled();
        }

        return done.Task;
    }

    /// <summary>
    /// Run work on the device thread; the task says how it ended. Work submitted after the
    /// component has been disposed never runs, and its task is cancelled.
    /// </summary>
    public Task Invoke(Action work)
    {
        return Invoke(() =>
        {
            work();
            return true;
        });
    }

    /// <summary>
    /// Waits for the queued work to finish.
    /// </summary>
    public void Dispose()
    {
        _queue.CompleteAdding();
        // Bounded wait: if queued work hangs, disposal returns after five seconds and the
        // background thread is left running.
        _thread.Join(TimeSpan.FromSeconds(5));
    }
}
