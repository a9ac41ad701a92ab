/*
 * Renders the setlists page inside a license gate. It lists each setlist in the shared store with
 * an inline rename box, song count and total time, and buttons to make it live, edit, duplicate,
 * print or delete it. The render tree is built by hand: BuildRenderTree passes RenderPage to the
 * gate as its child content, and each row's handlers capture that row's setlist object. Every
 * handler changes Store.Current in place and then calls PersistChange, which notifies the store
 * and updates the save-status text. Adding a setlist navigates straight to its editor.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using StageCueLive.Server.Services;
using StageCueLive.Server.Shared;
using StageCueLive.Server.UI;
using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Pages;

[Route("/setlists")]
public class Setlists : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ConfirmDialogService Confirm { get; set; } = null!;
    /// <summary>
    /// Store.Current is read again on every render and mutated directly by every handler here.
    /// </summary>
    [Inject] private IAppDataStore Store { get; set; } = null!;

    /// <summary>
    /// Text of the header's save-status span; it stays empty until the first change on this page.
    /// </summary>
    string _saveStatus = "";
    /// <summary>
    /// Goes up by one on each save and keys the status span, so each save yields a new key value.
    /// </summary>
    int _saveVersion;

    /// <summary>
    /// The page content is rendered only as the gate's ChildContent, so whether it shows is up to
    /// LicenseGate.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<LicenseGate>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)RenderPage);
        builder.CloseComponent();
    }

    void RenderPage(RenderTreeBuilder builder)
    {
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "page-shell");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-header");
        builder.AddMarkupContent(6, "<h2><i class=\"bi bi-music-note-list\"></i> Setlists</h2>\n            ");
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "save-status");
        // A changed key makes the diff drop the old span and insert a fresh one instead of
        // patching its text.
        builder.SetKey(_saveVersion);
        builder.AddContent(9, _saveStatus);
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n            ");
        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "class", "btn-primary");
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddSetlist));
        builder.AddMarkupContent(14, "<i class=\"bi bi-plus-lg\"></i> Add Setlist");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n\n        ");

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "setlist-table");
        // The column header row appears only when there is at least one setlist; the empty-state
        // text further down covers the opposite case.
        if (Store.Current.Setlists.Any())
        {
            builder.AddMarkupContent(18, "<div class=\"setlist-table-header\"><span>Name</span>\n                    <span>Songs</span>\n                    <span>Total time</span>\n                    <span></span></div>");
        }

        foreach (var setlist in Store.Current.Setlists)
        {
            var isActive = setlist.Id == Store.Current.ActiveSetlistId;

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "setlist-table-row " + (isActive ? "active" : ""));

            builder.OpenElement(21, "input");
            builder.AddAttribute(22, "class", "setlist-name-input");
            builder.AddAttribute(23, "placeholder", "Setlist name");
            builder.AddAttribute(24, "value", BindConverter.FormatValue(setlist.Name));
            // Fires on change, when the input loses focus or Enter is pressed, not on every
            // keystroke; it writes the new name into the setlist object and persists it.
            builder.AddAttribute(25, "onchange", EventCallback.Factory.CreateBinder<string>(this, value =>
            {
                setlist.Name = value;
                PersistChange();
            }, setlist.Name));
            // Tells the renderer that this onchange handler updates "value", so the rendered value
            // stays in step with the DOM after the edit.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(26, "\n                    ");

            builder.OpenElement(27, "span");
            builder.AddAttribute(28, "class", "setlist-song-count");
            builder.AddContent(29, setlist.SongCount);
            builder.CloseElement();
            builder.AddMarkupContent(30, "\n                    ");

            builder.OpenElement(31, "span");
            builder.AddAttribute(32, "class", "setlist-total-time");
            builder.AddContent(33, TimeFormat.MinutesSeconds(setlist.TotalDurationSeconds));
            builder.CloseElement();
            builder.AddMarkupContent(34, "\n                    ");

            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "setlist-row-actions");
            // The live setlist shows a badge instead of the "Make live" button, so it can't be
            // made live again.
            if (setlist.Id == Store.Current.ActiveSetlistId)
            {
                builder.AddMarkupContent(37, "<span class=\"active-badge\"><i class=\"bi bi-broadcast\"></i> Live</span>");
            }
            else
            {
                builder.OpenElement(38, "button");
                builder.AddAttribute(39, "class", "btn-secondary");
                // Each foreach iteration has its own setlist variable, so each row's lambdas act
                // on that row's setlist.
                builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MakeActive(setlist)));
                builder.AddContent(41, "Make live");
                builder.CloseElement();
            }

            builder.OpenElement(42, "button");
            builder.AddAttribute(43, "class", "btn-secondary");
            builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditSetlist(setlist)));
            builder.AddMarkupContent(45, "<i class=\"bi bi-pencil-square\"></i> Edit songs\n                        ");
            builder.CloseElement();
            builder.AddMarkupContent(46, "\n                        ");

            builder.OpenElement(47, "button");
            builder.AddAttribute(48, "class", "btn-secondary");
            builder.AddAttribute(49, "title", "Duplicate setlist");
            builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DuplicateSetlist(setlist)));
            builder.AddMarkupContent(51, "<i class=\"bi bi-copy\"></i> Duplicate\n                        ");
            builder.CloseElement();
            builder.AddMarkupContent(52, "\n                        ");

            // A plain link rather than a handler, so printing is a navigation to the setlist's
            // print route.
            builder.OpenElement(53, "a");
            builder.AddAttribute(54, "class", "btn-secondary");
            builder.AddAttribute(55, "href", $"/setlists/{setlist.Id}/print");
            builder.AddAttribute(56, "title", "Print the setlist, or save it as a PDF");
            builder.AddMarkupContent(57, "<i class=\"bi bi-printer\"></i> Print\n                        ");
            builder.CloseElement();
            builder.AddMarkupContent(58, "\n                        ");

            builder.OpenElement(59, "button");
            builder.AddAttribute(60, "class", "btn-icon");
            builder.AddAttribute(61, "title", "Delete setlist");
            builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteSetlistAsync(setlist)));
            builder.AddMarkupContent(63, "<i class=\"bi bi-trash\"></i>");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        if (!Store.Current.Setlists.Any())
        {
            builder.AddMarkupContent(64, "<p class=\"empty-state\">No setlists yet. Add your first one.</p>");
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    void AddSetlist()
    {
        // The setlist is added and persisted before the navigation, so it is already in the store
        // when its editor URL opens.
        var setlist = new Setlist { Name = "New Setlist" };
        Store.Current.Setlists.Add(setlist);
        PersistChange();
        EditSetlist(setlist);
    }

    void MakeActive(Setlist setlist)
    {
        Store.Current.ActiveSetlistId = setlist.Id;
        // Picks the song with the lowest Order and, from it, the part with the lowest Order; with
        // songs of Order 2 and 1, the Order 1 song is chosen. For a setlist with no songs, both
        // ids passed to TriggerSong are null.
        var first = setlist.Songs.OrderBy(s => s.Order).FirstOrDefault();
        Store.Current.TriggerSong(first?.Id, first?.Parts.OrderBy(p => p.Order).FirstOrDefault()?.Id);
        PersistChange();
    }

    void DuplicateSetlist(Setlist setlist)
    {
        // The copy is appended at the end of the list and is not made live.
        Store.Current.Setlists.Add(SetlistCloner.CloneSetlist(setlist));
        PersistChange();
    }

    void EditSetlist(Setlist setlist) => Nav.NavigateTo($"/setlists/{setlist.Id}");

    async Task DeleteSetlistAsync(Setlist setlist)
    {
        // Nothing changes until the user confirms; a cancel returns before anything is removed.
        var confirmed = await Confirm.ConfirmAsync("Delete setlist",
            $"""Delete "{setlist.Name}" and all its songs? This can't be undone.""");
        if (!confirmed) return;

        Store.Current.Setlists.Remove(setlist);
        // If the live setlist is deleted, the active id and every current and browsing song or
        // part pointer are cleared, so none of them points into the removed setlist.
        if (Store.Current.ActiveSetlistId == setlist.Id)
        {
            Store.Current.ActiveSetlistId = null;
            Store.Current.CurrentSongId = null;
            Store.Current.CurrentPartId = null;
            Store.Current.BrowsingSongId = null;
            Store.Current.BrowsingPartId = null;
        }
        PersistChange();
    }

    /// <summary>
    /// Needs no StateHasChanged call: each caller runs from an EventCallback bound to this
    /// component, and the component re-renders after the handler finishes.
    /// </summary>
    void PersistChange()
    {
        Store.NotifyChanged();
        // Uses local time, giving text such as "Saved 14:05:09".
        _saveStatus = $"Saved {DateTime.Now:HH:mm:ss}";
        _saveVersion++;
    }
}
