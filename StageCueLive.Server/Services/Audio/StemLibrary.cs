/*
 * Stores uploaded audio in one folder per file id and converts each stem a setlist song uses into
 * a raw Float32 cache at the target rate. Store and engine changes call QueueMissing, which marks
 * missing caches Queued in _work and puts their ids on an unbounded channel. The background loop
 * takes the ids one at a time and converts each on the thread pool, skipping ids that are ready or
 * no longer queued. Each conversion writes a .tmp file and renames it when done, so an existing
 * cache file is complete. The rate is read again at each step, so a new device rate queues caches
 * for that rate.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using StageCueLive.AudioEngine.Protocol;

namespace StageCueLive.Server.Services.Audio;

/// <summary>What an uploaded stem holds.</summary>
public sealed record StemInfo(int Channels, int SampleRate, double LengthSeconds);

/// <summary>
/// The uploaded stems (audio/&lt;file id&gt;/source.*) and their cache: each stem converted in the
/// background to the device's rate as raw interleaved Float32 (audio/&lt;file id&gt;/&lt;rate&gt;.f32),
/// which is what the engine loads.
/// </summary>
public sealed class StemLibrary : BackgroundService
{
    private readonly IAppDataStore _store;
    private readonly AudioEngineClient _engine;
    private readonly ILogger<StemLibrary> _logger;
    private readonly string _audioDirectory;
    /// <summary>
    /// Carries only ids; the rate is read again when an id is taken from the queue.
    /// </summary>
    private readonly Channel<Guid> _queue = Channel.CreateUnbounded<Guid>();
    /// <summary>
    /// Keyed by file and rate because one stem can have caches at several rates; an entry holds
    /// Queued, Converting with progress, or Failed, and is removed once the cache is written.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid, int), StemCacheStatus> _work = new();

    public StemLibrary(IAppDataStore store, AudioEngineClient engine, ILogger<StemLibrary> logger, string dataDirectory)
    {
        _store = store;
        _engine = engine;
        _logger = logger;
        _audioDirectory = Path.Combine(dataDirectory, "audio");
        Directory.CreateDirectory(_audioDirectory);
        _store.Changed += QueueMissing;
        // Engine changes include the device status, so a device that starts at a new rate queues
        // the stems again for that rate.
        _engine.Changed += QueueMissing;
    }

    public event Action? Changed;

    /// <summary>The rate stems are prepared for: the running device's, else the one Settings > Audio asks for.</summary>
    public int TargetSampleRate => _engine.DeviceStatus is { State: DeviceState.Running, SampleRate: > 0 } device
        ? device.SampleRate : _store.Current.AudioSettings.SampleRate;

    /// <summary>
    /// For a device at 48000 Hz this is audio/&lt;id in N format&gt;/48000.f32.
    /// </summary>
    public string CachePath(Guid fileId, int rate) => Path.Combine(FolderOf(fileId), $"{rate}.f32");

    /// <summary>
    /// Only the final name counts, and it appears only after a finished conversion is renamed from
    /// .tmp.
    /// </summary>
    public bool IsReady(Guid fileId, int rate) => File.Exists(CachePath(fileId, rate));

    public StemCacheStatus StatusOf(Guid fileId)
    {
        int rate = TargetSampleRate;
        if (IsReady(fileId, rate)) return new StemCacheStatus(StemCacheState.Ready, 1);
        // No entry for this rate means the stem hasn't been queued for it yet.
        return _work.TryGetValue((fileId, rate), out var status) ? status : new StemCacheStatus(StemCacheState.Missing);
    }

    /// <summary>Stores an upload and reads what it holds; an unreadable file is refused with InvalidDataException.</summary>
    public async Task<(Guid Id, StemInfo Info)> SaveUploadAsync(string name, Stream content, CancellationToken token)
    {
        var id = Guid.NewGuid();
        var folder = FolderOf(id);
        Directory.CreateDirectory(folder);
        // The lower-cased extension is kept because OpenSource picks its reader by it: "Take.WAV"
        // becomes source.wav and is read by WaveFileReader.
        var path = Path.Combine(folder, "source" + Path.GetExtension(name).ToLowerInvariant());
        try
        {
            await using (var file = File.Create(path))
                await content.CopyToAsync(file, token);
            // Opening the file right away both checks that it can be read and gives its format and
            // length.
            using var reader = OpenSource(path);
            var info = new StemInfo(reader.WaveFormat.Channels, reader.WaveFormat.SampleRate, reader.TotalTime.TotalSeconds);
            _logger.LogInformation("Stored stem {Name} as {Id}: {Channels} ch, {Rate} Hz, {Seconds:0.0} s",
                name, id, info.Channels, info.SampleRate, info.LengthSeconds);
            return (id, info);
        }
        catch (Exception e)
        {
            // The folder goes on any failure; a cancellation is rethrown as it is, and anything
            // else becomes InvalidDataException.
            Directory.Delete(folder, recursive: true);
            if (e is OperationCanceledException) throw;
            throw new InvalidDataException($"Unsupported or unreadable audio file: {name}");
        }
    }

    public void Retry(Guid fileId)
    {
        // Queues the stem again at the current rate, so a Failed conversion is tried once more.
        _work.TryRemove((fileId, TargetSampleRate), out _);
        Enqueue(fileId, TargetSampleRate);
    }

    /// <summary>Deletes a stem and its cache once no track of any song uses it.</summary>
    public void DeleteIfUnused(Guid fileId)
    {
        if (UsedFileIds().Contains(fileId)) return;
        try
        {
            if (Directory.Exists(FolderOf(fileId))) Directory.Delete(FolderOf(fileId), recursive: true);
            _logger.LogInformation("Deleted unused stem {Id}", fileId);
        }
        catch (IOException e) { _logger.LogWarning("Could not delete stem {Id}: {Message}", fileId, e.Message); }
    }

    /// <summary>The stem's peak levels in <paramref name="count"/> equal slices; empty while it can't be read.</summary>
    public float[] PeaksFor(Guid fileId, int count)
    {
        if (SourcePath(fileId) is not { } path) return [];
        try
        {
            using var reader = OpenSource(path);
            var samples = reader.ToSampleProvider();
            int channels = reader.WaveFormat.Channels;
            // The frame count is estimated from the duration and used only to spread the samples
            // over the slices.
            long frames = (long)(reader.TotalTime.TotalSeconds * reader.WaveFormat.SampleRate);
            var peaks = new float[count];
            var buffer = new float[channels * 4096];
            long frame = 0;
            int read;
            while ((read = samples.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < read; i++)
                {
                    // Maps a sample to its slice: with count 100 and 1000 frames, frame 505 goes
                    // to slot 505 * 100 / 1000 = 50; Min keeps frames past the estimate in the
                    // last slot, and Max avoids dividing by zero.
                    int slot = (int)Math.Min(count - 1, (frame + i / channels) * count / Math.Max(1, frames));
                    peaks[slot] = Math.Max(peaks[slot], Math.Abs(buffer[i]));
                }
                // The buffer holds a whole number of frames, so each read is taken as complete
                // frames.
                frame += read / channels;
            }
            return peaks;
        }
        catch (Exception e)
        {
            _logger.LogWarning("Could not read peaks of stem {Id}: {Message}", fileId, e.Message);
            return [];
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // An initial sweep catches stems that songs already used before this service started.
        QueueMissing();
        await foreach (var fileId in _queue.Reader.ReadAllAsync(stoppingToken))
        {
            int rate = TargetSampleRate;
            // Duplicate ids and stems already converting or Failed are skipped here; a Failed stem
            // waits for Retry. An id queued at an older rate has no entry at the current one and
            // is converted at the current rate.
            if (IsReady(fileId, rate) || _work.TryGetValue((fileId, rate), out var status) && status.State != StemCacheState.Queued)
                continue;
            // The loop awaits each conversion, so only one runs at a time.
            await Task.Run(() => Convert(fileId, rate, stoppingToken), stoppingToken);
        }
    }

    private void Convert(Guid fileId, int rate, CancellationToken token)
    {
        var target = CachePath(fileId, rate);
        var temp = target + ".tmp";
        try
        {
            var source = SourcePath(fileId) ?? throw new FileNotFoundException("The stem's audio file is missing.");
            SetStatus(fileId, rate, new StemCacheStatus(StemCacheState.Converting));
            using (var reader = OpenSource(source))
            using (var output = File.Create(temp))
            {
                ISampleProvider samples = reader.ToSampleProvider();
                // Resampling happens only when the rates differ; the channel count is kept.
                if (samples.WaveFormat.SampleRate != rate)
                    samples = new WdlResamplingSampleProvider(samples, rate);
                var buffer = new float[samples.WaveFormat.Channels * 8192];
                var bytes = new byte[buffer.Length * sizeof(float)];
                int read, step = 0;
                while ((read = samples.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    // read counts floats, so it is multiplied by four to give the bytes written.
                    Buffer.BlockCopy(buffer, 0, bytes, 0, read * sizeof(float));
                    output.Write(bytes, 0, read * sizeof(float));
                    // Progress is reported every 32 buffers and measured by the source reader's
                    // position, not by the output.
                    if (++step % 32 == 0)
                        SetStatus(fileId, rate, new StemCacheStatus(StemCacheState.Converting,
                            (double)reader.Position / Math.Max(1, reader.Length)));
                }
            }
            // Runs after the reader and the temp file are closed, so the cache appears complete
            // under its final name.
            File.Move(temp, target, overwrite: true);
            _work.TryRemove((fileId, rate), out _);
            _logger.LogInformation("Stem {Id} prepared for {Rate} Hz", fileId, rate);
            Changed?.Invoke();
        }
        catch (OperationCanceledException) { DeleteQuietly(temp); }
        catch (Exception e)
        {
            DeleteQuietly(temp);
            _logger.LogWarning("Could not prepare stem {Id}: {Message}", fileId, e.Message);
            SetStatus(fileId, rate, new StemCacheStatus(StemCacheState.Failed, 0, e.Message));
        }
    }

    private static void DeleteQuietly(string path)
    {
        // Only an IOException is swallowed here.
        try { File.Delete(path); } catch (IOException) { }
    }

    private void QueueMissing()
    {
        int rate = TargetSampleRate;
        foreach (var fileId in UsedFileIds())
            if (!IsReady(fileId, rate) && !_work.ContainsKey((fileId, rate)))
                Enqueue(fileId, rate);
    }

    private void Enqueue(Guid fileId, int rate)
    {
        // The status is set before the id is written, so the loop finds it Queued when it reads
        // the id.
        SetStatus(fileId, rate, new StemCacheStatus(StemCacheState.Queued));
        _queue.Writer.TryWrite(fileId);
    }

    private void SetStatus(Guid fileId, int rate, StemCacheStatus status)
    {
        _work[(fileId, rate)] = status;
        Changed?.Invoke();
    }

    /// <summary>
    /// Songs without Playback add nothing, and a file used by several tracks appears only once.
    /// </summary>
    private HashSet<Guid> UsedFileIds() => _store.Current.Setlists.SelectMany(s => s.Songs)
        .SelectMany(s => s.Playback?.Tracks ?? []).Select(t => t.FileId).ToHashSet();

    private string FolderOf(Guid fileId) => Path.Combine(_audioDirectory, fileId.ToString("N"));

    /// <summary>
    /// The first source.* file in the folder; an upload writes one per folder.
    /// </summary>
    private string? SourcePath(Guid fileId) =>
        Directory.Exists(FolderOf(fileId)) ? Directory.GetFiles(FolderOf(fileId), "source.*").FirstOrDefault() : null;

    /// <summary>WAV and AIFF are read by NAudio's own readers; other formats need the system's codecs.</summary>
    private static WaveStream OpenSource(string path) => Path.GetExtension(path) switch
    {
        ".wav" => new WaveFileReader(path),
        ".aif" or ".aiff" => new AiffFileReader(path),
        _ => new AudioFileReader(path)
    };
}
