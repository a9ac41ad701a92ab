/*
 * Each test builds songs, tracks and buses in memory and calls the playback service's static
 * helpers directly, so no audio device or hosted program is involved.
 */
using StageCueLive.Server.Services.Audio;
using StageCueLive.Shared.Models;

namespace StageCueLive.Tests;

/// <summary>The rules built-in playback rests on: routing, gains, segue targets and the part at a position.</summary>
public sealed class PlaybackRulesTests
{
    /// <summary>
    /// FirstOutput is 1-based, while the sends checked below use 0-based output indexes: this bus
    /// covers indexes 2 and 3, the mono one index 1.
    /// </summary>
    private static readonly OutputBus Stereo = new() { FirstOutput = 3, Stereo = true };
    private static readonly OutputBus Mono = new() { FirstOutput = 2, Stereo = false };

    [Fact]
    public void BuildMix_routes_through_the_bus_and_drops_outputs_the_device_lacks()
    {
        var playback = new SongPlayback();
        var mono = new PlaybackTrack { Channels = 1, BusId = Stereo.Id, GainDb = -6 };
        var stereo = new PlaybackTrack { Channels = 2, BusId = Mono.Id };
        var nowhere = new PlaybackTrack { Channels = 1 };
        playback.Tracks.AddRange([mono, stereo, nowhere]);
        OutputBus[] buses = [Stereo, Mono];

        var monoMix = BuiltInPlaybackService.BuildMix(playback, mono, buses, outputs: 8);
        // -6 dB is 10^(-6/20), about 0.501; the mono source goes equally to both sides of the
        // stereo bus at 0.7071 each.
        Assert.Equal(0.501f, monoMix.Gain, 3);
        Assert.Equal([(0, 2, 0.7071f), (0, 3, 0.7071f)], monoMix.Sends.Select(s => (s.SourceChannel, s.Output, s.Gain)));

        var stereoMix = BuiltInPlaybackService.BuildMix(playback, stereo, buses, outputs: 8);
        // A stereo track on a mono bus folds both of its channels into index 1 at 0.5 each.
        Assert.Equal([(0, 1, 0.5f), (1, 1, 0.5f)], stereoMix.Sends.Select(s => (s.SourceChannel, s.Output, s.Gain)));

        Assert.Empty(BuiltInPlaybackService.BuildMix(playback, nowhere, buses, 8).Sends);
        // With only 3 outputs, index 3 is dropped and index 2 is kept.
        Assert.Equal([2], BuiltInPlaybackService.BuildMix(playback, mono, buses, outputs: 3).Sends.Select(s => s.Output));
    }

    [Fact]
    public void EffectiveGain_silences_muted_unsoloed_and_live_covered_tracks()
    {
        var player = Guid.NewGuid();
        var playback = new SongPlayback();
        var plain = new PlaybackTrack();
        var muted = new PlaybackTrack { Muted = true };
        // Both soloed and played by a musician, so the solo rule and the cover rule both apply.
        var covered = new PlaybackTrack { PlayedBy = player, Solo = true };
        playback.Tracks.AddRange([plain, muted, covered]);

        Assert.Equal(0f, playback.EffectiveGain(covered));                      // its musician plays it
        Assert.Equal(1f, playback.EffectiveGain(covered, id => id == player));  // ... unless away
        Assert.Equal(0f, playback.EffectiveGain(plain, id => id == player));    // another track is soloed
        covered.Solo = false;
        Assert.Equal(1f, playback.EffectiveGain(plain));
        Assert.Equal(0f, playback.EffectiveGain(muted));
    }

    [Fact]
    public void SegueTarget_is_the_next_song_with_audio_unless_the_song_loops()
    {
        var first = AudioSong(0, segue: true);
        var next = AudioSong(1, segue: false);
        // Listed out of order: next follows first only by Order, so SegueTarget goes by Order
        // rather than list position.
        var setlist = new Setlist { Songs = [next, first] };
        var data = new AppData { Setlists = [setlist], ActiveSetlistId = setlist.Id };

        Assert.Same(next, BuiltInPlaybackService.SegueTarget(data, first.Id));
        Assert.Null(BuiltInPlaybackService.SegueTarget(data, next.Id));   // segue off, and the last song
        first.Playback!.Loop = true;
        Assert.Null(BuiltInPlaybackService.SegueTarget(data, first.Id));
        first.Playback.Loop = false;
        // A following song with no Playback is no target.
        next.Playback = null;
        Assert.Null(BuiltInPlaybackService.SegueTarget(data, first.Id));
    }

    [Fact]
    public void PartAt_is_the_last_part_that_has_begun()
    {
        var song = new Song
        {
            Parts = [new SongPart { Name = "B", StartSeconds = 10 }, new SongPart { Name = "A", StartSeconds = 0 }, new SongPart { Name = "untimed" }]
        };

        Assert.Equal("A", BuiltInPlaybackService.PartAt(song, 9.9)?.Name);
        Assert.Equal("B", BuiltInPlaybackService.PartAt(song, 9.99)?.Name);   // within 20 ms counts as begun
        // Before the first timed part begins, there is no part.
        Assert.Null(BuiltInPlaybackService.PartAt(new Song { Parts = [new SongPart { StartSeconds = 5 }] }, 1));
    }

    /// <summary>
    /// Songs with one default track and the given segue flag, which counts as a song with audio.
    /// </summary>
    private static Song AudioSong(int order, bool segue) => new()
    {
        Order = order,
        Playback = new SongPlayback { Segue = segue, Tracks = [new PlaybackTrack()] }
    };
}
