using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using StageCueLive.AudioEngine.Protocol;
using StageCueLive.Server.Services;
using StageCueLive.Server.Services.Audio;
using StageCueLive.Server.UI;
using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Shared;

/// <summary>
/// A compact mixer: one strip per track with a VU meter and Mute/Solo, and the
/// master output's meter - the loudest peak the interface produces - at the right.
/// </summary>
public class DashboardMixer : ComponentBase, IDisposable
{
    [Inject]
    private AudioEngineClient Engine { get; set; } = null!;

    [Inject]
    private BuiltInPlaybackService BuiltIn { get; set; } = null!;

    [Inject]
    private IAppDataStore Store { get; set; } = null!;

    [Parameter]
    public Song? Song { get; set; }

    /// <summary>The level, in dB, that a meter shows as silent.</summary>
    private const float FloorDb = -120f;

    /// <summary>How long the master's peak-hold marker stays put after its peak stops
    /// climbing.</summary>
    private static readonly TimeSpan HoldTime = TimeSpan.FromSeconds(1.5);

    private readonly Dictionary<Guid, float> _shown = new();
    private float _master = FloorDb;
    private float _masterHold = FloorDb;
    private DateTime _masterHoldUntil;

    /// <summary>The periodic redraw for the meters.</summary>
    private System.Threading.Timer? _frameTimer;

    /// <summary>Whether anything on screen moved last frame. A redraw then is needed so
    /// the previous frame's still-visible peak holds clear once the meters go quiet.</summary>
    private bool _wasMoving;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        SongPlayback? playback = Song?.Playback;
        if (playback?.Tracks is not { Count: > 0 })
        {
            return;
        }

