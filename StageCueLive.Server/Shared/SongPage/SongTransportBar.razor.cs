/*
 * Draws the song page's transport bar by hand with a RenderTreeBuilder and turns each click into a
 * change. Some controls call the injected playback service directly (stop, repeat, musicians
 * follow) and then raise OnSavedElsewhere. Others (segue, gap, name shortening, theme) change the
 * Song's playback object or the app store in place and then raise OnSave with a null argument.
 * Navigation, playing, going to the start, setting the end and adding files go to the parent
 * through parameters or the NavigationManager. Everything shown is read from parameters and
 * services at render time, so the bar reflects a change only after the parent re-renders it.
 */
using StageCueLive.AudioEngine.Protocol;
using StageCueLive.Server.Services;
using StageCueLive.Server.Services.Audio;
using StageCueLive.Server.UI;
using StageCueLive.Shared.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace StageCueLive.Server.Shared.SongPage;

/// <summary>The transport bar of the song page: previous/play/stop/next, repeat, segue,
/// musicians follow, the clock, the end of the song, shortening the track names, the theme and
/// adding audio.</summary>
public class SongTransportBar : ComponentBase
{
    /// <summary>
    /// Required by the parent; BuildRenderTree reads Song.Playback and Song.IsBuiltIn without a
    /// null check.
    /// </summary>
    [Parameter, EditorRequired] public Song Song { get; set; } = null!;
    /// <summary>
    /// Only used to build the route in GoTo, so an empty Guid would produce a route with an
    /// all-zero setlist id.
    /// </summary>
    [Parameter] public Guid SetlistId { get; set; }
    /// <summary>
    /// Null means there is no neighbour, which disables the matching arrow and changes its title.
    /// </summary>
    [Parameter] public Song? PreviousSong { get; set; }
    [Parameter] public Song? NextSong { get; set; }
    /// <summary>
    /// Picks which main button is drawn: Stop when true, Play otherwise.
    /// </summary>
    [Parameter] public bool IsPlayingHere { get; set; }
    [Parameter] public bool CanAudition { get; set; }
    /// <summary>
    /// The position Play starts from, while ShownPosition drives the clock and the "End here"
    /// button, so the two can differ.
    /// </summary>
    [Parameter] public double CursorSeconds { get; set; }
    [Parameter] public double ShownPosition { get; set; }
    /// <summary>Playing the song from the play position.</summary>
    [Parameter] public EventCallback<double> OnAudition { get; set; }
    /// <summary>Back to the start of the song.</summary>
    [Parameter] public EventCallback OnToStart { get; set; }
    /// <summary>
    /// Receives the captured hidden file input, not the chosen files.
    /// </summary>
    [Parameter] public EventCallback<ElementReference> OnAddFiles { get; set; }
    /// <summary>Save the settings of the song in the setlist</summary>
    [Parameter] public EventCallback<string> OnSave { get; set; }
    /// <summary>The settings were saved by the playback service rather than through OnSave.</summary>
    [Parameter] public EventCallback OnSavedElsewhere { get; set; }
    /// <summary>Setting (or clearing) the end of the playable part of the song.</summary>
    [Parameter] public EventCallback<double?> OnSetEnd { get; set; }
    /// <summary>
    /// Falls back to whatever TracksThemes.Get gives for no id, so the theme select has a value
    /// even when the parent passes none.
    /// </summary>
    [Parameter] public StageCueLive.Shared.Models.TracksTheme Theme { get; set; } = TracksThemes.Get(null);
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private BuiltInPlaybackService BuiltIn { get; set; } = null!;
    [Inject] private IAppDataStore Store { get; set; } = null!;

    /// <summary>
    /// Filled by the reference capture on the hidden file input during rendering. The Add audio
    /// change handler passes it to OnAddFiles, so it holds a usable reference only after the first
    /// render.
    /// </summary>
    private ElementReference _fileInput;

