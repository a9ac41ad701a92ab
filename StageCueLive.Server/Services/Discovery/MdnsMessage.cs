/*
 * Reads and writes the small part of the DNS wire format that mDNS hostname lookups use.
 * TryParseFirstQuestion takes the name and record type from the first question of an incoming
 * packet. BuildAResponse produces a reply packet with one A record per address, using EncodeName
 * and the big-endian writers to lay out each field.
 */
using System.Net;
using System.Text;

namespace StageCueLive.Server.Services.Discovery;

public static class MdnsMessage
{
    /// <summary>
    /// Returns false instead of throwing for anything it cannot read: a short packet, no questions,
    /// compressed or overrunning labels, a missing type field, or any exception, which includes a
    /// null packet.
    /// </summary>
    public static bool TryParseFirstQuestion(byte[] packet, out string name, out MdnsRecordType type)
    {
        name = "";
        type = 0;

        try
        {
            // The fixed DNS header is 12 bytes, so anything shorter cannot hold a question, which
            // starts right after it.
            if (packet.Length < 12)
            {
                return false;
            }

            // The question count is big-endian in header bytes 4 and 5; for example, 0x00, 0x01
            // gives 1.
            int questionCount = (packet[4] << 8) | packet[5];
            if (questionCount < 1)
            {
                return false;
            }

            int offset = 12;
            var labels = new List<string>();
            // Each label is a length byte followed by that many ASCII bytes, until a zero byte.
            // For example, 03 'f' 'o' 'o' 05 'l' 'o' 'c' 'a' 'l' 00 becomes "foo.local". If the
            // packet ends before the zero byte, the loop stops and the check below rejects it.
            while (offset < packet.Length)
            {
                byte length = packet[offset++];
                if (length == 0)
                {
                    break;
                }

                // This implementation only needs to answer for its own (small, uncompressed)
                // hostname, never follow name pointers elsewhere in the packet.
                if ((length & 0xC0) != 0 || offset + length > packet.Length)
                {
                    return false;
                }

                labels.Add(Encoding.ASCII.GetString(packet, offset, length));
                offset += length;
            }

            // After the terminating zero, 4 bytes must remain for the 2-byte type and the 2-byte
            // class; only the type is read.
            if (offset + 4 > packet.Length)
            {
                return false;
            }

            int qType = (packet[offset] << 8) | packet[offset + 1];
            name = string.Join('.', labels);
            type = (MdnsRecordType)qType;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Each address becomes its own answer record that repeats the full encoded name, and the
    /// answer count in the header equals the list size. The 0x8001 class sets the mDNS cache-flush
    /// bit on class IN, so receivers replace older records for the name.
    /// </summary>
    public static byte[] BuildAResponse(string name, IEnumerable<IPAddress> addresses)
    {
        var addressList = addresses.ToList();
        using var stream = new MemoryStream();

        WriteUInt16(stream, 0);     // transaction id - 0 for mDNS responses
        WriteUInt16(stream, 0x8400); // flags: response, authoritative
        WriteUInt16(stream, 0);     // questions
        WriteUInt16(stream, (ushort)addressList.Count); // answers
        WriteUInt16(stream, 0);     // authority
        WriteUInt16(stream, 0);     // additional

        byte[] encodedName = EncodeName(name);
        foreach (var address in addressList)
        {
            stream.Write(encodedName);
            WriteUInt16(stream, (ushort)MdnsRecordType.A);
            WriteUInt16(stream, 0x8001);              // cache flush | IN class
            WriteUInt32(stream, 120);                 // TTL, seconds
            WriteUInt16(stream, 4);                   // rdlength
            stream.Write(address.GetAddressBytes());  // rdata
        }

        return stream.ToArray();
    }

    private static byte[] EncodeName(string name)
    {
        using var stream = new MemoryStream();
        // Empty labels are dropped, so "foo.local." and "foo.local" both encode as 03 foo 05 local
        // 00.
        foreach (var label in name.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            var bytes = Encoding.ASCII.GetBytes(label);
            stream.WriteByte((byte)bytes.Length);
            stream.Write(bytes);
        }

        stream.WriteByte(0);
        return stream.ToArray();
    }

    /// <summary>
    /// Writes the most significant byte first, which is network order: 0x8400 becomes 0x84 then
    /// 0x00.
    /// </summary>
    private static void WriteUInt16(Stream stream, ushort value)
    {
        stream.WriteByte((byte)(value >> 8));
        stream.WriteByte((byte)value);
    }

    private static void WriteUInt32(Stream stream, uint value)
    {
        stream.WriteByte((byte)(value >> 24));
        stream.WriteByte((byte)(value >> 16));
        stream.WriteByte((byte)(value >> 8));
        stream.WriteByte((byte)value);
    }
}
