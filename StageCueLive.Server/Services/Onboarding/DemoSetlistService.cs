using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Services.Onboarding;

/// <summary>
/// Creates (and removes) the built-in demo setlist that ships with the program - a small, ready-made
/// two song set for new users. Two demo musicians take part: a <see cref="MusicianRole.Guitar"/>
/// player and a <see cref="MusicianRole.Drums"/> player, both of whom receive the
/// <c>OpenPdf</c> action on every part. The charts are PDFs embedded in the program,
/// so the demo works out of the box - no external song files needed. The demo is fully removable:
/// <see cref="Remove"/> deletes its musicians, songs and PDFs and clears any selection still
/// pointing at them.
/// </summary>
public class DemoSetlistService
{
    /// <summary>The name of the demo setlist.</summary>
    public const string SetlistName = "Demo Setlist";

    private readonly IAppDataStore _store;
    private readonly ISongPdfStorage _pdfStorage;

    // Two demo musicians - one with the Guitar role, one with the Drums role.
    private static readonly (string Name, MusicianRole Role)[] DemoMusicians =
    [
        ("Demo Guitar", MusicianRole.Guitar),
        ("Demo Drums", MusicianRole.Drums),
    ];

    // Two demo songs, each split into the parts listed in PartNames.
    private static readonly (string Title, string Key, int Bpm, int DurationSeconds, string Resource)[] DemoSongs =
    [
        ("Demo Song One", "G", 100, 210, "demo-song-1.pdf"),
        ("Demo Song Two", "A", 120, 195, "demo-song-2.pdf"),
    ];

    private static readonly string[] PartNames = ["Verse", "Chorus"];

    public DemoSetlistService(IAppDataStore store, ISongPdfStorage pdfStorage)
    {
        _store = store;
        _pdfStorage = pdfStorage;
    }

    /// <summary>Whether the demo setlist is currently in the database.</summary>
    public bool Exists => FindDemoSetlist() is not null;

