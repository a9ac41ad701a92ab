using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using StageCueLive.Server.Services;
using StageCueLive.Server.Services.Audio;
using StageCueLive.Server.Shared;
using StageCueLive.Server.Shared.SongPage;
using StageCueLive.Server.UI;
using StageCueLive.Shared.Models;
namespace StageCueLive.Server.Pages;

/// <summary>
/// The song page: the header, the transport, the stem uploads in progress, the track timeline (or a
/// hint while the song has no audio yet), and the parts and cues underneath.
/// </summary>
[Route("/setlists/{SetlistId:guid}/songs/{SongId:guid}")]
[Route("/setlists/{SetlistId:guid}/songs/{SongId:guid}/tracks")]
public partial class TracksEditor : ComponentBase, IAsyncDisposable
{
    // the marker id the timeline uses for the song's end
    private const string EndFlag = "end";

    private Song? _song;
    private Guid? _loadedSongId;
    private IJSObjectReference? _module;
    private DotNetObjectReference<TracksEditor>? _self;
    private WaveformCache _waveforms = null!;
    private PlaybackTrack? _replaceTarget;
    private double _cursorSeconds;
    private int _saveVersion;
    private bool _wasPlaying;

    // the clock behind the meters and the playing marker
    private System.Threading.Timer? _frameTimer;

    // the song-page shortcuts registered over in JS (Space, the song's end, a new part); disposed
    // with the page
    private IJSObjectReference? _shortcuts;
    private PartsAndCues? _parts;

    private TrackMeters _meters = new();
    private readonly Dictionary<string, (int Percent, string? Error)> _uploads = new();
    private string _saveStatus = "";

    [Parameter]
    public Guid SetlistId { get; set; }

    [Parameter]
    public Guid SongId { get; set; }

    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    [Inject]
    private ConfirmDialogService Confirm { get; set; } = null!;

    [Inject]
    private AudioEngineClient Engine { get; set; } = null!;

    [Inject]
    private BuiltInPlaybackService BuiltIn { get; set; } = null!;

    [Inject]
    private StemLibrary Stems { get; set; } = null!;

    [Inject]
    private IAppDataStore Store { get; set; } = null!;

    // The editor's look, from the appearance settings.
    private TracksTheme Theme => TracksThemes.Get(Store.Current.Appearance.TracksTheme);
    private Setlist? Setlist => Store.Current.Setlists.FirstOrDefault(s => s.Id == SetlistId);

    // the songs around this one in the setlist's order
    private Song? PreviousSong => Neighbour(-1);
    private Song? NextSong => Neighbour(1);

    private Song? Neighbour(int step)
    {
        var songs = Setlist?.Songs.OrderBy(s => s.Order).ToList() ?? [];
        // A song no longer in the setlist gives -1, which yields no neighbours rather than the
        // first or last song.
        var i = _song is null ? -1 : songs.IndexOf(_song);
        var j = i + step;
        return i < 0 || j < 0 || j >= songs.Count ? null : songs[j];
    }

    /// <summary>Is this exact song the one playing now? (the transport's Playing flag)</summary>
    private bool IsPlayingHere => BuiltIn.IsPlaying && BuiltIn.SongId == _song?.Id;

    /// <summary>A song with audio that's ready can be auditioned, unless a live show is playing
    /// another song.</summary>
    private bool CanAudition => _song is not null && _song.IsBuiltIn
        && BuiltIn.WhyNotReady(_song) is null
        && (BuiltIn.Mode != BuiltInPlayMode.Live || !BuiltIn.IsPlaying
            || BuiltIn.SongId == _song.Id);

    // where the marker shows: following playback of this song, otherwise at the cursor
    private double ShownPosition => IsPlayingHere ? BuiltIn.PositionSeconds : _cursorSeconds;

    protected override void OnInitialized()
    {
        _waveforms = new(Stems);
        BuiltIn.Changed += OnBuiltInChanged;
        Stems.Changed += OnStemsChanged;
        Engine.Changed += OnStemsChanged;
        // The timer fires on a pool thread, so each tick is marshalled onto the renderer's context
        // before touching state.
        _frameTimer = new(_ => InvokeAsync(OnFrame), null,
            TimeSpan.FromMilliseconds(100),
            TimeSpan.FromMilliseconds(100));
    }

