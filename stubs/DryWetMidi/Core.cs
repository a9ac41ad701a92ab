// Stand-in for Melanchall.DryWetMidi's channel events (not served here): the four kinds the MIDI
// services send and receive, with their status byte and data bytes.
using Melanchall.DryWetMidi.Common;

namespace Melanchall.DryWetMidi.Core;

public abstract class MidiEvent
{
    /// <summary>The message as it goes over the wire.</summary>
    public abstract byte[] ToBytes();

    /// <summary>Reads one channel message; null for a kind the stand-in doesn't know.</summary>
    public static MidiEvent? FromBytes(IReadOnlyList<byte> bytes)
    {
        if (bytes.Count < 2) return null;
        var channel = (FourBitNumber)(byte)(bytes[0] & 0x0F);
        byte Data(int i) => (byte)(bytes.Count > i ? bytes[i] & 0x7F : 0);
        // Only note on, note off, control change and program change are recognised; the real
        // DryWetMidi also has pitch bend and aftertouch channel events, which this stub returns as
        // null.
        ChannelEvent? midiEvent = (bytes[0] & 0xF0) switch
        {
            0x90 => new NoteOnEvent((SevenBitNumber)Data(1), (SevenBitNumber)Data(2)),
            0x80 => new NoteOffEvent((SevenBitNumber)Data(1), (SevenBitNumber)Data(2)),
            0xB0 => new ControlChangeEvent((SevenBitNumber)Data(1), (SevenBitNumber)Data(2)),
            0xC0 => new ProgramChangeEvent((SevenBitNumber)Data(1)),
            _ => null
        };
        if (midiEvent is not null) midiEvent.Channel = channel;
        return midiEvent;
    }
}

public abstract class ChannelEvent : MidiEvent
{
    public FourBitNumber Channel { get; set; }

    protected byte Status(int kind) => (byte)(kind | Channel);
}

public sealed class NoteOnEvent(SevenBitNumber noteNumber, SevenBitNumber velocity) : ChannelEvent
{
    public SevenBitNumber NoteNumber { get; } = noteNumber;
    public SevenBitNumber Velocity { get; } = velocity;
    public override byte[] ToBytes() => [Status(0x90), NoteNumber, Velocity];
}

public sealed class NoteOffEvent(SevenBitNumber noteNumber, SevenBitNumber velocity) : ChannelEvent
{
    public SevenBitNumber NoteNumber { get; } = noteNumber;
    public SevenBitNumber Velocity { get; } = velocity;
    public override byte[] ToBytes() => [Status(0x80), NoteNumber, Velocity];
}

public sealed class ControlChangeEvent(SevenBitNumber controlNumber, SevenBitNumber controlValue) : ChannelEvent
{
    public SevenBitNumber ControlNumber { get; } = controlNumber;
    public SevenBitNumber ControlValue { get; } = controlValue;
    public override byte[] ToBytes() => [Status(0xB0), ControlNumber, ControlValue];
}

public sealed class ProgramChangeEvent(SevenBitNumber programNumber) : ChannelEvent
{
    public SevenBitNumber ProgramNumber { get; } = programNumber;
    public override byte[] ToBytes() => [Status(0xC0), ProgramNumber];
}
