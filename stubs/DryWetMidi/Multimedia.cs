// Stand-in for Melanchall.DryWetMidi's MIDI ports (not served here). A port is a file in the folder
// STAGECUELIVE_MIDI_PORTS names: in/<name> for an input, out/<name> for an output. An output appends
// each message it sends to its file, one message a line, the bytes in hex ("B0 07 64"); an input
// raises EventReceived for each line appended to its file. Deleting the file takes the port away.
using Melanchall.DryWetMidi.Core;

namespace Melanchall.DryWetMidi.Multimedia;

internal static class MidiPorts
{
    public static string Folder(string kind)
    {
        var root = Environment.GetEnvironmentVariable("STAGECUELIVE_MIDI_PORTS");
        return string.IsNullOrWhiteSpace(root) ? "" : Path.Combine(root, kind);
    }

    public static IEnumerable<string> Names(string kind)
    {
        var folder = Folder(kind);
        return Directory.Exists(folder)
            ? Directory.GetFiles(folder).Select(Path.GetFileName).OfType<string>().Order()
            : [];
    }

    public static string PathOf(string kind, string name)
    {
        var path = Path.Combine(Folder(kind), name);
        return File.Exists(path) ? path : throw new ArgumentException($"There is no MIDI port named '{name}'.", nameof(name));
    }
}

public sealed class OutputDevice : IDisposable
{
    private readonly string _path;

    private OutputDevice(string name, string path)
    {
        Name = name;
        _path = path;
    }

    public string Name { get; }

    public static IEnumerable<OutputDevice> GetAll() =>
        MidiPorts.Names("out").Select(name => new OutputDevice(name, MidiPorts.PathOf("out", name))).ToList();

    public static OutputDevice GetByName(string name) => new(name, MidiPorts.PathOf("out", name));

    public void SendEvent(MidiEvent midiEvent)
    {
        // A port whose file was removed is unplugged: sending fails as on a real port.
        if (!File.Exists(_path)) throw new IOException($"MIDI port '{Name}' is gone.");
        File.AppendAllText(_path, Convert.ToHexString(midiEvent.ToBytes()).Chunk(2)
            .Select(pair => new string(pair)).Aggregate((a, b) => a + " " + b) + "\n");
    }

    public void Dispose() { }
}

public sealed class MidiEventReceivedEventArgs(MidiEvent midiEvent) : EventArgs
{
    public MidiEvent Event { get; } = midiEvent;
}

public sealed class InputDevice : IDisposable
{
    private readonly string _path;
    private Timer? _timer;
    private long _readTo;
    private readonly object _lock = new();

    private InputDevice(string name, string path)
    {
        Name = name;
        _path = path;
    }

    public string Name { get; }

    public event EventHandler<MidiEventReceivedEventArgs>? EventReceived;

    public static IEnumerable<InputDevice> GetAll() =>
        MidiPorts.Names("in").Select(name => new InputDevice(name, MidiPorts.PathOf("in", name))).ToList();

    public static InputDevice GetByName(string name) => new(name, MidiPorts.PathOf("in", name));

    /// <summary>Only what is appended from now on is received.</summary>
    public void StartEventsListening()
    {
        lock (_lock)
        {
            _readTo = new FileInfo(_path).Length;
            _timer ??= new Timer(_ => Poll(), null, 20, 20);
        }
    }

    public void StopEventsListening()
    {
        lock (_lock)
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    private void Poll()
    {
        string text;
        lock (_lock)
        {
            if (_timer is null || !File.Exists(_path)) return;
            using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (stream.Length < _readTo) _readTo = 0;
            stream.Position = _readTo;
            text = new StreamReader(stream).ReadToEnd();
            // Only whole lines are taken; a line still being written waits for the next poll.
            int end = text.LastIndexOf('\n') + 1;
            text = text[..end];
            _readTo += System.Text.Encoding.UTF8.GetByteCount(text);
        }
        foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var bytes = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(h => Convert.ToByte(h, 16)).ToList();
            if (MidiEvent.FromBytes(bytes) is { } midiEvent)
                EventReceived?.Invoke(this, new MidiEventReceivedEventArgs(midiEvent));
        }
    }

    public void Dispose() => StopEventsListening();
}