    protected override void OnParametersSet()
    {
        _song = Setlist?.Songs.FirstOrDefault(s => s.Id == SongId);
        // Parameters are set again on every re-render from the parent; the per-song reset below
        // runs only when the song id really changes, but the song is looked up each time so a
        // store change is seen.
        if (_loadedSongId == SongId)
        {
            return;
        }

        // A different song: stop any audition of the previous one, and point the playback service
        // at this one.
        if (_loadedSongId is not null && BuiltIn.Mode == BuiltInPlayMode.Audition && BuiltIn.IsPlaying)
        {
            BuiltIn.Stop();
        }

        _loadedSongId = SongId;
        BuiltIn.SetAuditionSong(SongId);
        _cursorSeconds = 0;
        _waveforms.Clear();
        _meters.Clear();
        _uploads.Clear();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
        {
            return;
        }

        _module = await JS.InvokeAsync<IJSObjectReference>("import", AssetUrl.Versioned("./js/stemUpload.js"));
        _self = DotNetObjectReference.Create(this);
        // Shortcut registration may fail in JS; the page still works without them, and _shortcuts
        // stays null so disposal skips it.
        try
        {
            _shortcuts = await _module.InvokeAsync<IJSObjectReference>("registerSongPage", _self);
        }
        catch (JSException)
        {
        }

        // The first render happened before the module existed; rendering again hands it to the
        // child components.
        StateHasChanged();
    }

    /// <summary>Each tick: the meters follow the tracks while this song plays (and fall back once it
    /// stops), and the page re-renders while the marker or the meters move.</summary>
    private void OnFrame()
    {
        var metersMoving = _meters.Update(_song?.Playback?.Tracks ?? [],
            IsPlayingHere ? BuiltIn.TrackPeakDb : null);
        if (IsPlayingHere || metersMoving)
        {
            StateHasChanged();
        }
    }

    /// <summary>The playback service's change notice; only a start or a stop matters here. It can
    /// come from the service's own thread, so the work runs through InvokeAsync.</summary>
    private void OnBuiltInChanged() => InvokeAsync(() =>
    {
        // The service raises Changed for many reasons; only a change in the playing state is acted
        // on here.
        if (BuiltIn.IsPlaying == _wasPlaying)
        {
            return;
        }

        _wasPlaying = BuiltIn.IsPlaying;
        if (!BuiltIn.IsPlaying && BuiltIn.SongId == _song?.Id)
        {
            // reaching the end puts the cursor back at 0, the way a transport always does; a stop
            // anywhere else leaves it where it is
            _cursorSeconds = BuiltIn.PositionSeconds >= (_song?.Playback?.EndOrLength ?? 0) - 0.05
                ? 0
                : BuiltIn.PositionSeconds;
        }

        StateHasChanged();
    });

    /// <summary>
    /// Stem and engine notices can come from other threads, so the work runs through InvokeAsync.
    /// </summary>
    private void OnStemsChanged() => InvokeAsync(() =>
    {
        // the stems changed, so the cached waveforms are drawn again
        _waveforms.Clear();
        StateHasChanged();
    });

    /// <summary>Saves the store and shows the time of the save; a status passed in replaces that
    /// message.</summary>
    private void Save(string? status)
    {
        // The store holds the song objects edited in place; notifying it is what persists the
        // change.
        Store.NotifyChanged();
        ShowSaved();
        if (status is not null)
        {
            _saveStatus = status;
        }
    }

    private void ShowSaved()
    {
        _saveStatus = $"Saved {DateTime.Now:HH:mm:ss}";
        // The version lets the header notice a save even when the status text repeats within the
        // same second.
        _saveVersion++;
    }

    private void Audition(double seconds)
    {
        if (_song is null)
        {
            return;
        }

        _cursorSeconds = seconds;
        BuiltIn.Audition(_song, seconds);
    }

    private void ToStart() => SeekTo(0);

    private void SeekTo(double seconds)
    {
        _cursorSeconds = seconds;
        if (IsPlayingHere)
        {
            BuiltIn.Seek(seconds);
        }
    }

    [JSInvokable]
    public Task OnSpaceBar()
    {
        if (IsPlayingHere)
        {
            BuiltIn.Stop();
        }
        else if (CanAudition)
        {
            Audition(_cursorSeconds);
        }

        StateHasChanged();
        return Task.CompletedTask;
    }

