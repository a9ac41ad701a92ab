/*
 * Builds first-run AppData from five musicians and one example setlist, and points ActiveSetlistId
 * at that setlist's own Id so the app starts with it selected.
 */
using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Services;

/// <summary>
/// Example data for a first run: five musicians, one setlist made active.
/// </summary>
internal static class SeedData
{
    public static AppData CreateExampleAppData()
    {
        var alex = new Musician { Name = "Alex", Role = MusicianRole.Vocals };
        var sam = new Musician { Name = "Sam", Role = MusicianRole.Guitar };
        var jamie = new Musician { Name = "Jamie", Role = MusicianRole.Guitar };
        var jess = new Musician { Name = "Jess", Role = MusicianRole.Drums };
        var jordan = new Musician { Name = "Jordan", Role = MusicianRole.Keys };

        var musicians = new List<Musician> { alex, sam, jamie, jess, jordan };

        // Only the vocalist and the first guitarist get actions; Jamie, Jess and Jordan start with
        // none.
        var exampleSetlist = CreateExampleSetlist(alex, sam);

        return new AppData
        {
            Musicians = musicians,
            Setlists = new List<Setlist> { exampleSetlist },
            ActiveSetlistId = exampleSetlist.Id
        };
    }

    /// <summary>
    /// The same two PDF actions are shared by both parts, so the vocalist and guitarist see the
    /// same chart throughout the song.
    /// </summary>
    public static Setlist CreateExampleSetlist(Musician vocalist, Musician guitarist)
    {
        // Actions link to a musician by Id and store only a PDF file name, which is looked up in
        // that musician's folder for the song.
        var vocalsPdf = new MusicianAction
        {
            MusicianId = vocalist.Id,
            ActionType = ActionType.OpenPdf,
            PdfPath = "example-song-lyrics.pdf"
        };

        var guitarPdf = new MusicianAction
        {
            MusicianId = guitarist.Id,
            ActionType = ActionType.OpenPdf,
            PdfPath = "example-song-guitar-chords.pdf"
        };

        // Order sets the part sequence: the verse at 0 comes before the chorus at 1.
        var verse = new SongPart
        {
            Name = "Verse 1",
            Order = 0,
            MusicianActions = new List<MusicianAction> { vocalsPdf, guitarPdf }
        };

        // Reuses the verse's action objects rather than copies, so editing one action in memory
        // changes both parts.
        var chorus = new SongPart
        {
            Name = "Chorus",
            Order = 1,
            MusicianActions = new List<MusicianAction> { vocalsPdf, guitarPdf }
        };

        // 215 seconds gives a 3:35 countdown; Order 0 puts it first in the setlist.
        var exampleSong = new Song
        {
            Title = "Example Song",
            Key = "Em",
            Bpm = 120,
            Order = 0,
            DurationSeconds = 215,
            Parts = new List<SongPart> { verse, chorus }
        };

        return new Setlist
        {
            Name = "Friday Night Set",
            Songs = new List<Song> { exampleSong }
        };
    }
}
