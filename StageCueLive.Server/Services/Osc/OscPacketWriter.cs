namespace StageCueLive.Server.Services.Osc;

/// <summary>
/// The matching writer for <see cref="OscPacketParser"/> - just enough to send the
/// <c>string</c>/<c>int32</c>/<c>float32</c> messages the Musician's MIDI output service uses
/// (<c>/stagecue/cc</c>, <c>/stagecue/pgm</c>, note on/off); no blob/bundle support needed for those.
/// </summary>
public static class OscPacketWriter
{
    /// <summary>Supports <c>string</c>, <c>int</c> and <c>float</c> arguments only - anything else throws <see cref="NotSupportedException"/>, since silently dropping an argument would be far harder to spot than a loud failure here.</summary>
    public static byte[] WriteMessage(string address, params object[] args)
    {
        using var ms = new MemoryStream();
        WriteOscString(ms, address);

        if (args.Length == 0)
        {
            // With no arguments, an empty type-tag string "," is still written, padded to 4 bytes.
            WriteOscString(ms, ",");
            return ms.ToArray();
        }

        var typeTags = new System.Text.StringBuilder(",");
        foreach (var arg in args)
        {
            // All types are checked before any argument bytes are written, so an unsupported
            // argument throws before anything is sent.
            typeTags.Append(arg switch
            {
                string _ => 's',
                int _ => 'i',
                float _ => 'f',
                _ => throw new NotSupportedException($"OscPacketWriter doesn't support argument type '{arg?.GetType().Name ?? "null"}'."),
            });
        }

        WriteOscString(ms, typeTags.ToString());

        foreach (var arg in args)
        {
            switch (arg)
            {
                case string s:
                    WriteOscString(ms, s);
                    break;
                case int i:
                    WriteInt32BigEndian(ms, i);
                    break;
                case float f:
                    WriteFloat32BigEndian(ms, f);
                    break;
            }
        }

        return ms.ToArray();
    }

    static void WriteOscString(MemoryStream ms, string s)
    {
        var bytes = System.Text.Encoding.ASCII.GetBytes(s);
        ms.Write(bytes, 0, bytes.Length);
        // Always adds 1 to 4 null bytes, so a string whose length is already a multiple of 4 still
        // gets a full padding word. For "/stagecue/cc", 12 bytes become 16.
        var totalLength = (bytes.Length + 1 + 3) / 4 * 4;
        for (var i = 0; i < totalLength - bytes.Length; i++) ms.WriteByte(0);
    }

    static void WriteInt32BigEndian(MemoryStream ms, int value)
    {
        ms.WriteByte((byte)(value >> 24));
        ms.WriteByte((byte)(value >> 16));
        ms.WriteByte((byte)(value >> 8));
        ms.WriteByte((byte)value);
    }
    static void WriteFloat32BigEndian(MemoryStream ms, float value)
    {
        // GetBytes uses host byte order. Writing the bytes in reverse gives big-endian only on a
        // little-endian host.
        var bytes = BitConverter.GetBytes(value);
        ms.WriteByte(bytes[3]);
        ms.WriteByte(bytes[2]);
        ms.WriteByte(bytes[1]);
        ms.WriteByte(bytes[0]);
    }
}
