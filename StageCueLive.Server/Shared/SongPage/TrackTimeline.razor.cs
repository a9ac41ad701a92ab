using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using StageCueLive.Server.UI;
using StageCueLive.Shared;
using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Shared.SongPage;

/// <summary>A song's backing tracks on one shared timeline. The top row is a ruler with time
/// ticks, the song's part markers and the end-of-song marker. Below it is one <see cref="TrackRow"/>
/// per track, then a shade after the song's end and the playhead. Tracks can be reordered by
/// dragging, and a click on the ruler or a lane seeks there.</summary>
public class TrackTimeline : ComponentBase
{
    /// <summary>The ruler in the top row: its width is read back through <c>elementWidth</c> on a
    /// click, which seeks where it was clicked.</summary>
    private ElementReference _rulerLane;

    /// <summary>The chevron on the ruler's head: open, the lanes show all the tracks; closed, no
    /// track rows are shown.</summary>
    private bool _lanesCollapsed;

    /// <summary>Reorders the song's tracks by dragging one track into another's place.</summary>
    private PlaybackTrack? _dragged;
    private PlaybackTrack? _dragTarget;

    /// <summary>The theme the track rows are drawn with (see <see cref="TracksThemes.Get"/>).</summary>
    [Parameter]
    public TracksTheme Theme { get; set; } = TracksThemes.Get(null);

    [Parameter, EditorRequired] public Song Song { get; set; } = null!;

    /// <summary>Where the playhead is drawn, in song seconds.</summary>
    [Parameter]
    public double ShownPosition { get; set; }

    [Parameter, EditorRequired] public TrackMeters Meters { get; set; } = null!;
    [Parameter, EditorRequired] public WaveformCache Waveforms { get; set; } = null!;

    /// <summary>The JS module the ruler's width is read through.</summary>
    [Parameter]
    public IJSObjectReference? Module { get; set; }

    /// <summary>Seek whichever clock is live to this time.</summary>
    [Parameter]
    public EventCallback<double> OnSeek { get; set; }

    /// <summary>Remove a track from the song.</summary>
    [Parameter]
    public EventCallback<PlaybackTrack> OnRemoveTrack { get; set; }

    /// <summary>Swap a track's file, picked from the given input.</summary>
    [Parameter]
    public EventCallback<(PlaybackTrack Track, ElementReference Input)> OnReplaceTrack { get; set; }

