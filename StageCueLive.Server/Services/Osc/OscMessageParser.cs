using System.Buffers.Binary;
using System.Text;

namespace StageCueLive.Server.Services.Osc;

/// <summary>
/// A minimal OSC (Open Sound Control 1.0) message parser - just enough for the action
/// addresses and the Musician's subscriptions (single-char type tags <c>s</c>/<c>i</c>/<c>f</c>/<c>T</c>/<c>F</c>/<c>N</c>/<c>I</c> only;
/// no OSC-Bundles, no address patterns, no blob/timetag/color types - none of which the
/// address schemas this app actually defines need).
/// </summary>
public sealed class OscMessage
{
    public OscMessage(string address, IReadOnlyList<object> arguments)
    {
        Address = address;
        Arguments = arguments;
    }

    public string Address { get; }
    public IReadOnlyList<object> Arguments { get; }
}

public static class OscPacketParser
{
    /// <summary>
    /// Returns <c>false</c> (and sets <paramref name="message"/> to <c>null</c>) for anything that
    /// doesn't start with <c>/</c> (not an OSC address pattern at all) - the UDP listener silently
    /// ignores those rather than logging every stray packet the LAN sends at this port.
    /// </summary>
    public static bool TryParseMessage(byte[] data, out OscMessage? message)
    {
        message = null;
        // Checking the leading slash first lets stray non-OSC packets be dropped cheaply before
        // any parsing.
        if (data.Length == 0 || data[0] != (byte)'/') return false;

        var offset = 0;
        if (!TryReadOscString(data, ref offset, out var address)) return false;

        // With no type-tag string, as in older OSC senders, the message is accepted with no
        // arguments instead of being rejected.
        if (offset >= data.Length || data[offset] != (byte)',')
        {
            message = new OscMessage(address!, Array.Empty<object>());
            return true;
        }

        if (!TryReadOscString(data, ref offset, out var typeTags)) return false;

        var args = new List<object>();
        // Starts at 1 to skip the leading comma of the type-tag string.
        for (var i = 1; i < typeTags!.Length; i++)
        {
            switch (typeTags[i])
            {
                case 's':
                    if (!TryReadOscString(data, ref offset, out var s)) return false;
                    args.Add(s!);
                    break;
                case 'i':
                    if (!TryReadInt32(data, ref offset, out var i32)) return false;
                    args.Add(i32);
                    break;
                case 'f':
                    if (!TryReadFloat32(data, ref offset, out var f)) return false;
                    args.Add(f);
                    break;
                case 'T':
                    args.Add(true);
                    break;
                case 'F':
                    args.Add(false);
                    break;
                case 'N':
                    // The null is stored as a real null entry, so consumers must allow null items
                    // in Arguments.
                    args.Add(null!);
                    break;
                case 'I':
                    // The infinity tag becomes float infinity so it reads like an 'f' argument.
                    args.Add(float.PositiveInfinity);
                    break;
                default:
                    // An unsupported type tag (could be a bundle/blob/color we don't model) -
                    // treat the address as matched and stop reading args here rather than dropping
                    // the whole message.
                    message = new OscMessage(address!, args);
                    return true;
            }
        }

        message = new OscMessage(address!, args);
        return true;
    }

    /// <summary>OSC strings are null-terminated ASCII, padded with nulls to a multiple of 4 bytes - total length including the terminator.</summary>
    static bool TryReadOscString(byte[] data, ref int offset, out string? value)
    {
        value = "";
        var start = offset;
        var end = start;
        while (end < data.Length && data[end] != 0)
        {
            end++;
        }

        // No null terminator before the end of the buffer means a truncated packet, so parsing is
        // rejected.
        if (end >= data.Length) return false;
        value = Encoding.ASCII.GetString(data, start, end - start);
        // The length includes the terminator and is rounded up to a multiple of 4. For "/abc" that
        // is 4+1=5, rounded up to 8.
        var paddedLength = (end - start + 1 + 3) / 4 * 4;
        var newOffset = start + paddedLength;
        if (newOffset > data.Length) return false;
        offset = newOffset;
        return true;
    }

    static bool TryReadInt32(byte[] data, ref int offset, out int value)
    {
        value = 0;
        if (offset + 4 > data.Length) return false;
        value = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(offset, 4));
        offset += 4;
        return true;
    }

    static bool TryReadFloat32(byte[] data, ref int offset, out float value)
    {
        value = 0;
        if (offset + 4 > data.Length) return false;
        // OSC floats are big-endian. The bytes are reversed before BitConverter reads them, which
        // assumes a little-endian host.
        Span<byte> reversed = stackalloc byte[4];
        reversed[0] = data[offset + 3];
        reversed[1] = data[offset + 2];
        reversed[2] = data[offset + 1];
        reversed[3] = data[offset];
        value = BitConverter.ToSingle(reversed);
        offset += 4;
        return true;
    }
}
