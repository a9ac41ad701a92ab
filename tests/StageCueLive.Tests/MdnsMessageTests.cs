/*
 * Checks the mDNS message helper on hand-built packets: a query's first question is read back and
 * answered with A records checked at fixed byte offsets, and four malformed packets must be
 * refused.
 */
using System.Net;
using StageCueLive.Server.Services.Discovery;

namespace StageCueLive.Tests;

public sealed class MdnsMessageTests
{
    /// <summary>
    /// Builds a DNS query: a 12-byte header with question count 1 in bytes 4-5, the name as
    /// length-prefixed ASCII labels ending in a zero byte, then the type big-endian and class 1.
    /// </summary>
    private static byte[] Query(string name, int type) =>
    [
        0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0,
        .. name.Split('.').SelectMany(label => new[] { (byte)label.Length }.Concat(System.Text.Encoding.ASCII.GetBytes(label))),
        0, (byte)(type >> 8), (byte)type, 0, 1
    ];

    [Fact]
    public void A_query_for_the_host_is_read_and_answered_with_one_A_record_per_address()
    {
        Assert.True(MdnsMessage.TryParseFirstQuestion(Query("stagecuelive.local", 1), out var name, out var type));
        Assert.Equal(("stagecuelive.local", MdnsRecordType.A), (name, type));

        var answer = MdnsMessage.BuildAResponse(name, [IPAddress.Parse("10.0.0.7"), IPAddress.Parse("10.0.0.8")]);
        Assert.Equal(0x84, answer[2]);                   // a response, authoritative
        Assert.Equal(2, answer[7]);                      // two answers
        Assert.Equal([10, 0, 0, 8], answer[^4..]);
        // Offset 40 is 12 header bytes, plus 20 name bytes (13 for "stagecuelive", 6 for "local",
        // 1 terminator), plus 8 for type, class and TTL.
        Assert.Equal([0, 4, 10, 0, 0, 7], answer[(12 + 20 + 8)..(12 + 20 + 14)]);   // rdlength and the first address
    }

    [Fact]
    public void Packets_without_a_readable_question_are_refused()
    {
        Assert.False(MdnsMessage.TryParseFirstQuestion(new byte[11], out _, out _));
        Assert.False(MdnsMessage.TryParseFirstQuestion(Query("stagecuelive.local", 1)[..^2], out _, out _));
        byte[] noQuestions = [.. Query("stagecuelive.local", 1)];
        noQuestions[5] = 0;
        Assert.False(MdnsMessage.TryParseFirstQuestion(noQuestions, out _, out _));
        byte[] pointer = [0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0xC0, 12, 0, 1, 0, 1];
        Assert.False(MdnsMessage.TryParseFirstQuestion(pointer, out _, out _));
    }
}
