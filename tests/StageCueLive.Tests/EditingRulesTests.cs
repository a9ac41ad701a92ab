/*
 * Checks the pure editing rules without a server: drag reordering, cloning setlists and parts,
 * copying a cue to every part, ordering parts by start time, and deriving a duration from audio.
 * It also checks suggesting links from muted tracks to musicians, and storing song PDFs in folders
 * named after the musician and the song. Each test builds its own objects, and only the PDF test
 * touches the disk, in a fresh temporary directory.
 */
using StageCueLive.Server.Services;
using StageCueLive.Server.Services.Audio;
using StageCueLive.Shared;
using StageCueLive.Shared.Models;

namespace StageCueLive.Tests;

/// <summary>The rules the setlist, song and musician pages rest on.</summary>
public sealed class EditingRulesTests
{
    /// <summary>
    /// A minimal orderable item, so Reorder can be tested apart from the model types.
    /// </summary>
    private sealed record Item(string Name) { public int Order { get; set; } }

    [Fact]
    public void Dragging_takes_the_targets_slot_and_renumbers_from_zero()
    {
        // The duplicate and gapped orders show that Reorder sorts by the stored values, moves a
        // into c's place and renumbers from zero: b 0, c 1, a 2.
        var (a, b, c) = (new Item("a") { Order = 3 }, new Item("b") { Order = 3 }, new Item("c") { Order = 7 });
        OrderingHelper.Reorder([a, b, c], a, c, i => i.Order, (i, o) => i.Order = o);
        Assert.Equal((2, 0, 1), (a.Order, b.Order, c.Order));   // a takes c's slot
        // Dropping an item on itself leaves a at order 2, so the setter that writes 9 did not run
        // for it.
        OrderingHelper.Reorder([a, b, c], a, a, i => i.Order, (i, o) => i.Order = 9);
        Assert.Equal(2, a.Order);

        List<string> list = ["A", "B", "C"];
        // MoveTo puts A at C's index and shifts the others left, and it returns false when the
        // target is not in the list.
        Assert.True(OrderingHelper.MoveTo(list, "A", "C"));
        Assert.Equal(["B", "C", "A"], list);
        Assert.False(OrderingHelper.MoveTo(list, "A", "Z"));
    }

    [Fact]
    public void A_cloned_setlist_is_independent_with_new_ids_and_a_copy_name()
    {
        var musician = Guid.NewGuid();
        var part = new SongPart { Name = "V", MusicianActions = [new MusicianAction { MusicianId = musician, PdfPath = "a.pdf" }] };
        var song = new Song { Title = "S", Parts = [part], Playback = new SongPlayback { Tracks = [new PlaybackTrack { Name = "t" }] } };
        var source = new Setlist { Name = "Set", Songs = [song] };

        // The clone gets new song and part ids but keeps musician ids; its actions and playback
        // tracks are separate objects, so edits to the copy leave the source's a.pdf and t intact.
        var copy = SetlistCloner.CloneSetlist(source);
        Assert.Equal("Set-copy", copy.Name);
        Assert.NotEqual(song.Id, copy.Songs[0].Id);
        Assert.NotEqual(part.Id, copy.Songs[0].Parts[0].Id);
        Assert.Equal(musician, copy.Songs[0].Parts[0].MusicianActions[0].MusicianId);
        copy.Songs[0].Parts[0].MusicianActions[0].PdfPath = "b.pdf";
        copy.Songs[0].Playback!.Tracks[0].Name = "changed";
        Assert.Equal(("a.pdf", "t"), (part.MusicianActions[0].PdfPath, song.Playback.Tracks[0].Name));
        Assert.Equal("V-copy", SetlistCloner.DuplicatePart(part).Name);
    }

    [Fact]
    public void A_cue_copied_to_all_parts_replaces_the_others_with_clones()
    {
        var m = Guid.NewGuid();
        var source = new SongPart { MusicianActions = [new MusicianAction { MusicianId = m, PdfPath = "x.pdf" }] };
        // The other part holds two cues for the musician and one for nobody, and the third part
        // holds none; both parts end up with a single clone of the source cue, so the count
        // returned is 2.
        var other = new SongPart { MusicianActions = [new MusicianAction { MusicianId = m }, new MusicianAction { MusicianId = m }, new MusicianAction()] };
        var song = new Song { Parts = [source, other, new SongPart()] };

        Assert.Equal(2, song.CopyCueToAllParts(source, m));
        Assert.Equal(["x.pdf"], other.MusicianActions.Where(a => a.MusicianId == m).Select(a => a.PdfPath));
        Assert.NotSame(source.MusicianActions[0], other.MusicianActions[^1]);
        // A source with no cue for the musician copies nothing and returns 0.
        Assert.Equal(0, song.CopyCueToAllParts(new SongPart(), m));
    }

