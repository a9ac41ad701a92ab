namespace StageCueLive.Shared.Models;

public class AppData
{
    public List<Musician> Musicians { get; set; } = new();
    public List<Setlist> Setlists { get; set; } = new();

    /// <summary>The active setlist.</summary>
    public Guid? ActiveSetlistId { get; set; }

    // The live cue.
    public Guid? CurrentSongId { get; set; }
    public Guid? CurrentPartId { get; set; }

    // The conductor's working selection — changes with every song switch.
    public Guid? BrowsingSongId { get; set; }
    public Guid? BrowsingPartId { get; set; }

    /// <summary>
    /// Incremented whenever the browsing selection is triggered. Never reset.
    /// </summary>
    public int BrowsingTriggerSequence { get; set; }

    /// <summary>
    /// When true, browsing a song also makes it the live cue right away
    /// (see <see cref="Browse"/>). One global toggle, not per-surface.
    /// </summary>
    public bool BroadcastSelectionLiveToClients { get; set; }

    public bool SelectNextSongOnPlay { get; set; }

    /// <summary>
    /// Global 'Musicians follow the song page' toggle. One setting for the whole
    /// app, not per-surface.
    /// </summary>
    public bool MusiciansFollowSongPage { get; set; }

    /// <summary>
    /// This is the only settings object here without a default instance, so it can be null.
    /// </summary>
    public IntegrationSettings IntegrationSettings { get; set; }
    public MidiTransportInputSettings MidiTransportInputSettings { get; set; } = new();
    public AudioSettings AudioSettings { get; set; } = new();
    public AppearanceSettings Appearance { get; set; } = new();

    /// <summary>
    /// Incremented whenever the live cue is set (TriggerSong, Browse in live mode,
    /// CommitBrowsingToLive). Never reset, only ever increases.
    /// </summary>
    public int CurrentSongTriggerSequence { get; set; }

    // Sets both the live cue and the browsing selection, advancing both
    // trigger sequences.
    public void TriggerSong(Guid? songId, Guid? partId)
    {
        // The live cue and the browsing selection both move, and both sequences advance even when
        // the ids are unchanged. This lets the same song be re-triggered.
        CurrentSongId = songId;
        CurrentPartId = partId;
        CurrentSongTriggerSequence++;
        BrowsingSongId = songId;
        BrowsingPartId = partId;
        BrowsingTriggerSequence++;
    }

    /// <summary>
    /// Pick a song without touching the cue in normal mode — only the browsing
    /// trigger fires. In <see cref="BroadcastSelectionLiveToClients"/> mode the
    /// selection also becomes the live cue right away.
    /// </summary>
    public void Browse(Guid? songId, Guid? partId)
    {
        BrowsingSongId = songId;
        BrowsingPartId = partId;
        BrowsingTriggerSequence++;

        // This is the only path where browsing changes the live cue.
        if (BroadcastSelectionLiveToClients)
        {
            CurrentSongId = songId;
            CurrentPartId = partId;
            CurrentSongTriggerSequence++;
        }
    }

    /// <summary>
    /// Remember a browsed selection without firing any trigger.
    /// </summary>
    public void PreviewBrowsing(Guid? songId, Guid? partId)
    {
        // Neither sequence advances, so anything watching the counters sees no trigger.
        BrowsingSongId = songId;
        BrowsingPartId = partId;
    }

    /// <summary>
    /// The live part moved ahead within the current song — adopt it, and have the
    /// browsing selection follow along only if it is still on that song.
    /// </summary>
    public bool AdvanceLivePart(Guid songId, Guid partId)
    {
        // Nothing happens when another song is live or the part is already current. The return
        // value reports whether anything changed.
        if (CurrentSongId == songId && CurrentPartId != partId)
        {
            CurrentPartId = partId;
            // A conductor browsing another song keeps that selection.
            if (BrowsingSongId == songId)
                BrowsingPartId = partId;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Syncs each song's duration from its audio. Returns how many songs were
    /// actually changed.
    /// </summary>
    public int SyncBuiltInDurations()
        => Setlists.SelectMany(s => s.Songs).Count(song => song.SyncDurationFromAudio());

    /// <summary>
    /// A musician id not in the list counts as not away.
    /// </summary>
    public bool IsMusicianAway(Guid musicianId) => Musicians.Any(m => m.Id == musicianId && m.Away);

    /// <summary>
    /// Returns the number of songs whose parts were reordered.
    /// </summary>
    public int OrderBuiltInParts() => Setlists.SelectMany(s => s.Songs).Count(song => song.OrderPartsByStart());

    public void CommitBrowsingToLive()
    {
        // Copies the browsing selection even when it is null, which clears the live cue.
        CurrentSongId = BrowsingSongId;
        CurrentPartId = BrowsingPartId;
        CurrentSongTriggerSequence++;
    }
}
