using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using StageCueLive.Server.Services;
using StageCueLive.Server.Services.Audio;
using StageCueLive.Server.UI;
using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Shared.Dashboard;

/// <summary>The list of a song's parts on the dashboard, in their order. Each row shows the part's
/// name, its start time on the built-in song, and an icon for each musician with an action in it.
/// Clicking a row makes that part the current or browsed one.</summary>
public class DashboardParts : ComponentBase
{
    [Parameter, EditorRequired] public Song Song { get; set; } = null!;

    /// <summary>The song being browsed, if any: picking a part on it sets the browsing part.</summary>
    [Parameter] public Song? BrowsedSong { get; set; }

    [Inject] private BuiltInPlaybackService BuiltIn { get; set; } = null!;
    [Inject] private IAppDataStore Store { get; set; } = null!;

    /// <summary>The row to light up as "active": on the current song, its current part; otherwise
    /// the browsing part.</summary>
    private Guid? HighlightedPartId => Song.Id == Store.Current.CurrentSongId
        ? Store.Current.CurrentPartId
        : Store.Current.BrowsingPartId;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<div class=\"panel-label marker-list-label\"><i class=\"bi bi-list-task\"></i> Parts in the song</div>\n");
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "marker-list " + (Song.IsBuiltIn ? "with-mixer" : ""));

        // Rows follow the parts' Order value, not their place in the list.
        foreach (var part in Song.Parts.OrderBy(p => p.Order))
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "marker-row " + (part.Id == HighlightedPartId ? "active" : ""));
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetCurrentPart(part)));

            builder.OpenElement(6, "i");
            builder.AddAttribute(7, "class", "bi " + (part.Id == HighlightedPartId ? "bi-play-circle-fill" : "bi-circle"));
            builder.CloseElement();
            builder.AddMarkupContent(8, " ");

            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "marker-name");
            builder.AddContent(11, SongDisplay.PartName(part));
            builder.CloseElement();

            // Start times appear only for built-in songs, and only for parts that have a start.
            if (Song.IsBuiltIn && part.StartSeconds is double start)
            {
                builder.OpenElement(12, "span");
                builder.AddAttribute(13, "class", "marker-time");
                builder.AddAttribute(14, "title", "Where this part starts in the song's audio");
                builder.AddContent(15, TimeFormat.MinutesSeconds((int)start));
                builder.CloseElement();
            }

            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "marker-role-icons");
            foreach (var action in part.MusicianActions)
            {
                // An action whose musician is no longer in the store gets no icon.
                var musician = Store.Current.Musicians.FirstOrDefault(m => m.Id == action.MusicianId);
                if (musician != null)
                {
                    builder.OpenElement(18, "i");
                    builder.AddAttribute(19, "class", "bi " + RoleDisplay.Icon(musician.Role));
                    builder.AddAttribute(20, "style", "color: " + RoleDisplay.Color(musician.Role));
                    builder.AddAttribute(21, "title", musician.Name);
                    builder.CloseElement();
                }
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        // The empty-state note is added inside the list element, after the loop that added no
        // rows.
        if (!Song.Parts.Any())
            builder.AddMarkupContent(22, "<p class=\"empty-state\">No parts/markers defined for this song yet.</p>");

        builder.CloseElement();
    }

    /// <summary>Makes <paramref name="part"/> the browsing part when this is the browsed song, and the
    /// current part when this is the current song, where it also seeks the built-in audio to it.</summary>
    private void SetCurrentPart(SongPart part)
    {
        // Both checks run on their own: a song that is both browsed and current sets the browsing
        // part and the current part, and seeks.
        if (Song.Id == BrowsedSong?.Id)
            Store.Current.BrowsingPartId = part.Id;

        if (Song.Id == Store.Current.CurrentSongId)
        {
            Store.Current.CurrentPartId = part.Id;
            BuiltIn.SeekToPartIfLive(Song.Id, part);
        }

        // The store is notified once, after every change made, and also when this song is neither
        // browsed nor current and nothing changed.
        Store.NotifyChanged();
    }
}