    [Fact]
    public void Songs_with_audio_order_parts_by_start_and_take_their_duration_from_the_trimmed_end()
    {
        var late = new SongPart { Name = "late", StartSeconds = 30, Order = 0 };
        var untimed = new SongPart { Name = "untimed", Order = 1 };
        var early = new SongPart { Name = "early", StartSeconds = 0, Order = 2 };
        var song = new Song { Parts = [late, untimed, early], Playback = new SongPlayback { Tracks = [new PlaybackTrack { LengthSeconds = 200.0004 }, new PlaybackTrack { LengthSeconds = 90 }] } };

        // Parts with a start time are sorted by StartSeconds and untimed ones go after them; a
        // second call returns false because nothing moves.
        Assert.True(song.OrderPartsByStart());
        Assert.Equal((0, 1, 2), (early.Order, late.Order, untimed.Order));
        Assert.False(song.OrderPartsByStart());
        // With no end trim the longest track sets the duration, and 200.0004 gives 200; with
        // EndSeconds at 150.2 the result is 151, so a real fraction rounds up.
        Assert.True(song.SyncDurationFromAudio());
        Assert.Equal(200, song.DurationSeconds);
        song.Playback.EndSeconds = 150.2;
        Assert.True(song.SyncDurationFromAudio());
        Assert.Equal(151, song.DurationSeconds);
        // Returns false when the duration is already right, or when the song has no playback to
        // read.
        Assert.False(song.SyncDurationFromAudio());
        Assert.False(new Song { DurationSeconds = 5 }.SyncDurationFromAudio());
    }

    [Fact]
    public void Muted_unassigned_tracks_named_after_a_musician_are_offered_and_linking_unmutes_them()
    {
        var kim = new Musician { Name = "Kim" };
        // Only the muted, unassigned track is offered. The unmuted track is skipped, and so is the
        // one whose name merely contains the musician's name inside a longer word.
        var click = new PlaybackTrack { Name = "Click - Kim", Muted = true };
        var audible = new PlaybackTrack { Name = "Kim vox" };
        var kimberly = new PlaybackTrack { Name = "Kimberly", Muted = true };
        var data = new AppData { Musicians = [kim], Setlists = [new Setlist { Songs = [new Song { Playback = new SongPlayback { Tracks = [click, audible, kimberly] } }] }] };

        var suggestion = Assert.Single(PartLinking.Suggest(data));
        Assert.Same(click, suggestion.Track);
        // Applying the suggestion sets PlayedBy to the musician, unmutes the track, and returns
        // the number of links applied.
        Assert.Equal(1, PartLinking.Apply([suggestion]));
        Assert.Equal((kim.Id, false), (click.PlayedBy, click.Muted));
    }

    [Fact]
    public async Task Pdfs_are_saved_under_the_musician_and_song_and_move_with_a_renamed_song()
    {
        // A fresh temporary root keeps these files apart from the program's data.
        var root = Directory.CreateTempSubdirectory("scl-pdf-").FullName;
        var storage = new SongPdfStorage(root);
        var name = await storage.SavePdfAsync("Jo", "Old Title", "chart.pdf", new MemoryStream("%PDF"u8.ToArray()));
        Assert.True(File.Exists(Path.Combine(storage.SongsDirectory, "Jo", "pdf", "Old Title", name)));

        // Renaming a song moves each musician's folder for it, one here; with keepOld set to true
        // the files are copied, and the old folder stays.
        Assert.Equal(1, storage.MoveSongFolders("Old Title", "New Title", keepOld: false));
        Assert.True(File.Exists(Path.Combine(storage.SongsDirectory, "Jo", "pdf", "New Title", name)));
        Assert.False(Directory.Exists(Path.Combine(storage.SongsDirectory, "Jo", "pdf", "Old Title")));
        Assert.Equal(1, storage.MoveSongFolders("New Title", "Copy", keepOld: true));
        Assert.True(File.Exists(Path.Combine(storage.SongsDirectory, "Jo", "pdf", "New Title", name)));
    }
}