    /// <summary>
    /// The sequence numbers are fixed literals that increase through the markup, and RenderStatus
    /// uses 100-123, which fits between 99 and 124 here. Blazor diffs by these numbers, so new
    /// elements need fresh constants, not computed ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var playback = Song.Playback;
        // Only built-in songs are asked why they can't play; for others this stays null and
        // RenderStatus skips that case.
        string? notReady = Song.IsBuiltIn ? BuiltIn.WhyNotReady(Song) : null;
        // Read once per render and passed both to the follow button and to the status line, so
        // both agree within one render.
        var follow = Store.Current.MusiciansFollowSongPage;
        var inLiveSetlist = BuiltIn.IsInLiveSetlist(Song.Id);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "daw-transport");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "daw-transport-buttons");

        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "class", "daw-btn");
        // A false bool makes Blazor leave the disabled attribute out entirely.
        builder.AddAttribute(6, "disabled", PreviousSong == null);
        // The lambda reads PreviousSong when clicked, not when rendered; GoTo also ignores null.
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoTo(PreviousSong)));
        builder.AddAttribute(8, "title", PreviousSong == null ? "This is the first song" : "Previous song: " + SongDisplay.Name(PreviousSong));
        builder.AddMarkupContent(9, "<i class=\"bi bi-chevron-left\"></i>");
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n        ");

        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "class", "daw-btn");
        builder.AddAttribute(13, "title", "Back to the start");
        builder.AddAttribute(14, "disabled", !CanAudition);
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnToStart));
        builder.AddMarkupContent(16, "<i class=\"bi bi-skip-start-fill\"></i>");
        builder.CloseElement();

        // The two branches use different sequence ranges (17-21 and 22-27), so switching between
        // them replaces the button instead of patching it.
        if (IsPlayingHere)
        {
            builder.OpenElement(17, "button");
            builder.AddAttribute(18, "class", "daw-btn daw-btn-main playing");
            builder.AddAttribute(19, "title", "Stop (space bar)");
            // Stop goes straight to the playback service and is never disabled, unlike Play, which
            // needs CanAudition.
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BuiltIn.Stop));
            builder.AddMarkupContent(21, "<i class=\"bi bi-stop-circle-fill\"></i>");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(22, "button");
            builder.AddAttribute(23, "class", "daw-btn daw-btn-main");
            builder.AddAttribute(24, "title", "Play (space bar)");
            builder.AddAttribute(25, "disabled", !CanAudition);
            // Passes CursorSeconds as it is at click time to the parent, which does the actual
            // playing.
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnAudition.InvokeAsync(CursorSeconds)));
            builder.AddMarkupContent(27, "<i class=\"bi bi-play-circle-fill\"></i>");
            builder.CloseElement();
        }

        builder.OpenElement(28, "button");
        builder.AddAttribute(29, "class", "daw-btn");
        builder.AddAttribute(30, "disabled", NextSong == null);
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoTo(NextSong)));
        builder.AddAttribute(32, "title", NextSong == null ? "This is the last song" : "Next song: " + SongDisplay.Name(NextSong));
        builder.AddMarkupContent(33, "<i class=\"bi bi-chevron-right\"></i>");
        builder.CloseElement();
        builder.AddMarkupContent(34, "\n        <span class=\"daw-transport-sep\"></span>\n        ");

        builder.OpenElement(35, "button");
        // With no playback, the condition is false, so the button shows as off and is disabled.
        builder.AddAttribute(36, "class", "daw-btn daw-loop " + (playback?.Loop == true ? "on" : ""));
        builder.AddAttribute(37, "disabled", playback == null);
        builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleLoop));
        builder.AddAttribute(39, "title", playback?.Loop == true
            ? "Repeat is on: the song starts over at its end, until another song starts or Stop"
            : "Repeat: start the song over at its end, until another song starts or Stop");
        builder.AddMarkupContent(40, "<i class=\"bi bi-arrow-repeat\"></i>");
        builder.CloseElement();
        builder.AddMarkupContent(41, "\n        ");

        builder.OpenElement(42, "button");
        // Shares the daw-loop styling with Repeat; only the extra daw-segue class and the "on"
        // flag differ.
        builder.AddAttribute(43, "class", "daw-btn daw-loop daw-segue " + (playback?.Segue == true ? "on" : ""));
        builder.AddAttribute(44, "disabled", playback == null);
        builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleSegue));
        builder.AddAttribute(46, "title", SongDisplay.SegueTitle(Song, NextSong));
        builder.AddMarkupContent(47, "<i class=\"bi bi-segue\"></i>");
        builder.CloseElement();

        // The gap input and any warning exist only while segue is on; turning it off drops them
        // from the tree.
        if (playback?.Segue == true)
        {
            builder.OpenElement(48, "label");
            builder.AddAttribute(49, "class", "daw-segue-gap");
            builder.AddAttribute(50, "title", "Seconds of silence between this song's end and the next one's start. 0: straight on, without a gap.");
            builder.AddMarkupContent(51, "\n                after\n                ");
            builder.OpenElement(52, "input");
            builder.AddAttribute(53, "type", "number");
            builder.AddAttribute(54, "min", "0");
            builder.AddAttribute(55, "max", "60");
            builder.AddAttribute(56, "step", "0.5");
            // The value is set one way with no binding; SetSegueGap clamps the entry, and the next
            // render writes the stored value back into the field.
            builder.AddAttribute(57, "value", SongTime.Seconds(playback.SegueGapSeconds));
            builder.AddAttribute(58, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetSegueGap));
            builder.CloseElement();
            builder.AddMarkupContent(59, "\n                s\n            ");
            builder.CloseElement();

            // A warning icon appears only when SegueProblem returns text, with that text as its
            // tooltip.
            string? problem = SongDisplay.SegueProblem(Song, NextSong);
            if (problem != null)
            {
                builder.OpenElement(60, "span");
                builder.AddAttribute(61, "class", "daw-segue-warning");
                builder.AddAttribute(62, "title", problem);
                builder.AddMarkupContent(63, "<i class=\"bi bi-exclamation-triangle-fill\"></i>");
                builder.CloseElement();
            }
        }

        builder.OpenElement(64, "button");
        // Shows "on" only when the store setting is on and this song is in the live setlist. The
        // button stays clickable either way and always flips the store setting.
        builder.AddAttribute(65, "class", "daw-btn daw-loop daw-follow " + (follow && inLiveSetlist ? "on" : ""));
        builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleFollow));
        builder.AddAttribute(67, "title", FollowTitle(follow, inLiveSetlist));
        builder.AddMarkupContent(68, "<i class=\"bi bi-people-fill\"></i>");
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(69, "\n\n    ");

        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "daw-clock");
        builder.OpenElement(72, "span");
        builder.AddAttribute(73, "class", "daw-clock-now");
        // The clock shows ShownPosition, so it moves with whatever the parent passes, not with
        // CursorSeconds.
        builder.AddContent(74, SongTime.Clock(ShownPosition));
        builder.CloseElement();
        builder.AddMarkupContent(75, "\n        ");
        builder.OpenElement(76, "span");
        builder.AddAttribute(77, "class", "daw-clock-total");
        builder.AddContent(78, "/ ");
        // Shows 0 when the song has no playback settings.
        builder.AddContent(79, SongTime.Clock(playback?.EndOrLength ?? 0d));
        builder.CloseElement();
        builder.CloseElement();

        // The end controls exist only for built-in songs that have playback settings.
        if (Song.IsBuiltIn && playback != null)
        {
            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "daw-end-control");
            builder.OpenElement(82, "button");
            builder.AddAttribute(83, "class", "btn-secondary");
            // Sets the end at ShownPosition; the parent decides what to store.
            builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSetEnd.InvokeAsync(ShownPosition)));
            builder.AddAttribute(85, "title", "The song ends at the play position (key: E): playback stops there, and Repeat and a segue go on from there. Or drag the End flag on the ruler.");
            builder.AddMarkupContent(86, "<i class=\"bi bi-skip-end-fill\"></i> End here\n            ");
            builder.CloseElement();

            // The clear control appears only when an explicit end is stored, and clearing sends
            // null through OnSetEnd.
            if (playback.EndSeconds.HasValue)
            {
                builder.OpenElement(87, "span");
                builder.AddAttribute(88, "class", "daw-end-set");
                builder.AddAttribute(89, "title", "The song ends at " + SongTime.Clock(playback.EndOrLength) + ", before the end of its audio (" + SongTime.Clock(playback.LengthSeconds) + ")");
                builder.AddMarkupContent(90, "\n                    ends ");
                builder.AddContent(91, SongTime.Clock(playback.EndOrLength));
                builder.AddMarkupContent(92, "\n                    ");
                builder.OpenElement(93, "button");
                builder.AddAttribute(94, "class", "daw-end-clear");
                builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSetEnd.InvokeAsync(null)));
                builder.AddAttribute(96, "title", "Remove the end: the song plays to the end of its longest track");
                builder.AddMarkupContent(97, "×");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(98, "div");
        builder.AddAttribute(99, "class", "daw-transport-status");
        RenderStatus(builder, playback, notReady, follow, inLiveSetlist);
        builder.CloseElement();

        // Computed again in ShortenNames at click time, so the button acts on the names as they
        // are then.
        var prefix = SharedNamePrefix;
        if (!string.IsNullOrEmpty(prefix))
        {
            builder.OpenElement(124, "button");
            builder.AddAttribute(125, "class", "btn-secondary daw-shorten");
            builder.AddAttribute(126, "title", "Remove \"" + prefix + "\" from the start of every track name");
            builder.AddAttribute(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShortenNames));
            builder.AddMarkupContent(128, "<i class=\"bi bi-pencil-square\"></i> Shorten names\n        ");
            builder.CloseElement();
        }

        builder.OpenElement(129, "select");
        builder.AddAttribute(130, "class", "daw-theme-select");
        // Selects the option whose value matches the current theme id; the options come from
        // TracksThemes.All in its order.
        builder.AddAttribute(131, "value", Theme.Id);
        builder.AddAttribute(132, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetTheme));
        builder.AddAttribute(133, "title", "Theme of the app (also in Settings > Appearance)");
        foreach (var theme in TracksThemes.All)
        {
            builder.OpenElement(134, "option");
            builder.AddAttribute(135, "value", theme.Id);
            builder.AddAttribute(136, "title", theme.Description);
            builder.AddContent(137, theme.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(138, "\n\n    ");

        builder.OpenElement(139, "label");
        builder.AddAttribute(140, "class", "btn-secondary daw-add");
        builder.AddAttribute(141, "title", "WAV, AIFF, FLAC, MP3 or M4A; mono or stereo. Export all stems from the same start point (bar 1).");
        builder.AddMarkupContent(142, "<i class=\"bi bi-plus-lg\"></i> Add audio\n        ");
        builder.OpenElement(143, "input");
        builder.AddAttribute(144, "type", "file");
        // Called without a value, this adds multiple as a bare attribute, so several files can be
        // picked at once.
        builder.AddAttribute(145, "multiple");
        builder.AddAttribute(146, "accept", ".wav,.aif,.aiff,.flac,.mp3,.m4a");
        // The change event arguments are ignored; the parent receives the captured element
        // reference and reads the files from it.
        builder.AddAttribute(147, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => OnAddFiles.InvokeAsync(_fileInput)));
        builder.AddAttribute(148, "hidden");
        builder.AddElementReferenceCapture(149, value => _fileInput = value);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>The status line: what keeps the song from playing here, or how it plays.</summary>
    private void RenderStatus(RenderTreeBuilder builder, SongPlayback? playback, string? notReady, bool follow, bool inLiveSetlist)
    {
        // The branches are checked in order and only the first match is shown. For example, a live
        // song playing elsewhere hides even a load failure for this song.
        if (BuiltIn.Mode == BuiltInPlayMode.Live && BuiltIn.IsPlaying && BuiltIn.SongId != Song.Id)
        {
            builder.AddMarkupContent(100, "<span class=\"status-warn\"><i class=\"bi bi-exclamation-triangle-fill\"></i> A song is playing live; listening waits until it stops.</span>");
        }
        else if (notReady != null)
        {
            builder.OpenElement(101, "span");
            builder.AddAttribute(102, "class", "status-warn");
            builder.AddMarkupContent(103, "<i class=\"bi bi-exclamation-triangle-fill\"></i> ");
            builder.AddContent(104, notReady);
            builder.CloseElement();
        }
        else if (Song.IsBuiltIn && BuiltIn.LoadStateOf(Song.Id) == SongLoadState.Failed)
        {
            builder.OpenElement(105, "span");
            builder.AddAttribute(106, "class", "status-error");
            builder.AddMarkupContent(107, "<i class=\"bi bi-exclamation-triangle-fill\"></i> ");
            builder.AddContent(108, BuiltIn.LoadErrorOf(Song.Id));
            builder.CloseElement();
        }
        else if (Song.IsBuiltIn && follow && !inLiveSetlist)
        {
            builder.OpenElement(109, "span");
            builder.AddAttribute(110, "class", "status-dim");
            builder.AddAttribute(111, "title", FollowTitle(follow, inLiveSetlist));
            builder.AddContent(112, playback!.Tracks.Count);
            builder.AddMarkupContent(113, " tracks · Audio only: Musicians follow needs this setlist to be live");
            builder.CloseElement();
        }
        else if (Song.IsBuiltIn && follow)
        {
            builder.OpenElement(114, "span");
            builder.AddAttribute(115, "class", "status-dim");
            builder.AddAttribute(116, "title", FollowTitle(follow, inLiveSetlist));
            builder.AddContent(117, playback!.Tracks.Count);
            builder.AddMarkupContent(118, " tracks · Musicians follow: PDFs and MIDI go along");
            builder.CloseElement();
        }
        else if (Song.IsBuiltIn)
        {
            builder.OpenElement(119, "span");
            builder.AddAttribute(120, "class", "status-dim");
            builder.AddAttribute(121, "title", "Plays the audio through the interface, but doesn't change the tablets or send MIDI cues. Switch on Musicians follow, or use Play on the Dashboard, for both.");
            builder.AddContent(122, playback!.Tracks.Count);
            builder.AddMarkupContent(123, " tracks · Rehearsal play: audio only, no MIDI/Tablet");
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Every in-place change (segue, gap, shortened names, theme) reports through this, always with
    /// a null argument.
    /// </summary>
    private Task Saved() => OnSave.InvokeAsync(null);

    /// <summary>Go to another song of the setlist.</summary>
    private void GoTo(Song? song)
    {
        // The route is built from SetlistId and the target song's Id; a null song does nothing,
        // matching the disabled arrow.
        if (song != null) Nav.NavigateTo($"/setlists/{SetlistId}/songs/{song.Id}");
    }

    /// <summary>
    /// Repeat is changed through the service's SetLoop rather than in place, so the parent is told
    /// with OnSavedElsewhere instead of OnSave.
    /// </summary>
    private Task ToggleLoop()
    {
        var playback = Song.Playback;
        if (playback == null) return Task.CompletedTask;
        BuiltIn.SetLoop(Song, !playback.Loop);
        return OnSavedElsewhere.InvokeAsync();
    }

    private Task ToggleSegue()
    {
        var playback = Song.Playback;
        if (playback == null) return Task.CompletedTask;
        // Segue is flipped directly on the shared playback object, then saved through the parent.
        playback.Segue = !playback.Segue;
        return Saved();
    }

    private Task ToggleFollow()
    {
        // Flips the current store value, not the value read at render time, so a stale render
        // can't flip it the wrong way.
        BuiltIn.SetMusiciansFollow(!Store.Current.MusiciansFollowSongPage);
        return OnSavedElsewhere.InvokeAsync();
    }

    /// <summary>
    /// Three texts: on and live, on but not in the live setlist, and off; the live flag only
    /// matters when follow is on.
    /// </summary>
    private static string FollowTitle(bool on, bool inLiveSetlist) => on
        ? inLiveSetlist
            ? "Musicians follow is on: Play here makes this song live from the play position; the PDFs and MIDI cues follow the audio, part by part"
            : "Musicians follow is on, but this song isn't in the live setlist, so Play here stays audio only. Make this setlist live to use it."
        : "Musicians follow: Play here also sends the PDFs and MIDI cues, part by part, like Play on the Dashboard";

    private Task SetSegueGap(ChangeEventArgs e)
    {
        var playback = Song.Playback;
        if (playback == null) return Task.CompletedTask;
        // Commas become dots so that both "2,5" and "2.5" parse as 2.5 under the invariant
        // culture.
        if (double.TryParse(e.Value?.ToString()?.Replace(',', '.'),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var seconds))
        {
            // Rounded to two decimals, then limited to 0-60: "75" becomes 60, "-1" becomes 0 and
            // "1.234" becomes 1.23. Text that doesn't parse leaves the gap as it was, but Saved
            // still runs.
            playback.SegueGapSeconds = Math.Clamp(Math.Round(seconds, 2), 0, 60);
        }
        return Saved();
    }

    /// <summary>The beginning the track names share (or empty).</summary>
    private string SharedNamePrefix =>
        TrackNaming.CommonPrefix(Song.Playback?.Tracks.Select(t => t.Name).ToList() ?? new());

    /// <summary>Take the beginning the track names share off the start of each name.</summary>
    private Task ShortenNames()
    {
        var prefix = SharedNamePrefix;
        // Nothing to do when the names share no beginning or there are no playback settings.
        if (prefix.Length == 0 || Song.Playback == null) return Task.CompletedTask;
        foreach (var track in Song.Playback.Tracks)
            track.Name = track.Name.Substring(prefix.Length).Trim(' ', '-', '_');
        return Saved();
    }

    private Task SetTheme(ChangeEventArgs e)
    {
        // Stores the id of whatever theme Get resolves for the chosen value. The Theme parameter
        // isn't changed here; it changes only when the parent passes a new one.
        Store.Current.Appearance.TracksTheme = TracksThemes.Get(e.Value?.ToString()).Id;
        return Saved();
    }
}