    /// <summary>Saves the edited song: after the tracks were reordered, and from each track row.</summary>
    [Parameter]
    public EventCallback<string?> OnSave { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var playback = Song.Playback;
        // The floor of 0.1 s keeps the tick loop finite and the percent math off a zero divisor
        // when the audio has no length yet; a song of 0 s is laid out as if it were 0.1 s long.
        double length = Math.Max(0.1, playback.LengthSeconds);
        double tickStep = SongTime.TickSeconds(length);
        double end = playback.EndOrLength;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "daw-timeline");
        builder.AddAttribute(2, "style", "--grid-step: " + SongTime.Percent(tickStep, length) + "%");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "daw-row daw-ruler-row");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "daw-head daw-ruler-head");
        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "class", "daw-collapse");
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleLanes));
        builder.AddAttribute(10, "title", _lanesCollapsed ? "Show the track lanes" : "Hide the track lanes (more room for the parts)");
        builder.OpenElement(11, "i");
        builder.AddAttribute(12, "class", "bi " + (_lanesCollapsed ? "bi-chevron-down" : "bi-chevron-up"));
        builder.CloseElement();
        builder.AddMarkupContent(13, " ");
        builder.AddContent(14, _lanesCollapsed ? $"{playback.Tracks.Count} tracks" : "Tracks");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "daw-lane daw-ruler");
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SeekFromClickAsync));
        builder.AddAttribute(19, "title", "Click to move the play position");
        builder.AddElementReferenceCapture(20, value => _rulerLane = value);

        // Ticks run from 0 up to but not including the length, one every tickStep seconds; a 200 s
        // song with a 30 s step gets ticks at 0, 30, ... 180.
        for (double tick = 0; tick < length; tick += tickStep)
        {
            builder.OpenElement(21, "span");
            builder.AddAttribute(22, "class", "daw-tick");
            builder.AddAttribute(23, "style", "left: " + SongTime.Percent(tick, length) + "%");
            // The label truncates to whole seconds, so a tick at 59.9 s reads as 0:59.
            builder.AddContent(24, TimeFormat.MinutesSeconds((int)tick));
            builder.CloseElement();
        }

        foreach (var part in Song.Parts.Where(p => p.StartSeconds.HasValue))
        {
            builder.OpenElement(25, "span");
            builder.AddAttribute(26, "class", "daw-marker");
            builder.AddAttribute(27, "data-part-id", part.Id);
            builder.AddAttribute(28, "style", "left: " + SongTime.Percent(part.StartSeconds!.Value, length) + "%");
            builder.AddAttribute(29, "title", SongDisplay.PartName(part) + " at " + SongTime.Clock(part.StartSeconds.Value) + ": drag to move, click to go there, double-click to rename");
            builder.AddContent(30, SongDisplay.PartName(part));
            builder.CloseElement();
        }

        builder.OpenElement(31, "span");
        // The near-start class is set when the end sits in the first 6% of the song, e.g. an end
        // at 5 s on a 100 s song.
        builder.AddAttribute(32, "class", "daw-marker daw-end-marker " + (playback.EndSeconds == null ? "at-audio-end" : "") + " " + (end / length < 0.06 ? "near-start" : ""));
        builder.AddAttribute(33, "data-part-id", "end");
        builder.AddAttribute(34, "style", "left: " + SongTime.Percent(end, length) + "%");
        builder.AddAttribute(35, "title", EndTitle(playback));
        builder.AddContent(36, "End");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // While collapsed, no track rows are rendered at all, so their drag state and meters are
        // not drawn.
        IEnumerable<PlaybackTrack> lanes = _lanesCollapsed ? Enumerable.Empty<PlaybackTrack>() : playback.Tracks;
        foreach (var track in lanes)
        {
            builder.OpenComponent<TrackRow>(37);
            builder.AddComponentParameter(38, "Track", track);
            builder.AddComponentParameter(39, "Playback", playback);
            builder.AddComponentParameter(40, "SongLength", length);
            builder.AddComponentParameter(41, "Theme", Theme);
            builder.AddComponentParameter(42, "VuCover", Meters.CoverPercent(track.Id));
            builder.AddComponentParameter(43, "Peaks", Waveforms.For(track, length));
            builder.AddComponentParameter(44, "IsDragging", ReferenceEquals(_dragged, track));
            // A row is never shown as its own drop target while it is the one being dragged.
            builder.AddComponentParameter(45, "IsDropTarget", ReferenceEquals(_dragTarget, track) && !ReferenceEquals(_dragged, track));
            builder.AddComponentParameter(46, "OnSave", EventCallback.Factory.Create<string?>(this, OnSave));
            builder.AddComponentParameter(47, "OnRemove", EventCallback.Factory.Create(this, () => OnRemoveTrack.InvokeAsync(track)));
            builder.AddComponentParameter(48, "OnReplace", EventCallback.Factory.Create<ElementReference>(this, input => OnReplaceTrack.InvokeAsync((track, input))));
            builder.AddComponentParameter(49, "OnDragStart", EventCallback.Factory.Create(this, () => { _dragged = track; }));
            builder.AddComponentParameter(50, "OnDragEnter", EventCallback.Factory.Create(this, () => { _dragTarget = track; }));
            builder.AddComponentParameter(51, "OnDrop", EventCallback.Factory.Create(this, () => DropTrack(track)));
            builder.AddComponentParameter(52, "OnDragEnd", EventCallback.Factory.Create(this, EndDrag));
            builder.AddComponentParameter(53, "OnLaneClick", EventCallback.Factory.Create<MouseEventArgs>(this, SeekFromClickAsync));
            // Keying by track id lets Blazor move a row's component with its track after a reorder
            // instead of reusing it for the track now in that slot.
            builder.SetKey(track.Id);
            builder.CloseComponent();
        }

        if (playback.EndSeconds != null)
        {
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "daw-after-end");
            // The shade and the playhead are placed past the fixed head column: head width plus
            // the lane width times the fraction, so a fraction of 0.5 lands mid-lane, not mid-row.
            builder.AddAttribute(56, "style", "left: calc(var(--daw-head-width) + (100% - var(--daw-head-width)) * " + SongTime.Fraction(end, length) + ")");
            builder.CloseElement();
        }

        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "daw-playhead");
        builder.AddAttribute(59, "style", "left: calc(var(--daw-head-width) + (100% - var(--daw-head-width)) * " + SongTime.Fraction(ShownPosition, length) + ")");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>The end marker's title: where the song ends and how to set or move it.</summary>
    private static string EndTitle(SongPlayback playback)
    {
        return playback.EndSeconds == null
            ? "End of the song: the end of the longest track. Drag it to where the song should end (or press E at the play position): playback stops there, and Repeat and a segue go on from there."
            : "End of the song at " + SongTime.Clock(playback.EndOrLength) + ": playback stops here, and Repeat and a segue go on from here. Drag to move, click to go there; \"×\" in the transport bar removes it.";
    }

    /// <summary>A click on the ruler seeks where it was clicked: the click's share of the ruler's
    /// width times the song's length.</summary>
    private async Task SeekFromClickAsync(MouseEventArgs e)
    {
        // With no JS module the ruler width cannot be read, so the click is ignored; the same
        // holds for a song whose audio has no length.
        var playback = Module == null ? null : Song.Playback;
        if (playback == null || playback.LengthSeconds <= 0)
            return;

        // This uses the raw length, not the 0.1 s floor used for drawing, which the length check
        // above keeps above zero.
        double width = await Module!.InvokeAsync<double>("elementWidth", _rulerLane);

        if (width <= 0)
            return;

        // The click's share of the width is clamped to 0..1 before scaling, so a click at 150 px
        // on a 600 px ruler of a 240 s song seeks to 60 s.
        await OnSeek.InvokeAsync(Math.Clamp(e.OffsetX / width, 0, 1) * playback.LengthSeconds);
    }

    private Task DropTrack(PlaybackTrack target)
    {
        // The dragged track is captured before EndDrag clears it, so the move still knows which
        // track was dropped.
        var moved = _dragged;
        EndDrag();

        // Saving happens only when a track was being dragged and MoveTo reports a change; a drop
        // with nothing dragged clears the drag state and saves nothing.
        return moved != null && OrderingHelper.MoveTo(Song.Playback.Tracks, moved, target)
            ? OnSave.InvokeAsync()
            : Task.CompletedTask;
    }

    private void EndDrag()
    {
        // Both fields are cleared together so no row keeps its dragging or drop-target look after
        // a drop or a cancelled drag.
        _dragged = null;
        _dragTarget = null;
    }

    private void ToggleLanes()
    {
        _lanesCollapsed = !_lanesCollapsed;
    }
}