    /// <summary>A marker dragged on the ruler: a part's start, or the song's end (dropped at the
    /// very end, the song plays all of its audio).</summary>
    [JSInvokable]
    public Task OnMarkerMoved(string partId, double fraction)
    {
        if (partId == EndFlag)
        {
            if (_song?.Playback is { LengthSeconds: > 0 } endPlayback)
            {
                // A drop within 0.2% of the right edge clears the end rather than storing a time a
                // hair short of the length; for a 300 s song, 0.998 × 300 = 299.4 s and beyond
                // means no end.
                SetEnd(fraction >= 0.998 ? null : Math.Clamp(fraction, 0, 1) * endPlayback.LengthSeconds);
            }

            return Task.CompletedTask;
        }

        if (_song?.Playback is { LengthSeconds: > 0 } playback && FindPart(partId) is { } part)
        {
            // The start is clamped to the audio and rounded to a tenth of a second, e.g. 0.25 of
            // 200 s gives 50.0 s.
            part.StartSeconds = Math.Round(Math.Clamp(fraction, 0, 1) * playback.LengthSeconds, 1);
            _song.OrderPartsByStart();
            Save(null);
            StateHasChanged();
        }

        return Task.CompletedTask;
    }

    [JSInvokable]
    public Task OnMarkerClicked(string partId)
    {
        // The end marker seeks to the end if one is set, otherwise to the audio's length.
        var seconds = partId == EndFlag ? _song?.Playback?.EndOrLength : FindPart(partId)?.StartSeconds;
        if (seconds is { } at)
        {
            SeekTo(at);
            StateHasChanged();
        }

        return Task.CompletedTask;
    }

    [JSInvokable]
    public Task OnSetEndKey()
    {
        if (_song?.IsBuiltIn ?? false)
        {
            SetEnd(ShownPosition);
        }

        return Task.CompletedTask;
    }

    /// <summary>Sets where the song ends; null, or a point too close to either edge, plays the audio
    /// to its end.</summary>
    private void SetEnd(double? seconds)
    {
        var playback = _song?.Playback;
        if (playback is null)
        {
            return;
        }

        // An end at or under 0.5 s, or within 0.01 s of the length, is stored as null so the song
        // plays its whole audio; otherwise it is kept to two decimals, e.g. 93.4567 becomes 93.46.
        playback.EndSeconds = seconds is { } end && end > 0.5 && end < playback.LengthSeconds - 0.01
            ? Math.Round(end, 2)
            : null;
        _song!.SyncDurationFromAudio();
        // A cursor past the new end would sit outside the playable range, so it goes back to the
        // start.
        if (_cursorSeconds > playback.EndOrLength)
        {
            _cursorSeconds = 0;
        }

        Save(playback.EndSeconds is { } endsAt
            ? "Saved: the song ends at " + SongTime.Clock(endsAt)
            : "Saved: the song plays to the end of its audio");
        StateHasChanged();
    }

    [JSInvokable]
    public Task OnAddPartKey()
    {
        if (!(_song?.IsBuiltIn ?? false) || _parts is null)
        {
            return Task.CompletedTask;
        }

        return _parts.AddPartAsync();
    }

    private SongPart? FindPart(string partId)
    {
        if (!Guid.TryParse(partId, out var id))
        {
            return null;
        }

        return _song?.Parts.FirstOrDefault(p => p.Id == id);
    }

    private async Task UploadAsync(ElementReference input)
    {
        if (_module is null || _self is null)
        {
            return;
        }

        await _module.InvokeVoidAsync("uploadStems", input, _self);
    }

    // the next upload replaces this track's file instead of adding a track
    private async Task ReplaceAsync((PlaybackTrack Track, ElementReference Input) replace)
    {
        // The target is remembered across the JS upload round trip; OnUploaded consumes it and
        // OnUploadsFinished clears it.
        _replaceTarget = replace.Track;
        await UploadAsync(replace.Input);
    }

    [JSInvokable]
    public Task OnUploadProgress(string fileName, int percent)
    {
        _uploads[fileName] = (percent, null);
        StateHasChanged();
        return Task.CompletedTask;
    }

    [JSInvokable]
    public Task OnUploadFailed(string fileName, string message)
    {
        // The message is shown with surrounding quotes stripped; the entry stays listed with its
        // error until the song changes.
        _uploads[fileName] = (100, message.Trim('"'));
        StateHasChanged();
        return Task.CompletedTask;
    }

