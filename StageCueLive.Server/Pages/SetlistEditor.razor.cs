/*
 * Edits one setlist at /setlists/{guid}, with the whole page rendered inside LicenseGate. The
 * setlist is looked up by id in Store.Current on every access. Songs are listed in ascending Order
 * and numbered from 1. Adding, deleting and drag-and-drop reordering change the setlist's Songs
 * list and their Order values, then call PersistChange. PersistChange notifies the store and
 * refreshes the "Saved" status. Each handler checks the setlist again before changing it, because
 * it may be gone from the store by then.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using StageCueLive.Server.Services;
using StageCueLive.Server.Shared;
using StageCueLive.Shared;
using StageCueLive.Shared.Models;
using StageCueLive.Server.UI;

namespace StageCueLive.Server.Pages;

[Route("/setlists/{SetlistId:guid}")]
public class SetlistEditor : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ConfirmDialogService Confirm { get; set; } = default!;
    [Inject] private IAppDataStore Store { get; set; } = default!;

    [Parameter]
    public Guid SetlistId { get; set; }

    /// <summary>
    /// Not cached. If a setlist is removed from the store, the next render shows the not-found
    /// message and the handlers below get null.
    /// </summary>
    private Setlist? EditingSetlist =>
        Store.Current.Setlists.FirstOrDefault(s => s.Id == SetlistId);

    /// <summary>
    /// Song whose handle is being dragged. It is set on dragstart and cleared on dragend or drop.
    /// It is compared by reference to mark the dragged row with the "dragging" class.
    /// </summary>
    private Song? _draggedSong;

    private string _saveStatus = "";
    /// <summary>
    /// Incremented on every save and used as the key of the status span, so that span is replaced
    /// by a new element each time rather than updated in place, even when the text is unchanged.
    /// </summary>
    private int _saveVersion;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<LicenseGate>(0);
        // The page body is handed to LicenseGate as its ChildContent fragment instead of being
        // rendered directly.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)RenderPage);
        builder.CloseComponent();
    }

    private void RenderPage(RenderTreeBuilder builder)
    {
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "page-shell setlist-shell");

        var setlist = EditingSetlist;
        if (setlist == null)
        {
            builder.AddMarkupContent(4, "<p class=\"empty-state\">\n        That setlist doesn't exist (maybe it was deleted).\n        <a href=\"/setlists\">Back to Setlists</a></p>");
        }
        else
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "page-header");
            builder.AddMarkupContent(7, "<a class=\"back-link\" href=\"/setlists\" title=\"Back to Setlists\"><i class=\"bi bi-arrow-left\"></i></a>\n        ");

            builder.OpenElement(8, "h2");
            builder.AddMarkupContent(9, "<i class=\"bi bi-music-note-list\"></i> ");
            builder.AddContent(10, setlist.Name);
            builder.CloseElement();
            builder.AddMarkupContent(11, "\n        ");

            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "save-status");
            builder.SetKey(_saveVersion);
            builder.AddContent(14, _saveStatus);
            builder.CloseElement();
            builder.AddMarkupContent(15, "\n        ");

            builder.OpenElement(16, "a");
            builder.AddAttribute(17, "class", "btn-secondary");
            builder.AddAttribute(18, "href", $"/setlists/{setlist.Id}/print");
            builder.AddAttribute(19, "title", "Print the setlist, or save it as a PDF");
            builder.AddMarkupContent(20, "<i class=\"bi bi-printer\"></i> Print\n        ");
            builder.CloseElement();
            builder.AddMarkupContent(21, "\n        ");

            builder.OpenElement(22, "button");
            builder.AddAttribute(23, "class", "btn-primary");
            builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddSong));
            builder.AddMarkupContent(25, "<i class=\"bi bi-plus-lg\"></i> Add Song");
            builder.CloseElement();

            builder.CloseElement();

            if (!setlist.Songs.Any())
            {
                builder.AddMarkupContent(26, "<p class=\"empty-state\">No songs yet. Add your first one.</p>");
            }
            else
            {
                // Row numbers count rows in display order (1, 2, 3…), not the stored Order values.
                // Gaps or duplicates in Order therefore never show up in the numbering.
                var number = 0;
                builder.OpenElement(27, "ol");
                builder.AddAttribute(28, "class", "setlist-songs");
                // OrderBy is a stable sort, so songs with equal Order keep their relative position
                // in the Songs list.
                foreach (var song in setlist.Songs.OrderBy(s => s.Order))
                    RenderSong(builder, song, ++number);
                builder.CloseElement();

                // Sequence numbers resume at 75 because RenderSong uses 29–74 for the row elements
                // emitted inside the loop. Each number must stay tied to one fixed builder call
                // for diffing to work.
                builder.OpenElement(75, "div");
                builder.AddAttribute(76, "class", "song-list-total-panel setlist-total");
                builder.AddMarkupContent(77, "<span class=\"total-time-label\">Total Time</span>\n            ");
                builder.OpenElement(78, "span");
                builder.AddAttribute(79, "class", "total-time-value");
                builder.AddContent(80, TimeFormat.MinutesSeconds(setlist.TotalDurationSeconds));
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    private void RenderSong(RenderTreeBuilder builder, Song song, int number)
    {
        builder.OpenElement(29, "li");
        builder.AddAttribute(30, "class", "setlist-song " + (_draggedSong == song ? "dragging" : ""));
        // The browser only allows a drop on an element whose dragover default is prevented.
        // Without this, the ondrop handler below would never fire.
        builder.AddEventPreventDefaultAttribute(31, "ondragover", true);
        builder.AddAttribute(32, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => DropSong(song)));
        builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(song)));
        builder.AddAttribute(34, "title", "Open this song: audio, parts and cues");
        // Keying each row by song id keeps its DOM element attached to the same song when rows
        // change position after a reorder.
        builder.SetKey(song.Id);

        builder.OpenElement(35, "span");
        builder.AddAttribute(36, "class", "drag-handle");
        // Only the handle is draggable. Dragging starts from it, while the rest of the row stays
        // clickable.
        builder.AddAttribute(37, "draggable", "true");
        builder.AddAttribute(38, "title", "Drag to change the order");
        builder.AddAttribute(39, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, () => _draggedSong = song));
        builder.AddAttribute(40, "ondragend", EventCallback.Factory.Create<DragEventArgs>(this, () => _draggedSong = null));
        // Stops a click on the handle from reaching the row's onclick, which would navigate to the
        // song.
        builder.AddEventStopPropagationAttribute(41, "onclick", true);
        builder.AddMarkupContent(42, "⠿");
        builder.CloseElement();
        builder.AddMarkupContent(43, "\n                    ");

        builder.OpenElement(44, "span");
        builder.AddAttribute(45, "class", "setlist-song-number");
        builder.AddContent(46, number);
        builder.CloseElement();
        builder.AddMarkupContent(47, "\n                    ");

        builder.OpenElement(48, "span");
        builder.AddAttribute(49, "class", "setlist-song-title");
        builder.AddContent(50, string.IsNullOrWhiteSpace(song.Title) ? "New Song" : song.Title);

        var playback = song.Playback;
        // Example title for the segue gap: "0.##" drops trailing zeros, so 1.5 gives "after 1.5 s"
        // and 3 gives "after 3 s". A gap of 0 or less gives the no-gap text.
        if (playback != null && playback.Segue)
        {
            builder.OpenElement(51, "span");
            builder.AddAttribute(52, "class", "segue-mark");
            builder.AddAttribute(53, "title", playback.SegueGapSeconds > 0
                ? "Goes on into the next song after " + playback.SegueGapSeconds.ToString("0.##", CultureInfo.InvariantCulture) + " s"
                : "Goes on into the next song, without a gap");
            builder.AddMarkupContent(54, "<i class=\"bi bi-segue\"></i>");
            builder.CloseElement();
        }

        builder.OpenElement(55, "span");
        builder.AddAttribute(56, "class", "setlist-song-meta");
        builder.AddContent(57, string.Join(" · ", Meta(song)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(58, "\n                    ");

        builder.OpenElement(59, "span");
        // IsBuiltIn decides the class, the tooltip and the label together. For built-in songs the
        // label is the count of Playback.Tracks, for example "4 tracks".
        builder.AddAttribute(60, "class", "setlist-song-audio " + (song.IsBuiltIn ? "has-audio" : ""));
        builder.AddAttribute(61, "title", song.IsBuiltIn
            ? "Played by the built-in engine from its own stems"
            : "No audio: the Dashboard counts down from the song's time");
        builder.AddMarkupContent(62, "<i class=\"bi bi-soundwave\"></i>\n                        ");
        builder.AddContent(63, song.IsBuiltIn ? $"{song.Playback.Tracks.Count} tracks" : "no audio");
        builder.CloseElement();
        builder.AddMarkupContent(64, "\n                    ");

        builder.OpenElement(65, "span");
        builder.AddAttribute(66, "class", "setlist-song-time");
        // Songs without a DurationSeconds value show an en dash instead of a time.
        builder.AddContent(67, song.DurationSeconds is { } seconds ? TimeFormat.MinutesSeconds(seconds) : "–");
        builder.CloseElement();
        builder.AddMarkupContent(68, "\n                    ");

        builder.OpenElement(69, "button");
        builder.AddAttribute(70, "class", "btn-icon");
        builder.AddAttribute(71, "title", "Delete song");
        builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteSongAsync(song)));
        // Stops the delete click from also triggering the row's onclick, so deleting does not open
        // the song.
        builder.AddEventStopPropagationAttribute(73, "onclick", true);
        builder.AddMarkupContent(74, "<i class=\"bi bi-trash\"></i>");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the meta line lazily: the key if it is not blank, the tempo if set, and always the
    /// part count with a singular form. For example, Key "Am", Bpm 120 and 3 parts give "Am · 120
    /// bpm · 3 parts". With no key and no tempo and 1 part, it gives just "1 part".
    /// </summary>
    private static IEnumerable<string> Meta(Song song)
    {
        if (!string.IsNullOrWhiteSpace(song.Key)) yield return song.Key!;
        if (song.Bpm is { } bpm) yield return $"{bpm} bpm";
        yield return song.Parts.Count == 1 ? "1 part" : $"{song.Parts.Count} parts";
    }

    /// <summary>
    /// Uses the route's SetlistId rather than the looked-up setlist, so it still works even if the
    /// lookup would return null.
    /// </summary>
    private void Open(Song song) => Nav.NavigateTo($"/setlists/{SetlistId}/songs/{song.Id}");

    /// <summary>
    /// Called after each change to the model. The status text uses the local clock as HH:mm:ss.
    /// Incrementing _saveVersion makes the status span re-key on the next render.
    /// </summary>
    private void PersistChange()
    {
        Store.NotifyChanged();
        _saveStatus = $"Saved {DateTime.Now:HH:mm:ss}";
        _saveVersion++;
    }

    private void AddSong()
    {
        if (EditingSetlist == null) return;

        // Order = current count puts the song last when orders run 0..n-1. For example, four songs
        // ordered 0–3 give the new song Order 4. The page then saves and goes straight to the new
        // song.
        var song = new Song
        {
            Order = EditingSetlist.Songs.Count,
        };

        EditingSetlist.Songs.Add(song);
        PersistChange();
        Open(song);
    }
    
    private async Task DeleteSongAsync(Song song)
    {
        var name = string.IsNullOrWhiteSpace(song.Title) ? "this song" : $"\"{song.Title}\"";
        if (!await Confirm.ConfirmAsync("Delete song", $"Delete {name} and all its parts? This can't be undone."))
            return;

        // Checked after the await because the setlist could have been removed while the dialog was
        // open.
        if (EditingSetlist == null) return;
        EditingSetlist.Songs.Remove(song);
        // Renumbers the remaining songs from 0 in their current order to close the gap left by the
        // removed song. For example, orders 0, 1, 2, 3 with song 1 removed become 0, 1, 2.
        int o = 0;
        foreach (var s in EditingSetlist.Songs.OrderBy(s => s.Order))
            s.Order = o++;
        PersistChange();
    }

    private void DropSong(Song target)
    {
        var dragged = _draggedSong;
        // Cleared before the checks, so the "dragging" highlight goes away even when the drop is
        // ignored.
        _draggedSong = null;
        // Ignores a drop with nothing dragged, a drop of a row onto itself, and a drop after the
        // setlist is gone.
        if (dragged == null || dragged == target || EditingSetlist == null)
            return;

        // OrderingHelper.Reorder is given a getter and a setter for Order. Where the dragged song
        // ends up relative to the target is decided by that helper.
        OrderingHelper.Reorder(
            EditingSetlist.Songs,
            dragged,
            target,
            s => s.Order,
            (s, i) => s.Order = i);

        PersistChange();
    }
}