    /// <summary>Creates the demo setlist, or returns the existing one if it is already there.</summary>
    public async Task<Setlist> CreateAsync(CancellationToken cancellationToken = default)
    {
        // Calling this a second time returns the setlist that is already there, so no second copy
        // or extra PDFs are made. The match is on the name alone, ignoring case.
        var existing = FindDemoSetlist();
        if (existing is not null) return existing;

        var data = _store.Current;

        // The two demo musicians, reusing any that already exist under the same name.
        var musicians = new List<Musician>();
        foreach (var (name, role) in DemoMusicians)
        {
            // Musicians are matched by name, ignoring case, so a user musician called "demo
            // guitar" is reused as the demo player and keeps its own role.
            var demoMusician = data.Musicians.FirstOrDefault(m =>
                string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
            if (demoMusician is null)
            {
                demoMusician = new Musician { Name = name, Role = role };
                data.Musicians.Add(demoMusician);
            }
            musicians.Add(demoMusician);
        }

        // Songs get Order 0 and 1 from songOrder, and parts get Order 0 and 1 from partIndex, in
        // the order the arrays list them.
        Setlist setlist = new() { Name = SetlistName };
        var songOrder = 0;

        foreach (var (title, key, bpm, duration, resource) in DemoSongs)
        {
            Song song = new()
            {
                Title = title,
                Key = key,
                Bpm = bpm,
                DurationSeconds = duration,
                Order = songOrder++,
            };

            // Save a copy of the embedded PDF for each musician, so each can be deleted
            // independently later. Each iteration opens a fresh stream because the storage
            // service consumes the source stream as it copies it into the store.
            Dictionary<Guid, string> pdfFileNames = [];
            foreach (var musician in musicians)
            {
                // The stream is disposed at the end of each inner pass, so one resource is opened
                // once per musician: two songs times two musicians makes four saves.
                await using var pdf = OpenResource(resource);
                // The file name the storage returns is keyed by musician Id, so the part loop
                // below must run after this loop has filled in every musician.
                pdfFileNames[musician.Id] = await _pdfStorage.SavePdfAsync(musician.Name, title, resource, pdf, cancellationToken);
            }

            // Give every musician their copy of the chart on every part.
            int partIndex = 0;
            foreach (var partName in PartNames)
            {
                SongPart part = new() { Name = partName, Order = partIndex++ };
                foreach (var musician in musicians)
                    part.MusicianActions.Add(new MusicianAction
                    {
                        MusicianId = musician.Id,
                        ActionType = ActionType.OpenPdf,
                        PdfPath = pdfFileNames[musician.Id],
                    });
                song.Parts.Add(part);
            }

            setlist.Songs.Add(song);
        }

        // Nothing is added to the store until the whole setlist is built. If a resource is missing
        // or a save throws, the setlist stays out, but new musicians and any PDFs already saved
        // stay in place.
        data.Setlists.Add(setlist);
        // Make the demo the active setlist if none is active yet.
        if (data.ActiveSetlistId is null) data.ActiveSetlistId = setlist.Id;
        // One change notification is sent for the whole batch of edits above.
        _store.NotifyChanged();
        return setlist;
    }

    /// <summary>
    /// Removes the demo setlist and everything it owns - its songs and PDFs, and the demo
    /// musicians once nothing else uses them. Safe to call when the demo isn't there (does
    /// nothing). Any selection that points at something removed is cleared so no client is left
    /// following a setlist or musician that no longer exists.
    /// </summary>
    public void Remove()
    {
        var data = _store.Current;
        var setlist = FindDemoSetlist();

        HashSet<Guid> songIds = [];
        HashSet<Guid> partIds = [];
        if (setlist is not null)
        {
            // The Ids are taken before the setlist is removed so the selection checks below can
            // still match its songs and parts.
            songIds = setlist.Songs.Select(s => s.Id).ToHashSet();
            partIds = setlist.Songs.SelectMany(s => s.Parts).Select(p => p.Id).ToHashSet();

            data.Setlists.Remove(setlist);
            if (data.ActiveSetlistId == setlist.Id) data.ActiveSetlistId = null;
            // Clearing the song also clears its part, so a part selection is never left without
            // its song.
            if (data.CurrentSongId is { } current && songIds.Contains(current))
                { data.CurrentSongId = null; data.CurrentPartId = null; }
            if (data.BrowsingSongId is { } browsed && songIds.Contains(browsed))
                { data.BrowsingSongId = null; data.BrowsingPartId = null; }
            // This catches a part selection that points into the demo while the song selection
            // points elsewhere or is null.
            if (data.CurrentPartId is { } activePart && partIds.Contains(activePart)) data.CurrentPartId = null;
            if (data.BrowsingPartId is { } viewedPart && partIds.Contains(viewedPart)) data.BrowsingPartId = null;
        }

        // Drop the demo musicians, except any another setlist's part still uses.
        var stillUsed = data.Setlists
            .SelectMany(s => s.Songs).SelectMany(s => s.Parts).SelectMany(p => p.MusicianActions)
            .Select(a => a.MusicianId).ToHashSet();
        // The demo musicians are looked up by name, so a user musician with the same name and no
        // other use is also removed, along with its demo-title folders.
        foreach (var (name, _) in DemoMusicians)
        {
            var musician = data.Musicians.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
            if (musician is null || stillUsed.Contains(musician.Id)) continue;
            data.Musicians.Remove(musician);
            // PDFs are only deleted for musicians that were actually removed. A musician still in
            // use keeps its files even when the demo setlist is gone.
            DeleteDemoPdfs(name);
        }

        // This notifies even when nothing was found or removed.
        _store.NotifyChanged();
    }

    private Setlist? FindDemoSetlist() => _store.Current.Setlists
        .FirstOrDefault(s => string.Equals(s.Name, SetlistName, StringComparison.OrdinalIgnoreCase));

    private void DeleteDemoPdfs(string musicianName)
    {
        try
        {
            var musicianDir = Path.Combine(_pdfStorage.SongsDirectory, musicianName);
            foreach (var (title, _, _, _, _) in DemoSongs)
            {
                // This path layout has to match the folders SavePdfAsync writes under
                // SongsDirectory. Only the demo song titles are deleted.
                var songDir = Path.Combine(musicianDir, "pdf", title);
                if (Directory.Exists(songDir)) Directory.Delete(songDir, recursive: true);
            }
            // Remove the now-empty pdf and musician folders, leaving anything else under them alone.
            DeleteIfEmpty(Path.Combine(musicianDir, "pdf"));
            // The pdf folder is tried first so the musician folder can be empty when it is
            // checked.
            DeleteIfEmpty(musicianDir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Failing to tidy up the folder just leaves it - nothing to roll back.
        }
    }

    private static void DeleteIfEmpty(string folder)
    {
        if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
            Directory.Delete(folder);
    }

    private static Stream OpenResource(string name)
    {
        var assembly = typeof(DemoSetlistService).Assembly;
        return assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException($"Sample chart '{name}' is missing from the program.");
    }
}
