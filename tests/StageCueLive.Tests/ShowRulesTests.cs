/*
 * Tests the two cursors in AppData, live and browsing, each with a trigger sequence that counts
 * its moves, and the tracker that turns a trigger into a countdown. The models are used directly,
 * with no program hosted.
 */
using StageCueLive.Server.Services;
using StageCueLive.Shared.Models;

namespace StageCueLive.Tests;

/// <summary>The live and browsing cursor rules in AppData, and the countdown.</summary>
public sealed class ShowRulesTests
{
    private static readonly Guid SongA = Guid.NewGuid(), SongB = Guid.NewGuid(), Part1 = Guid.NewGuid(), Part2 = Guid.NewGuid();

    [Fact]
    public void Trigger_moves_both_cursors_and_browse_only_moves_the_live_cue_when_broadcasting()
    {
        var data = new AppData();
        // Triggering the same song and part twice still counts twice, so both sequences reach 2.
        data.TriggerSong(SongA, Part1);
        data.TriggerSong(SongA, Part1);
        Assert.Equal((SongA, Part1, SongA, 2, 2), (data.CurrentSongId, data.CurrentPartId, data.BrowsingSongId, data.CurrentSongTriggerSequence, data.BrowsingTriggerSequence));

        data.Browse(SongB, Part2);
        Assert.Equal((SongA, SongB, 2, 3), (data.CurrentSongId, data.BrowsingSongId, data.CurrentSongTriggerSequence, data.BrowsingTriggerSequence));

        // Preview moves the browsing cursor without counting, so its sequence stays at 3.
        data.PreviewBrowsing(SongA, Part1);
        Assert.Equal((SongA, 3), (data.BrowsingSongId, data.BrowsingTriggerSequence));

        data.BroadcastSelectionLiveToClients = true;
        data.Browse(SongB, Part2);
        // With broadcasting on, browsing also moves the live cursor and counts once for it, from 2
        // to 3.
        Assert.Equal((SongB, Part2, 3), (data.CurrentSongId, data.CurrentPartId, data.CurrentSongTriggerSequence));

        data.PreviewBrowsing(null, null);
        // Committing a cleared preview clears the live song.
        data.CommitBrowsingToLive();
        Assert.Null(data.CurrentSongId);
    }

    [Fact]
    public void AdvanceLivePart_follows_only_the_live_song_and_drags_browsing_only_when_it_is_on_it()
    {
        var data = new AppData();
        data.TriggerSong(SongA, Part1);

        Assert.False(data.AdvanceLivePart(SongB, Part2));
        Assert.True(data.AdvanceLivePart(SongA, Part2));
        Assert.Equal((Part2, Part2), (data.CurrentPartId, data.BrowsingPartId));
        // Already on that part, so nothing changes.
        Assert.False(data.AdvanceLivePart(SongA, Part2));

        data.PreviewBrowsing(SongB, null);
        Assert.True(data.AdvanceLivePart(SongA, Part1));
        // Browsing was on another song, so only the live part moves.
        Assert.Equal((Part1, SongB, (Guid?)null), (data.CurrentPartId, data.BrowsingSongId, data.BrowsingPartId));
    }

    [Fact]
    public void The_countdown_starts_once_per_trigger_and_follows_an_external_position()
    {
        var tracker = new SongPlaybackTracker();
        // A duration of 0 falls back to a fixed total, and suppressAutoStart keeps the tracker
        // stopped.
        tracker.EnsureForSong(1, hasSong: true, durationSeconds: 0, hasParts: true, suppressAutoStart: true);
        Assert.Equal((SongPlaybackState.Stopped, SongPlaybackTracker.FallbackDurationSecondsWhenZero), (tracker.State, tracker.TotalSeconds));

        tracker.StartExternal(2, 200);
        tracker.SetExternalPosition(50.7);
        // 200 - 50.7 leaves 149.3 s, which reads as 150.
        Assert.Equal((SongPlaybackState.Playing, 150), (tracker.State, tracker.RemainingSeconds));
        tracker.EnsureForSong(2, true, 90, true, suppressAutoStart: true);   // the same trigger again
        Assert.Equal(150, tracker.RemainingSeconds);

        tracker.Stop();
        // Stop resets the countdown to the full 200.
        Assert.Equal((SongPlaybackState.Stopped, 200), (tracker.State, tracker.RemainingSeconds));
        tracker.SetExternalPosition(10);   // a stopped song ignores positions
        Assert.Equal(200, tracker.RemainingSeconds);

        // A song without parts gets no countdown.
        tracker.EnsureForSong(3, hasSong: true, 60, hasParts: false, suppressAutoStart: false);
        Assert.Equal((0, SongPlaybackState.Stopped), (tracker.TotalSeconds, tracker.State));
    }
}
