// Stand-in for a real audio interface (ASIO or Windows audio), which this machine doesn't have.
// It is listed and opened by AudioDevices like a device, pulls the mixer's samples in real time at
// the device's rate, and, when STAGECUELIVE_AUDIO_OUT names a file, writes what it plays there as a
// WAV file so a run can check what was heard.
using NAudio.Wave;

namespace StageCueLive.Stubs.AudioOutput;

public sealed class StandInOutput : IWavePlayer
{
    public const string DeviceName = "Stand-in output";
    public const int OutputCount = 8;
    public static readonly IReadOnlyList<string> OutputNames =
        Enumerable.Range(1, OutputCount).Select(n => $"Out {n}").ToList();

    private const int BufferMilliseconds = 10;
    private IWaveProvider? _source;
    private Thread? _thread;
    private volatile bool _running;
    private WaveFileWriter? _writer;

    public PlaybackState PlaybackState { get; private set; } = PlaybackState.Stopped;
    public float Volume { get; set; } = 1f;
    public WaveFormat OutputWaveFormat => _source?.WaveFormat ?? WaveFormat.CreateIeeeFloatWaveFormat(48000, OutputCount);
    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public void Init(IWaveProvider waveProvider)
    {
        _source = waveProvider;
        var path = Environment.GetEnvironmentVariable("STAGECUELIVE_AUDIO_OUT");
        if (!string.IsNullOrWhiteSpace(path))
            _writer = new WaveFileWriter(path, waveProvider.WaveFormat);
    }

    public void Play()
    {
        if (_source is null) throw new InvalidOperationException("Init first");
        if (_running) return;
        _running = true;
        PlaybackState = PlaybackState.Playing;
        _thread = new Thread(Run) { IsBackground = true, Name = "Stand-in output" };
        _thread.Start();
    }

    private void Run()
    {
        var format = _source!.WaveFormat;
        var buffer = new byte[format.AverageBytesPerSecond * BufferMilliseconds / 1000 / format.BlockAlign * format.BlockAlign];
        var clock = System.Diagnostics.Stopwatch.StartNew();
        long played = 0;
        Exception? error = null;
        try
        {
            while (_running)
            {
                // Stay one buffer ahead of the wall clock, as a sound card's callback would.
                var due = TimeSpan.FromSeconds((double)played / format.AverageBytesPerSecond);
                var wait = due - clock.Elapsed - TimeSpan.FromMilliseconds(BufferMilliseconds);
                if (wait > TimeSpan.Zero) Thread.Sleep(wait);
                int read = _source.Read(buffer, 0, buffer.Length);
                _writer?.Write(buffer, 0, read);
                played += buffer.Length;
            }
        }
        catch (Exception e) { error = e; }
        _writer?.Flush();
        if (error is not null) PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
    }

    public void Stop()
    {
        _running = false;
        if (_thread is not null && _thread != Thread.CurrentThread) _thread.Join();
        PlaybackState = PlaybackState.Stopped;
    }

    public void Pause() => Stop();

    public void Dispose()
    {
        Stop();
        _writer?.Dispose();
        _writer = null;
    }
}
