/*
 * Checks that every engine command and event serializes to a single line and reads back as the
 * same type with the same content, and that a blank line gives no message. Messages supplies one
 * sample of each type, including nested lists, dictionaries, nulls and negative infinity, all of
 * which the round trip must keep.
 */
using StageCueLive.AudioEngine.Protocol;

namespace StageCueLive.Tests;

public sealed class EngineProtocolTests
{
    public static TheoryData<EngineMessage> Messages()
    {
        var song = Guid.NewGuid();
        // One mix is shared by several messages, so nested sends are exercised more than once.
        var mix = new TrackMix(0.5f, [new TrackSend(0, 1, 0.7071f)]);
        return new()
        {
            new LoadSongCommand(song, 48000, [new TrackSpec(Guid.NewGuid(), "/a/48000.f32", 2, mix)], 12.5),
            new UnloadSongCommand(song),
            new UpdateMixCommand(song, new Dictionary<Guid, TrackMix> { [Guid.NewGuid()] = mix }),
            new PlayCommand(song, 1.5, true),
            new SetLoopCommand(song, true),
            new SetNextCommand(song, 2, false),
            new StopCommand(),
            new SeekCommand(3),
            new OpenDeviceCommand("Wasapi", "Stand-in output", 48000, 30),
            new CloseDeviceCommand(),
            new ListDevicesCommand(),
            new PingOutputsCommand([0, 3]),
            new ShowAsioPanelCommand(),
            new ResetCountersCommand(),
            new ShutdownCommand(),
            new HelloEvent("1.0", 42),
            new DeviceListEvent([new AudioDeviceInfo("Asio", "", 0, "needs Windows")]),
            new DeviceStatusEvent(DeviceState.Running, "Wasapi", "Stand-in output", 48000, 480, ["Out 1"], null),
            new SongLoadStateEvent(song, SongLoadState.Failed, 0, "no file"),
            new TransportEvent(song, true, 1.25, false, Guid.NewGuid()),
            new TrackMetersEvent(song, new Dictionary<Guid, float> { [Guid.NewGuid()] = -6 }),
            new MetersEvent([float.NegativeInfinity, -3], 10, 1, 2, 0.5),
        };
    }

    [Theory]
    [MemberData(nameof(Messages))]
    public void Every_message_round_trips_through_one_line(EngineMessage message)
    {
        var line = EngineMessageSerializer.Serialize(message);

        // A newline inside the text would split one message across two lines.
        Assert.DoesNotContain('\n', line);
        var back = EngineMessageSerializer.Deserialize(line);
        Assert.IsType(message.GetType(), back);
        // Records with lists compare by reference, so the lines are compared instead.
        Assert.Equal(line, EngineMessageSerializer.Serialize(back!));
    }

    [Fact]
    public void A_blank_line_is_no_message()
    {
        // Whitespace-only input gives null rather than a message.
        Assert.Null(EngineMessageSerializer.Deserialize("  "));
    }
}
