/*
 * Turns transport commands into changes to the setlist selection and to playback. The store keeps
 * two selections: a browsing song that is shown and selected, and a current song that is live.
 * Built-in songs are played by BuiltInPlaybackService and followed by the tracker in external
 * mode. Other songs use the tracker's own countdown. Each helper property re-reads the store and
 * re-sorts the active setlist on every access.
 */
using StageCueLive.Server.Services.Audio;
using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Services;

public class TransportController
{
    private readonly IAppDataStore _store;
    private readonly SongPlaybackTracker _playback;
    private readonly BuiltInPlaybackService _builtIn;
    private readonly ILogger<TransportController> _logger;

    public TransportController(IAppDataStore store, SongPlaybackTracker playback, BuiltInPlaybackService builtIn, ILogger<TransportController> logger)
    {
        _store = store;
        _playback = playback;
        _builtIn = builtIn;
        _logger = logger;
    }

    private Setlist? ActiveSetlist => _store.Current.Setlists
        .FirstOrDefault(s => s.Id == _store.Current.ActiveSetlistId);

    private List<Song> OrderedSongs => ActiveSetlist?.Songs.OrderBy(s => s.Order).ToList() ?? new List<Song>();

    /// <summary>
    /// Falls back to the first song in order when the browsing song is not in the active setlist.
    /// </summary>
    private Song? CurrentSong => OrderedSongs.FirstOrDefault(s => s.Id == _store.Current.BrowsingSongId)
        ?? OrderedSongs.FirstOrDefault();

    private int CurrentSongIndex
        => CurrentSong is null ? -1 : OrderedSongs.IndexOf(CurrentSong);

    private bool HasPreviousSong => CurrentSongIndex > 0;

    private bool HasNextSong => CurrentSongIndex >= 0 && CurrentSongIndex < OrderedSongs.Count - 1;

    private bool CanPlayCurrentSong => CurrentSong is not null && CurrentSong.Parts.Any();

    public void Play()
    {
        // A song with no parts cannot be played.
        if (CurrentSong is null || !CanPlayCurrentSong)
            return;

        // Pressing Play again on the song that is already live and playing does nothing.
        if (_store.Current.CurrentSongId == CurrentSong.Id && _playback.State == SongPlaybackState.Playing)
            return;

        var song = CurrentSong;

        if (song.IsBuiltIn)
        {
            var part = song.Parts.FirstOrDefault(p => p.Id == _store.Current.BrowsingPartId);
            // Playback starts at the browsing part's StartSeconds, or at 0 without one. If the
            // built-in player refuses, nothing is committed and the live song stays unchanged.
            if (!_builtIn.PlayLive(song, part?.StartSeconds ?? 0))
                return;
            _playback.StartExternal(_store.Current.BrowsingTriggerSequence, song.DurationSeconds ?? 0);
        }
        else
        {
            _builtIn.Stop();
            _playback.StartSong(_store.Current.BrowsingTriggerSequence, song.DurationSeconds ?? 0);
        }
        _store.Current.CommitBrowsingToLive();
        _store.NotifyChanged();

        _logger.LogInformation("Transport: Play ('{Song}')", song.Title);

        // This is the auto-advance. The browsing selection moves on to the following song and its
        // lowest-Order part, while the song just started stays live.
        if (_store.Current.SelectNextSongOnPlay && HasNextSong)
        {
            var next = OrderedSongs[CurrentSongIndex + 1];
            var firstPartId = next.Parts.OrderBy(p => p.Order).FirstOrDefault()?.Id;
            _store.Current.PreviewBrowsing(next.Id, firstPartId);
            _store.NotifyChanged();
            _logger.LogInformation("Transport: Select next on launch -> '{Song}'", next.Title);
        }
    }

    public void Stop()
    {
        // Read before stopping, because both Stop calls clear the playing state.
        var wasLive = _playback.State == SongPlaybackState.Playing || _builtIn.IsPlaying;
        _builtIn.Stop();
        _playback.Stop();
        _logger.LogInformation("Transport: Stop");

        if (wasLive && _store.Current.SelectNextSongOnPlay)
        {
            var restore = SelectedNextAhead();
            if (restore is not null)
            {
                SelectSong(restore, suppressAutoStart: true);
                _logger.LogInformation("Transport: back to the stopped song '{Song}'", restore.Title);
            }
        }
    }

    /// <summary>
    /// Returns the live song only when the browsing song is exactly the next song after it, which
    /// is what auto-advance leaves behind. For example, live at index 2 and browsing at index 3
    /// returns the song at index 2. Browsing at index 5 returns null, so a manual choice is kept.
    /// </summary>
    private Song? SelectedNextAhead()
    {
        var ordered = OrderedSongs;
        var currentIndex = ordered.FindIndex(s => s.Id == _store.Current.CurrentSongId);
        if (currentIndex < 0 || currentIndex + 1 >= ordered.Count)
            return null;
        var next = ordered[currentIndex + 1];
        return next.Id == _store.Current.BrowsingSongId ? ordered[currentIndex] : null;
    }

    public void Previous()
    {
        if (!HasPreviousSong)
            return;
        // Previous and Next move relative to the browsing song, not the live one, and never start
        // playback.
        var previous = OrderedSongs[CurrentSongIndex - 1];
        SelectSong(previous, suppressAutoStart: true);
        _logger.LogInformation("Transport: Previous -> '{Song}'", previous.Title);
    }

    public void Next()
    {
        if (!HasNextSong)
            return;
        var next = OrderedSongs[CurrentSongIndex + 1];
        SelectSong(next, suppressAutoStart: true);
        _logger.LogInformation("Transport: Next -> '{Song}'", next.Title);
    }

    public void SelectSongFromList(Song song)
    {
        if (song.Id == CurrentSong?.Id)
            return;
        SelectSong(song, suppressAutoStart: true);
    }

    /// <summary>
    /// While a song is playing, only the browsing preview changes and the live song keeps playing.
    /// Otherwise the song becomes the browsing selection, and the tracker is handed the store's
    /// browsing trigger sequence. The tracker resets only if that sequence differs from the one it
    /// already tracks.
    /// </summary>
    public void SelectSong(Song song, bool suppressAutoStart)
    {
        var firstPartId = song.Parts.OrderBy(p => p.Order).FirstOrDefault()?.Id;
        if (_playback.State == SongPlaybackState.Playing)
        {
            _store.Current.PreviewBrowsing(song.Id, firstPartId);
        }
        else
        {
            _store.Current.Browse(song.Id, firstPartId);
            _playback.EnsureForSong(_store.Current.BrowsingTriggerSequence, true, song.DurationSeconds, song.Parts.Any(), suppressAutoStart);
        }
        _store.NotifyChanged();
    }
}
