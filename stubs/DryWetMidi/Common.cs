// Stand-in for Melanchall.DryWetMidi's number types (not served here): only what the MIDI services use.
namespace Melanchall.DryWetMidi.Common;

/// <summary>A MIDI channel, 0 to 15.</summary>
public readonly struct FourBitNumber(byte value)
{
    private readonly byte _value = (byte)(value & 0x0F);

    public static implicit operator byte(FourBitNumber number) => number._value;
    public static explicit operator FourBitNumber(byte value) =>
        value <= 15 ? new FourBitNumber(value) : throw new ArgumentOutOfRangeException(nameof(value));
}

/// <summary>A MIDI data byte, 0 to 127.</summary>
public readonly struct SevenBitNumber(byte value)
{
    private readonly byte _value = (byte)(value & 0x7F);

    public static implicit operator byte(SevenBitNumber number) => number._value;
    public static explicit operator SevenBitNumber(byte value) =>
        value <= 127 ? new SevenBitNumber(value) : throw new ArgumentOutOfRangeException(nameof(value));
}
