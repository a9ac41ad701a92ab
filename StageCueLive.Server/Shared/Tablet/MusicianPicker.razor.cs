/*
 * Shows each musician in the store's current data as a button and passes the chosen musician's Id
 * to the parent through OnSelect, leaving the parent to decide what a selection means. The roster
 * is read from Store.Current during each render, and there is no change subscription. Roster edits
 * therefore appear only when this component re-renders for some other reason.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using StageCueLive.Server.Services;
using StageCueLive.Server.UI;
using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Shared.Tablet;

/// <summary>Pick-from-the-roster screen shown when the tablet doesn't know who it is. Reads the
/// roster from <see cref="IAppDataStore"/> on every render.</summary>
public sealed class MusicianPicker : ComponentBase
{
    [Inject] private IAppDataStore Store { get; set; } = null!;
    [Parameter] public EventCallback<Guid> OnSelect { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "client-picker-shell");
        builder.AddMarkupContent(2, "<h1 class=\"client-picker-title\">Who are you?</h1>");

        // An empty roster shows a hint instead of the list container, so the user is never left
        // with a blank area.
        if (!Store.Current.Musicians.Any())
        {
            builder.AddMarkupContent(3, "<p class=\"empty-state\">No musicians in the roster yet. Ask whoever's running the show to add one in Musicians.</p>");
        }
        else
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "client-picker-list");
            foreach (Musician musician in Store.Current.Musicians)
            {
                // A single role colour drives both the button's left border and its icon, keeping
                // the two matched.
                var color = RoleDisplay.Color(musician.Role);
                builder.OpenElement(6, "button");
                builder.AddAttribute(7, "class", "client-picker-item");
                builder.AddAttribute(8, "style", "border-left-color: " + color);
                // Each foreach iteration has its own musician variable, so every button's lambda
                // passes its own row's Id rather than the last musician's.
                builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSelect.InvokeAsync(musician.Id)));

                builder.OpenElement(10, "i");
                builder.AddAttribute(11, "class", "bi " + RoleDisplay.Icon(musician.Role));
                builder.AddAttribute(12, "style", "color: " + color);
                builder.CloseElement();
                builder.AddMarkupContent(13, " ");

                builder.OpenElement(14, "span");
                builder.AddAttribute(15, "class", "client-picker-name");
                builder.AddContent(16, musician.Name);
                builder.CloseElement();
                builder.AddMarkupContent(17, " ");

                builder.OpenElement(18, "span");
                builder.AddAttribute(19, "class", "client-picker-role");
                builder.AddContent(20, musician.Role);
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