    [JSInvokable]
    public Task OnUploaded(string fileName, string json)
    {
        // The progress entry is dropped first, even when the song has gone, so a finished upload
        // never stays listed.
        _uploads.Remove(fileName);
        if (_song is null)
        {
            return Task.CompletedTask;
        }

        var result = JsonSerializer.Deserialize<UploadResult>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        // A song without playback data gets it created on its first upload.
        var playback = _song.Playback ??= new SongPlayback();
        // A replace applies only while the target is still among this song's tracks; if it was
        // removed meanwhile, the upload is added as a new track instead.
        if (_replaceTarget is { } target && playback.Tracks.Contains(target))
        {
            _replaceTarget = null;
            ReplaceFile(target, result, fileName);
            return Task.CompletedTask;
        }

        var name = Path.GetFileNameWithoutExtension(fileName);
        playback.Tracks.Add(new PlaybackTrack
        {
            FileId = result.FileId,
            Name = name,
            SourceFileName = fileName,
            Channels = result.Channels,
            SourceSampleRate = result.SampleRate,
            LengthSeconds = result.LengthSeconds,
            BusId = TrackNaming.GuessBus(name, Store.Current.AudioSettings.Buses)?.Id,
        });
        SongShapeChanged();
        return Task.CompletedTask;
    }

    [JSInvokable]
    public Task OnUploadsFinished()
    {
        _replaceTarget = null;
        StateHasChanged();
        return Task.CompletedTask;
    }

    private void ReplaceFile(PlaybackTrack track, UploadResult result, string fileName)
    {
        var oldFileId = track.FileId;
        track.FileId = result.FileId;
        track.SourceFileName = fileName;
        track.Channels = result.Channels;
        track.SourceSampleRate = result.SampleRate;
        track.LengthSeconds = result.LengthSeconds;
        SongShapeChanged();
        // The old file is released only after the track points at the new one, so the track never
        // refers to a deleted file.
        Stems.DeleteIfUnused(oldFileId);
    }

    private async Task RemoveTrackAsync(PlaybackTrack track)
    {
        if (!await Confirm.ConfirmAsync("Remove track", "Remove \"" + track.Name + "\" from this song?", "Remove"))
        {
            return;
        }

        _song!.Playback!.Tracks.Remove(track);
        SongShapeChanged();
        // The file is deleted only if no other track still uses it, and only after the track has
        // left the song.
        Stems.DeleteIfUnused(track.FileId);
    }

    /// <summary>The tracks changed: the length follows the audio, and with audio in place the first
    /// part starts at 0 if no part has a start yet.</summary>
    private void SongShapeChanged()
    {
        var playback = _song!.Playback!;
        playback.UpdateLength();
        _song.SyncDurationFromAudio();
        if (playback.Tracks.Count > 0)
        {
            // Runs only when parts exist and none has a start yet, so existing part starts are
            // never overwritten.
            if (_song.Parts.All(p => p.StartSeconds is null) && _song.Parts.Count > 0)
            {
                // The part first in the setlist's own order gets 0, so the timeline has a starting
                // part once audio arrives.
                _song.Parts.OrderBy(p => p.Order).First().StartSeconds = 0;
            }
        }

        // Parts are re-sorted after any start change so their order follows the timeline.
        _song.OrderPartsByStart();
        Save(null);
    }

    public async ValueTask DisposeAsync()
    {
        BuiltIn.Changed -= OnBuiltInChanged;
        Stems.Changed -= OnStemsChanged;
        Engine.Changed -= OnStemsChanged;
        // The service is told no song page is open before any audition is stopped.
        BuiltIn.SetAuditionSong(null);
        _frameTimer?.Dispose();
        if (BuiltIn.Mode == BuiltInPlayMode.Audition && BuiltIn.IsPlaying)
        {
            BuiltIn.Stop();
        }

        // The .NET reference is released before JS disposal, and a lost circuit during JS disposal
        // is ignored since the browser side is already gone.
        _self?.Dispose();
        if (_module is not null)
        {
            try
            {
                if (_shortcuts is not null)
                {
                    await _shortcuts.InvokeVoidAsync("dispose");
                    await _shortcuts.DisposeAsync();
                }

                await _module.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
            }
        }
    }

    private sealed record UploadResult(Guid FileId, int Channels, int SampleRate, double LengthSeconds);
}
