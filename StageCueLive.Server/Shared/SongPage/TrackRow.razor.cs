/*
 * Renders one song track as a row built directly on the render tree. The row has a head holding a
 * drag grip, a name field, a player badge or mute button, solo, replace and remove controls,
 * player and bus pickers, a gain slider and a level meter. After the head comes a lane with the
 * waveform and the audio's preparation status, and a retry button follows the row when preparation
 * failed. Edit handlers write straight into Track and then raise OnSave, so the parent persists
 * the change. Drag, drop, remove, replace and lane clicks are only forwarded to the parent's
 * callbacks. Each render reads the cache state of Track.FileId from StemLibrary, and the
 * musicians, buses and away check from the data store's Current.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using StageCueLive.Server.Services;
using StageCueLive.Server.Services.Audio;
using StageCueLive.Server.UI;
using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Shared.SongPage;

/// <summary>
/// One audio track of a song: its head with name, player, output and volume
/// controls, and its lane on the shared timeline.
/// </summary>
public class TrackRow : ComponentBase
{
    /// <summary>
    /// Handlers assign this object's properties directly rather than building a new one, so the
    /// parent sees each edit through the same reference before OnSave fires.
    /// </summary>
    [Parameter, EditorRequired] public PlaybackTrack Track { get; set; } = null!;
    [Parameter, EditorRequired] public SongPlayback Playback { get; set; } = null!;
    /// <summary>
    /// Used as the denominator when SongTime.Percent sizes the waveform against
    /// Track.LengthSeconds, so tracks of different lengths line up on one timeline.
    /// </summary>
    [Parameter] public double SongLength { get; set; }

    /// <summary>True while Track is the drag source of a reorder.</summary>
    [Parameter] public bool IsDragging { get; set; }
    /// <summary>
    /// Adds the "drop-target" class to the row while another track is dragged over it.
    /// </summary>
    [Parameter] public bool IsDropTarget { get; set; }

    /// <summary>Fired after Track changes in place; the parent saves.</summary>
    [Parameter] public EventCallback<string> OnSave { get; set; }

    [Parameter] public EventCallback OnRemove { get; set; }

    /// <summary>Replace the audio file. The reference is the hidden file input
    /// holding the chosen file.</summary>
    [Parameter] public EventCallback<ElementReference> OnReplace { get; set; }
    /// <summary>
    /// Filled by the element reference capture on the hidden file input during rendering, so it
    /// only points at a real element after the first render.
    /// </summary>
    private ElementReference _replaceInput;

    [Parameter] public EventCallback OnDragStart { get; set; }
    [Parameter] public EventCallback OnDragEnter { get; set; }
    [Parameter] public EventCallback OnDrop { get; set; }
    [Parameter] public EventCallback OnDragEnd { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> OnLaneClick { get; set; }

    /// <summary>Colours the tracks.</summary>
    [Parameter] public TracksTheme Theme { get; set; } = TracksThemes.Get(null);

    /// <summary>
    /// Asked for the cache status of Track.FileId on every render, and asked to retry a failed
    /// file.
    /// </summary>
    [Inject] private StemLibrary Stems { get; set; } = null!;
    /// <summary>
    /// Current supplies the musician list, the bus list and the IsMusicianAway check used for the
    /// covered and silent states.
    /// </summary>
    [Inject] private IAppDataStore Store { get; set; } = null!;

    /// <summary>Live output level driving the cover bar, from the parent.</summary>
    [Parameter] public string VuCover { get; set; } = "100";

    /// <summary>Waveform peaks drawn in the lane.</summary>
    [Parameter] public float[] Peaks { get; set; } = Array.Empty<float>();

    /// <summary>
    /// Sequence numbers are fixed per source position so Blazor's diff can match elements between
    /// renders. The options inside each loop share one set of numbers, and the conditional blocks
    /// use numbers of their own.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Read once, so the lane status text and the retry block below agree within one render.
        var status = Stems.StatusOf(Track.FileId);

        builder.OpenElement(0, "div");
        // Each flag adds its class or an empty string. A dragging track that is covered live gets
        // "daw-row  dragging covered"; the extra spaces do no harm in a class list.
        builder.AddAttribute(1, "class",
            $"daw-row {(IsDropTarget ? "drop-target" : "")} {(IsDragging ? "dragging" : "")} {(SongPlayback.IsCoveredLive(Track, Store.Current.IsMusicianAway) ? "covered" : "")}");
        builder.AddAttribute(2, "style", "--track-color: " + SongDisplay.TrackColor(Playback, Track, Theme));
        // The browser only allows a drop on an element whose dragover default is prevented, so
        // without this ondrop would never fire on the row.
        builder.AddEventPreventDefaultAttribute(3, "ondragover", true);
        // The parent's parameterless callback is wrapped so the DragEventArgs is dropped.
        builder.AddAttribute(4, "ondragenter", EventCallback.Factory.Create<DragEventArgs>(this, OnDragEnter));
        builder.AddAttribute(5, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, OnDrop));

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "daw-head");

        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "daw-grip");
        // Only the grip can start a drag, while the whole row accepts drops.
        builder.AddAttribute(10, "draggable", "true");
        builder.AddAttribute(11, "title", "Drag to change the order");
        builder.AddAttribute(12, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, OnDragStart));
        builder.AddAttribute(13, "ondragend", EventCallback.Factory.Create<DragEventArgs>(this, OnDragEnd));
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n        ");

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "daw-head-body");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "daw-head-line");

        builder.OpenElement(19, "input");
        builder.AddAttribute(20, "class", "daw-name");
        // The tooltip shows "stereo" only for exactly 2 channels and "mono" for any other count.
        // The rate is shown in kHz, so 44100 becomes "44.1 kHz".
        builder.AddAttribute(21, "title",
            $"{Track.SourceFileName} · {(Track.Channels == 2 ? "stereo" : "mono")} · {Track.SourceSampleRate / 1000d} kHz");
        builder.AddAttribute(22, "value", BindConverter.FormatValue(Track.Name));
        // Same shape as @bind: on change the new name is written to Track, then OnSave is raised.
        builder.AddAttribute(23, "onchange", EventCallback.Factory.CreateBinder<string>(this, value =>
        {
            Track.Name = value;
            return Saved();
        }, Track.Name));
        // Marks "value" as updated by the browser itself, as @bind does, so the renderer keeps the
        // field's value in step with Track.Name.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        // Null when no player is set or the stored id matches no current musician. In that case
        // the mute button shows instead of the badge.
        var player = Player;
        if (player != null)
        {
            builder.OpenElement(24, "span");
            // An away player leaves the track audible, and the "away" class marks this on the
            // badge.
            builder.AddAttribute(25, "class", "daw-played-by " + (player.Away ? "away" : ""));
            builder.AddAttribute(26, "title", player.Away
                ? player.Name + " is away: this part plays from the track"
                : player.Name + " plays this live: the track is silent while they're there");
            builder.OpenElement(27, "i");
            builder.AddAttribute(28, "class", "bi " + RoleDisplay.Icon(player.Role));
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(29, "button");
            builder.AddAttribute(30, "class", "daw-toggle " + (Track.Muted ? "on mute" : ""));
            builder.AddAttribute(31, "title", "Mute");
            // Toggle(true) flips mute; the solo button below passes false.
            builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(true)));
            builder.AddContent(33, "M");
            builder.CloseElement();
        }

        builder.OpenElement(34, "button");
        builder.AddAttribute(35, "class", "daw-toggle " + (Track.Solo ? "on solo" : ""));
        builder.AddAttribute(36, "title", "Solo");
        builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(false)));
        builder.AddContent(38, "S");
        builder.CloseElement();
        builder.AddMarkupContent(39, "\n                ");

        builder.OpenElement(40, "label");
        builder.AddAttribute(41, "class", "daw-remove daw-replace");
        builder.AddAttribute(42, "title", "Replace the audio file (keeps name, bus, volume, mute and solo)");
        builder.AddMarkupContent(43, "<i class=\"bi bi-upload\"></i>\n                    ");
        builder.OpenElement(44, "input");
        builder.AddAttribute(45, "type", "file");
        builder.AddAttribute(46, "accept", ".wav,.aif,.aiff,.flac,.mp3,.m4a");
        // Hidden inside the label, so clicking the upload icon opens the file picker.
        builder.AddAttribute(47, "hidden");
        // The event args are ignored, and the parent gets the element reference so it can read the
        // chosen file itself.
        builder.AddAttribute(48, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => OnReplace.InvokeAsync(_replaceInput)));
        builder.AddElementReferenceCapture(49, value => _replaceInput = value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(50, "\n                ");

        builder.OpenElement(51, "button");
        builder.AddAttribute(52, "class", "daw-remove");
        builder.AddAttribute(53, "title", "Remove this track");
        builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRemove));
        builder.AddMarkupContent(55, "<i class=\"bi bi-trash\"></i>");
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(56, "\n            ");

        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "daw-head-line");

        builder.OpenElement(59, "select");
        builder.AddAttribute(60, "class", "daw-player");
        // With no player set the value is empty and matches the "No player" option. SetPlayer
        // parses the selected id back.
        builder.AddAttribute(61, "value", Track.PlayedBy?.ToString() ?? "");
        builder.AddAttribute(62, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetPlayer));
        builder.AddAttribute(63, "title", "Played live by: the track is silent while that musician is there, and plays when they're away (Musicians page)");
        builder.OpenElement(64, "option");
        builder.AddAttribute(65, "value");
        builder.AddContent(66, "No player");
        builder.CloseElement();
        // One option per musician, valued by id and labelled by name.
        foreach (var musician in Store.Current.Musicians)
        {
            builder.OpenElement(67, "option");
            builder.AddAttribute(68, "value", musician.Id);
            builder.AddContent(69, musician.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(70, "\n                ");

        builder.OpenElement(71, "select");
        builder.AddAttribute(72, "class", "daw-bus");
        builder.AddAttribute(73, "value", Track.BusId?.ToString() ?? "");
        builder.AddAttribute(74, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetBus));
        builder.AddAttribute(75, "title", "Output bus");
        builder.OpenElement(76, "option");
        builder.AddAttribute(77, "value");
        builder.AddContent(78, "No output");
        builder.CloseElement();
        foreach (var bus in Store.Current.AudioSettings.Buses)
        {
            builder.OpenElement(79, "option");
            builder.AddAttribute(80, "value", bus.Id);
            // A bus with a blank name is labelled by its first output, for example "Output 3".
            builder.AddContent(81, string.IsNullOrWhiteSpace(bus.Name) ? $"Output {bus.FirstOutput}" : bus.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(82, "\n                ");

        // The slider range of -30 to +6 dB matches the clamp in SetGain.
        builder.OpenElement(83, "input");
        builder.AddAttribute(84, "class", "daw-gain");
        builder.AddAttribute(85, "type", "range");
        builder.AddAttribute(86, "min", "-30");
        builder.AddAttribute(87, "max", "6");
        builder.AddAttribute(88, "step", "0.5");
        // Invariant culture keeps a '.' decimal point, which the range input and the invariant
        // parse in SetGain both expect.
        builder.AddAttribute(89, "value", Track.GainDb.ToString(System.Globalization.CultureInfo.InvariantCulture));
        builder.AddAttribute(90, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetGain));
        // A double-click sets the gain back to 0 dB through ResetGain.
        builder.AddAttribute(91, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetGain));
        builder.AddAttribute(92, "title", "Volume (double-click: 0 dB)");
        builder.CloseElement();
        builder.AddMarkupContent(93, "\n                ");

        builder.OpenElement(94, "span");
        builder.AddAttribute(95, "class", "daw-gain-value");
        // Only positive gains get a sign added here, since negatives already carry one: 3.5 shows
        // "+3.5", -12 shows "-12.0" and 0 shows "0.0".
        builder.AddContent(96, Track.GainDb > 0 ? "+" : "");
        builder.AddContent(97, Track.GainDb.ToString("0.0"));
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(98, "\n        ");

        builder.OpenElement(99, "div");
        builder.AddAttribute(100, "class", "daw-vu");
        builder.AddAttribute(101, "title", "Level");
        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "daw-vu-cover");
        // VuCover goes into the style without parsing. With the default "100" the cover fills the
        // whole meter.
        builder.AddAttribute(104, "style", "height: " + VuCover + "%");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(105, "\n    ");

        builder.OpenElement(106, "div");
        // The lane is marked silent only when the effective gain, given who is away, is exactly 0.
        builder.AddAttribute(107, "class",
            "daw-lane " + (Playback.EffectiveGain(Track, Store.Current.IsMusicianAway) == 0f ? "silent" : ""));
        builder.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnLaneClick));
        builder.OpenElement(109, "div");
        builder.AddAttribute(110, "class", "daw-wave");
        // For example, a 90 s track in a 180 s song draws the waveform over half the lane.
        builder.AddAttribute(111, "style", "width: " + SongTime.Percent(Track.LengthSeconds, SongLength) + "%");
        builder.OpenComponent<TrackWaveform>(112);
        builder.AddComponentParameter(113, "Peaks", Peaks);
        builder.CloseComponent();
        builder.CloseElement();
        // The status label shows for every state except Ready, including Queued, Converting and
        // Missing.
        if (status.State != StemCacheState.Ready)
        {
            builder.OpenElement(114, "span");
            builder.AddAttribute(115, "class", "daw-lane-status " + (status.State == StemCacheState.Failed ? "failed" : ""));
            builder.AddContent(116, StatusText(status));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();

        // The retry block sits after the row's closing tag, so it renders as a sibling below the
        // row.
        if (status.State == StemCacheState.Failed)
        {
            builder.OpenElement(117, "div");
            builder.AddAttribute(118, "class", "daw-retry");
            builder.OpenElement(119, "button");
            builder.AddAttribute(120, "class", "btn-secondary");
            // Retry goes straight to StemLibrary and OnSave is not raised, because Track itself is
            // unchanged.
            builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Stems.Retry(Track.FileId)));
            builder.AddMarkupContent(122, "<i class=\"bi bi-arrow-repeat\"></i> Try \"");
            builder.AddContent(123, Track.Name);
            builder.AddContent(124, "\" again");
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// OnSave always receives null here.
    /// </summary>
    private Task Saved() => OnSave.InvokeAsync(null);

    /// <summary>The musician who plays this track live, if any.</summary>
    private Musician? Player => Track.PlayedBy is { } id
        ? Store.Current.Musicians.FirstOrDefault(m => m.Id == id)
        : null;

    private Task Toggle(bool mute)
    {
        // Mute and solo flip independently, so both can be on at once.
        if (mute) Track.Muted = !Track.Muted;
        else Track.Solo = !Track.Solo;
        return Saved();
    }

    private Task SetPlayer(ChangeEventArgs e)
    {
        // An empty selection or any text that is not a Guid clears the player.
        Track.PlayedBy = Guid.TryParse(e.Value?.ToString(), out var id) ? id : null;
        // While a matching player exists the mute button is replaced by the badge, so mute is
        // cleared here to keep it from staying on out of reach.
        if (Track.PlayedBy != null) Track.Muted = false;
        return Saved();
    }

    private Task SetBus(ChangeEventArgs e)
    {
        // "No output" and unparsable values set BusId to null, leaving the track with no output
        // bus.
        Track.BusId = Guid.TryParse(e.Value?.ToString(), out var id) ? id : null;
        return Saved();
    }

    private Task SetGain(ChangeEventArgs e)
    {
        // Unparsable input changes nothing and skips the save.
        if (!double.TryParse(e.Value?.ToString(),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var db))
            return Task.CompletedTask;
        // Out-of-range values are pinned to the slider's limits, so 9 becomes 6 and -40 becomes
        // -30.
        Track.GainDb = Math.Clamp(db, -30, 6);
        return Saved();
    }

    private Task ResetGain()
    {
        // Setting 0 dB and saving is the double-click path.
        Track.GainDb = 0;
        return Saved();
    }

    /// <summary>What to say while the track's audio isn't ready (empty otherwise).</summary>
    private static string StatusText(StemCacheStatus status) => status.State switch
    {
        StemCacheState.Queued => "Waiting to be prepared…",
        StemCacheState.Converting => $"Preparing {status.Progress:P0}",
        StemCacheState.Failed => status.Error ?? "Failed",
        StemCacheState.Missing => "Not prepared yet",
        _ => "",
    };
}