        string prefix = TrackNaming.CommonPrefix(playback.Tracks.Select(t => t.Name).ToList());

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dash-mixer");
        builder.AddAttribute(2, "style", "--strips: " + playback.Tracks.Count.ToString());
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "dash-strips");

        foreach (PlaybackTrack track in playback.Tracks)
        {
            // A track the frame loop hasn't sampled yet is drawn at the floor.
            float level = _shown.TryGetValue(track.Id, out float shown) ? shown : FloorDb;
            // A strip counts as silent only when its effective gain is exactly 0.
            bool silent = playback.EffectiveGain(track, Store.Current.IsMusicianAway) == 0f;
            Musician? player = track.PlayedBy is Guid playedBy
                ? Store.Current.Musicians.FirstOrDefault(m => m.Id == playedBy)
                : null;

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "dash-strip " + (silent ? "silent" : "") + " " + (track.Solo ? "soloed" : ""));
            builder.AddAttribute(7, "style", "--track-color: " + SongDisplay.TrackColor(playback, track, TracksThemes.Get(Store.Current.Appearance.TracksTheme)));
            builder.AddAttribute(8, "title", track.Name);
            // Keying on the track id keeps each strip's DOM tied to its track when tracks are
            // reordered.
            builder.SetKey(track.Id);

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "dash-strip-vu");
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "dash-vu-cover");
            builder.AddAttribute(13, "style", "height: " + VuBallistics.CoverPercent(level) + "%");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(14, " ");

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "dash-strip-buttons");
            if (player != null)
            {
                // Played live by a musician: show who instead of a Mute button.
                builder.OpenElement(17, "span");
                builder.AddAttribute(18, "class", "daw-played-by " + (player.Away ? "away" : ""));
                builder.AddAttribute(19, "title", player.Away
                    ? player.Name + " is away: this part plays from the track"
                    : player.Name + " plays this live: the track is silent");
                builder.OpenElement(20, "i");
                builder.AddAttribute(21, "class", "bi " + RoleDisplay.Icon(player.Role));
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(22, "button");
                builder.AddAttribute(23, "class", "daw-toggle " + (track.Muted ? "on mute" : ""));
                builder.AddAttribute(24, "title", "Mute " + track.Name);
                builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(track, true)));
                builder.AddContent(26, "M");
                builder.CloseElement();
            }

            builder.OpenElement(27, "button");
            builder.AddAttribute(28, "class", "daw-toggle " + (track.Solo ? "on solo" : ""));
            builder.AddAttribute(29, "title", "Solo " + track.Name);
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(track, false)));
            builder.AddContent(31, "S");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(32, " ");

            builder.OpenElement(33, "span");
            builder.AddAttribute(34, "class", "dash-strip-name");
            builder.AddContent(35, ShortName(track.Name, prefix));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(36, " ");

        // The master output's meter with its peak hold.
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "dash-master");
        builder.AddAttribute(39, "title", "Master: the loudest output of the audio interface");
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "dash-master-meter");
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "dash-master-vu");
        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "dash-vu-cover");
        builder.AddAttribute(46, "style", "height: " + VuBallistics.CoverPercent(_master) + "%");
        builder.CloseElement();
        if (VuBallistics.IsShowing(_masterHold))
        {
            builder.OpenElement(47, "div");
            // A hold within 1 dB of full scale, at -1 dB or above, is drawn as a clip.
            builder.AddAttribute(48, "class", "dash-master-hold " + (_masterHold >= -1f ? "clip" : ""));
            builder.AddAttribute(49, "style", "bottom: " + VuBallistics.LitPercent(_masterHold) + "%");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(50, " ");
        builder.AddMarkupContent(51, "<span class=\"dash-master-label\">Master</span>");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Samples every track's and the master output's meter, steps the ballistics,
    /// and redraws while anything's on screen or the song is playing.</summary>
    private void OnFrame()
    {
        // Track meters follow the built-in player only while it plays this song. Otherwise they
        // fall towards the floor.
        bool live = BuiltIn.IsPlaying && BuiltIn.SongId == Song?.Id;
        bool moved = false;

        // If there is no song or no tracks, the loop is skipped and the master still updates.
        foreach (PlaybackTrack track in Song?.Playback?.Tracks ?? new List<PlaybackTrack>())
        {
            float target = live ? BuiltIn.TrackPeakDb(track.Id) : FloorDb;
            float next = VuBallistics.Next(_shown.TryGetValue(track.Id, out float previous) ? previous : FloorDb, target);
            _shown[track.Id] = next;
            moved |= VuBallistics.IsShowing(next);
        }

        // The summed output: the floor unless the device is playing and has reported peaks.
        float masterTarget = Engine.DeviceStatus.State == DeviceState.Running
            && Engine.Meters?.PeakDb is { Length: > 0 } peaks
                ? peaks.Max()
                : FloorDb;
        _master = VuBallistics.Next(_master, masterTarget);
        // A new peak at or above the hold replaces it and restarts the 1.5 s hold. Only after that
        // time runs out does the hold fall, with the same ballistics as the meter.
        if (masterTarget >= _masterHold)
        {
            _masterHold = masterTarget;
            _masterHoldUntil = DateTime.UtcNow + HoldTime;
        }
        else if (DateTime.UtcNow > _masterHoldUntil)
        {
            _masterHold = VuBallistics.Next(_masterHold, masterTarget);
        }

        moved |= VuBallistics.IsShowing(_master) || VuBallistics.IsShowing(_masterHold);

        // A redraw happens while the song plays even if every meter is quiet, and once more after
        // motion stops.
        if (moved || live || _wasMoving)
        {
            StateHasChanged();
        }

        // Saved so the frame after the last motion still redraws.
        _wasMoving = moved;
    }

    /// <summary>Starts the meter redraw every 100 ms on the component's dispatcher.
    /// Stops when the component is disposed.</summary>
    protected override void OnInitialized()
    {
        _frameTimer = new System.Threading.Timer(
            _ => InvokeAsync(OnFrame),
            null,
            TimeSpan.FromMilliseconds(100),
            TimeSpan.FromMilliseconds(100));
    }

    public void Dispose()
    {
        // Stops the ticks so OnFrame no longer runs on a disposed component.
        _frameTimer?.Dispose();
    }

    /// <summary>Flips one track's Mute or Solo and saves the change.</summary>
    private void Toggle(PlaybackTrack track, bool mute)
    {
        if (mute)
        {
            track.Muted = !track.Muted;
        }
        else
        {
            track.Solo = !track.Solo;
        }

        // Mute and Solo change the shared track object in place, and the store is told so the
        // change is saved.
        Store.NotifyChanged();
    }

    /// <summary>The track's name with the part it shares with its siblings removed
    /// ("Band - Guitar" becomes "Guitar"). If the name is no longer than that shared
    /// part, the full name stays.</summary>
    private static string ShortName(string name, string prefix) =>
        prefix.Length > 0 && name.Length > prefix.Length
            ? name[prefix.Length..].Trim(' ', '-', '_')
            : name;
}
