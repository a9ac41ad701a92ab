/*
 * Renders the song's parts-and-cues editor as a hand-built Blazor render tree: a header with an
 * add button and hint text, then a grid with one row per part and one cue column per musician in
 * the store's roster. Behaviour forks on Song.IsBuiltIn: those songs are treated as timed, showing
 * start-time cells and calling OrderPartsByStart after edits, while the others get drag handles
 * for manual order. Each edit changes the Song object in place and then reports it through OnSave
 * with a null argument. Private fields hold popup, drag and focus state, which is cleared when a
 * different song id arrives.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using StageCueLive.Server.Services;
using StageCueLive.Server.Services.Midi;
using StageCueLive.Server.UI;
using StageCueLive.Shared;
using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Shared.SongPage;

public class PartsAndCues : ComponentBase
{
    [Parameter, EditorRequired] public Song Song { get; set; } = null!;
    /// <summary>
    /// Play position in seconds. AddPartAsync and SetPartStartHere copy it, rounded to one decimal,
    /// into a part's StartSeconds.
    /// </summary>
    [Parameter] public double ShownPosition { get; set; }
    [Parameter] public bool CanAudition { get; set; }
    [Parameter] public EventCallback<double> OnAudition { get; set; }
    [Parameter] public EventCallback<string?> OnSave { get; set; }
    [Parameter] public IJSObjectReference? Module { get; set; }
    [Inject] private MidiTransportOutputService MidiOutput { get; set; } = null!;
    [Inject] private ConfirmDialogService Confirm { get; set; } = null!;
    [Inject] private IAppDataStore Store { get; set; } = null!;

    /// <summary>
    /// Each mutation below returns this task, so the save runs inside the same event callback that
    /// made the change.
    /// </summary>
    private Task Saved() => OnSave.InvokeAsync(null);

    /// <summary>
    /// The single part-and-musician cell whose CueEditor popup is open. Only one can be open in the
    /// whole grid, and null means none.
    /// </summary>
    private (Guid PartId, Guid MusicianId)? _openCue;
    /// <summary>
    /// Part whose duplicate/delete menu is shown. The dots button toggles it, and the backdrop,
    /// Duplicate and Delete clear it.
    /// </summary>
    private Guid? _menuPartId;
    /// <summary>
    /// Set on a handle's dragstart and cleared on dragend or drop. It is compared to parts by
    /// reference to mark the row as dragging.
    /// </summary>
    private SongPart? _draggedPart;
    /// <summary>
    /// Part whose name input should get focus after the next render. OnAfterRenderAsync consumes it
    /// once.
    /// </summary>
    private Guid? _focusPartId;
    /// <summary>
    /// Song the UI state above belongs to, so OnParametersSet can tell a new song from a re-render
    /// of the same one.
    /// </summary>
    private Guid? _shownSongId;

    /// <summary>
    /// Sequence numbers are hard-coded and distinct per call site, including inside the helpers.
    /// Blazor's diff matches frames by them, so any new call site needs an unused number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var musicians = Store.Current.Musicians;
        var timed = Song.IsBuiltIn;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-section parts-section");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "settings-section-header");
        builder.AddMarkupContent(4, "<h3>Parts and cues</h3>");
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "class", "btn-primary");
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddPartAsync));
        builder.AddAttribute(8, "title", timed ? "Add a part that starts at the play position (key: M)" : "Add a part at the end");
        builder.AddMarkupContent(9, "<i class=\"bi bi-flag\"></i> ");
        builder.AddContent(10, timed ? "Add part here" : "Add part");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(12, "p");
        builder.AddAttribute(13, "class", "hint-text");
        if (timed)
            builder.AddMarkupContent(14, "A part goes live on the tablets when the song passes its start. Add one at the play position (or press M), drag its flag on the timeline, or type a time. Click a cue to change it.");
        else
            builder.AddMarkupContent(15, "Parts go live when you click them on the Dashboard; drag them to change the order. Click a cue to change it.");
        builder.CloseElement();

        // An empty roster still draws the grid when parts exist; the rows then have no cue
        // columns.
        if (!musicians.Any())
            builder.AddMarkupContent(16, "<p class=\"empty-state small\">No musicians in the roster yet. <a href=\"/musicians\">Add some</a> to give them cues.</p>");

        if (!Song.Parts.Any())
        {
            builder.OpenElement(17, "p");
            builder.AddAttribute(18, "class", "empty-state small");
            builder.AddContent(19, "No parts yet. ");
            builder.AddContent(20, timed ? "Move the play position to where a part starts and press Add part here." : "Add the first one.");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "cue-grid " + (timed ? "timed" : ""));
            // The column template has to match the cell count that BuildHeaderRow and BuildPartRow
            // emit for the same timed flag.
            builder.AddAttribute(23, "style", "grid-template-columns: " + GridColumns(timed, musicians.Count));

            BuildHeaderRow(builder, timed, musicians);
            // Rows are drawn in Order, which DeletePartAsync and DropPart keep as a run of 0-based
            // positions.
            foreach (var part in Song.Parts.OrderBy(p => p.Order))
                BuildPartRow(builder, part, timed, musicians);

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Header cells mirror a part row: a spacer over the drag handle (untimed only), the name, the
    /// start (timed only), one cell per musician, then a spacer over the menu.
    /// </summary>
    private static void BuildHeaderRow(RenderTreeBuilder builder, bool timed, List<Musician> musicians)
    {
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "cue-grid-row cue-grid-header");
        if (!timed) builder.AddMarkupContent(26, "<span></span>");
        builder.AddMarkupContent(27, "<span>Part</span>");
        if (timed) builder.AddMarkupContent(28, "<span>Start</span>");
        foreach (var musician in musicians)
        {
            builder.OpenElement(29, "span");
            builder.AddAttribute(30, "class", "cue-grid-musician");
            builder.AddAttribute(31, "title", musician.Role);
            builder.OpenElement(32, "i");
            builder.AddAttribute(33, "class", "bi " + RoleDisplay.Icon(musician.Role));
            builder.AddAttribute(34, "style", "color: " + RoleDisplay.Color(musician.Role));
            builder.CloseElement();
            builder.AddMarkupContent(35, " ");
            builder.AddContent(36, musician.Name);
            builder.CloseElement();
        }
        builder.AddMarkupContent(37, "<span></span>");
        builder.CloseElement();
    }

    private void BuildPartRow(RenderTreeBuilder builder, SongPart part, bool timed, List<Musician> musicians)
    {
        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "cue-grid-row " + (_draggedPart == part ? "dragging" : ""));
        // Cancelling dragover is what lets the browser fire drop on this row at all.
        builder.AddEventPreventDefaultAttribute(40, "ondragover", true);
        // Every row accepts a drop, but DropPart ignores it for timed songs and when no drag is
        // active.
        builder.AddAttribute(41, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => DropPart(part)));
        // Keying by part id keeps each row's elements tied to its part when the order changes, so
        // inputs are not reused for another part.
        builder.SetKey(part.Id);

        if (!timed)
        {
            builder.OpenElement(42, "span");
            builder.AddAttribute(43, "class", "drag-handle");
            builder.AddAttribute(44, "draggable", "true");
            builder.AddAttribute(45, "title", "Drag to change the order");
            builder.AddAttribute(46, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, () => { _draggedPart = part; }));
            builder.AddAttribute(47, "ondragend", EventCallback.Factory.Create<DragEventArgs>(this, () => { _draggedPart = null; }));
            builder.AddMarkupContent(48, "⠿");
            builder.CloseElement();
        }

        builder.OpenElement(49, "input");
        builder.AddAttribute(50, "class", "part-name-input");
        builder.AddAttribute(51, "id", $"part-name-{part.Id}");
        builder.AddAttribute(52, "placeholder", "Part name");
        builder.AddAttribute(53, "value", BindConverter.FormatValue(part.Name));
        // The binder writes the edited text into the model's Name and then saves. The row id above
        // is the target of the focus call after a part is added.
        builder.AddAttribute(54, "onchange", EventCallback.Factory.CreateBinder(this, (string value) =>
        {
            part.Name = value;
            return Saved();
        }, part.Name));
        // Tells the renderer this onchange updates the value attribute, so the browser's edited
        // text is not treated as a stale difference.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        if (timed) BuildStartCell(builder, part);

        for (var index = 0; index < musicians.Count; index++)
        {
            var musician = musicians[index];
            // Only the first action for this musician is shown. With none, the cell shows a "+"
            // button that opens the editor for a new cue.
            var cue = part.MusicianActions.FirstOrDefault(a => a.MusicianId == musician.Id);
            var isOpen = _openCue == (part.Id, musician.Id);

            builder.OpenElement(76, "div");
            // With more than two musicians the last two cells get popup-end; with five, indexes 3
            // and 4 do. With two or fewer musicians, no cell gets it.
            builder.AddAttribute(77, "class", "cue-cell " + (index >= musicians.Count - 2 && musicians.Count > 2 ? "popup-end" : ""));
            if (cue is null)
            {
                builder.OpenElement(78, "button");
                builder.AddAttribute(79, "class", "cue-pill cue-empty " + (isOpen ? "open" : ""));
                builder.AddAttribute(80, "title", "Give " + musician.Name + " a cue for " + SongDisplay.PartName(part));
                builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _openCue = (part.Id, musician.Id); }));
                builder.AddContent(82, "+");
                builder.CloseElement();
            }
            else
            {
                // A non-null problem adds a warning icon and is appended in brackets to the
                // tooltip. It is checked against the current MIDI output service.
                var problem = CueDisplay.Problem(cue, musician, MidiOutput);
                builder.OpenElement(83, "button");
                builder.AddAttribute(84, "class", "cue-pill cue-" + CueDisplay.Kind(cue) + " " + (isOpen ? "open" : ""));
                builder.AddAttribute(85, "title",
                    $"{musician.Name}: {CueDisplay.TypeLabel(cue.ActionType)} - {CueDisplay.Summary(cue)}{(problem == null ? "" : " (" + problem + ")")}");
                builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _openCue = (part.Id, musician.Id); }));
                builder.OpenElement(87, "i");
                builder.AddAttribute(88, "class", "bi " + CueDisplay.Icon(cue));
                builder.CloseElement();
                builder.AddMarkupContent(89, " ");
                builder.OpenElement(90, "span");
                builder.AddAttribute(91, "class", "cue-pill-text");
                builder.AddContent(92, CueDisplay.Summary(cue));
                builder.CloseElement();
                if (problem != null)
                    builder.AddMarkupContent(93, "<i class=\"bi bi-exclamation-triangle-fill cue-pill-warning\"></i>");
                builder.CloseElement();
            }

            // The backdrop closes the popup on an outside click. The editor saves through
            // OnChanged and closes through OnClose, both of which land back in this component.
            if (isOpen)
            {
                builder.OpenElement(94, "div");
                builder.AddAttribute(95, "class", "cue-popup-backdrop");
                builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _openCue = null; }));
                builder.CloseElement();
                builder.OpenComponent<CueEditor>(98);
                builder.AddComponentParameter(99, "Song", Song);
                builder.AddComponentParameter(100, "Part", part);
                builder.AddComponentParameter(101, "Musician", musician);
                builder.AddComponentParameter(102, "OnChanged", EventCallback.Factory.Create(this, Saved));
                builder.AddComponentParameter(103, "OnClose", EventCallback.Factory.Create(this, () => { _openCue = null; }));
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        BuildMenuCell(builder, part);

        builder.CloseElement();
    }

    private void BuildStartCell(RenderTreeBuilder builder, SongPart part)
    {
        builder.OpenElement(55, "span");
        builder.AddAttribute(56, "class", "cue-grid-start");

        builder.OpenElement(57, "input");
        // The text comes from SongTime.Clock. An unplaced part shows an empty box, its not-placed
        // class and the longer tooltip.
        builder.AddAttribute(58, "value", part.StartSeconds is { } start ? SongTime.Clock(start) : "");
        builder.AddAttribute(59, "placeholder", "not placed");
        builder.AddAttribute(60, "class", part.StartSeconds is null ? "not-placed" : "");
        builder.AddAttribute(61, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetPartStart(part, e)));
        builder.AddAttribute(62, "title", part.StartSeconds is null
            ? "Not placed: this part never goes live by itself. Type a time, e.g. 1:23.5"
            : "Start time, e.g. 1:23.5");
        builder.CloseElement();

        builder.OpenElement(64, "button");
        builder.AddAttribute(65, "class", "btn-icon");
        builder.AddAttribute(66, "title", "Start here: the current play position");
        builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPartStartHere(part)));
        builder.AddMarkupContent(68, "<i class=\"bi bi-pin\"></i>");
        builder.CloseElement();

        builder.OpenElement(70, "button");
        builder.AddAttribute(71, "class", "btn-icon");
        builder.AddAttribute(72, "title", "Listen from this part");
        // The listen button stays disabled when auditioning is off or the part has no start, so it
        // only asks for playback from a placed time.
        builder.AddAttribute(73, "disabled", !CanAudition || part.StartSeconds is null);
        builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnAudition.InvokeAsync(part.StartSeconds.GetValueOrDefault())));
        builder.AddMarkupContent(75, "<i class=\"bi bi-play-circle-fill\"></i>");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildMenuCell(RenderTreeBuilder builder, SongPart part)
    {
        builder.OpenElement(104, "div");
        builder.AddAttribute(105, "class", "cue-cell menu-cell");
        builder.OpenElement(106, "button");
        builder.AddAttribute(107, "class", "btn-icon");
        builder.AddAttribute(108, "title", "More: duplicate, delete");
        builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            // Clicking the same part's dots again closes its menu, and clicking another part's
            // dots moves the menu there.
            _menuPartId = _menuPartId == part.Id ? null : part.Id;
        }));
        builder.AddMarkupContent(110, "<i class=\"bi bi-three-dots\"></i>");
        builder.CloseElement();

        if (_menuPartId == part.Id)
        {
            builder.OpenElement(111, "div");
            builder.AddAttribute(112, "class", "cue-popup-backdrop");
            builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _menuPartId = null; }));
            builder.CloseElement();
            builder.OpenElement(115, "div");
            builder.AddAttribute(116, "class", "part-menu");
            builder.OpenElement(117, "button");
            builder.AddAttribute(118, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DuplicatePart(part)));
            builder.AddMarkupContent(119, "<i class=\"bi bi-copy\"></i> Duplicate");
            builder.CloseElement();
            builder.OpenElement(121, "button");
            builder.AddAttribute(122, "class", "danger");
            builder.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeletePartAsync(part)));
            builder.AddMarkupContent(124, "<i class=\"bi bi-trash\"></i> Delete");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    // Another song is shown, so the menu and any open cue editor must not survive that.
    protected override void OnParametersSet()
    {
        // This runs on every parameter update, including parent re-renders after a save. Comparing
        // ids keeps popups open while the same song is edited.
        if (_shownSongId == Song.Id) return;
        _shownSongId = Song.Id;
        _openCue = null;
        _menuPartId = null;
        _draggedPart = null;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focus waits until after render because the new part's input exists only then. Without
        // Module the request stays pending until a later render supplies it.
        if (_focusPartId is not { } partId || Module is null) return;
        // Clearing before the call makes each request run once, even when the JS call fails.
        _focusPartId = null;
        try { await Module.InvokeVoidAsync("focusAndSelect", $"part-name-{partId}"); }
        catch (JSException) { }
    }

    /// <summary>
    /// For a timed song with 3 musicians this gives "minmax(120px, 1.3fr) 170px repeat(3, minmax(0,
    /// 1fr)) 36px". For an untimed song with none it gives "22px minmax(120px, 1.3fr) 36px".
    /// </summary>
    private static string GridColumns(bool timed, int musicianCount) =>
        (timed ? "minmax(120px, 1.3fr) 170px" : "22px minmax(120px, 1.3fr)")
        + (musicianCount > 0 ? $" repeat({musicianCount}, minmax(0, 1fr))" : "")
        + " 36px";

    /// <summary>
    /// Order equals the current count, so the new part starts last. For timed songs the first part
    /// always starts at 0, and later parts take the play position rounded to a tenth, so 83.46
    /// becomes 83.5.
    /// </summary>
    public Task AddPartAsync()
    {
        var part = new SongPart { Order = Song.Parts.Count };
        // Timed songs add at the play position: that is how a cue list is built.
        if (Song.IsBuiltIn) part.StartSeconds = Song.Parts.Count == 0 ? 0 : Math.Round(ShownPosition, 1);
        Song.Parts.Add(part);
        Song.OrderPartsByStart();
        _focusPartId = part.Id;
        // This queues a render of this component so the new row and its pending focus appear, even
        // when the call does not come from this component's own event handlers.
        StateHasChanged();
        return Saved();
    }

    private Task DuplicatePart(SongPart part)
    {
        _menuPartId = null;
        // The copy is placed last and gets focus, just like a new part.
        var copy = SetlistCloner.DuplicatePart(part);
        copy.Order = Song.Parts.Count;
        if (Song.IsBuiltIn) copy.StartSeconds = null;   // the copy starts out not placed
        Song.Parts.Add(copy);
        Song.OrderPartsByStart();
        _focusPartId = copy.Id;
        return Saved();
    }

    private async Task DeletePartAsync(SongPart part)
    {
        _menuPartId = null;
        // The confirm text names the part when it has a name, and otherwise says "this part".
        var label = string.IsNullOrWhiteSpace(part.Name) ? "this part" : $"the \"{part.Name}\" part";
        if (!await Confirm.ConfirmAsync("Delete part", $"Delete {label} and its cues? This can't be undone.", "Delete")) return;
        Song.Parts.Remove(part);
        var order = 0;
        // After removal, Order is renumbered from 0 to close the gap: orders 0, 1, 2 with 1
        // deleted become 0, 1.
        foreach (var p in Song.Parts.OrderBy(p => p.Order)) p.Order = order++;
        await Saved();
    }

    private Task DropPart(SongPart target)
    {
        // Drag state is cleared before any early return, so no row keeps the dragging class after
        // a drop.
        var dragged = _draggedPart;
        _draggedPart = null;
        // A timed song has no manual order: it is the song's own timeline.
        if (Song.IsBuiltIn || dragged is null || dragged == target) return Task.CompletedTask;
        // Reorder gets a getter and setter for Order so it can rewrite positions in Song.Parts.
        OrderingHelper.Reorder(Song.Parts, dragged, target, p => p.Order, (p, i) => p.Order = i);
        return Saved();
    }

    private Task SetPartStart(SongPart part, ChangeEventArgs e)
    {
        // Null or whitespace input becomes an empty string here.
        var value = e.Value?.ToString()?.Trim();
        // Empty clears the time: the part is then not placed and never goes live by itself.
        part.StartSeconds = string.IsNullOrEmpty(value) ? null : SongTime.ParseClock(value) ?? part.StartSeconds;
        Song.OrderPartsByStart();
        return Saved();
    }

    private Task SetPartStartHere(SongPart part)
    {
        // The pin button uses the same rounding as AddPartAsync but works on an existing part,
        // including one that is not placed yet.
        part.StartSeconds = Math.Round(ShownPosition, 1);
        Song.OrderPartsByStart();
        return Saved();
    }
}
