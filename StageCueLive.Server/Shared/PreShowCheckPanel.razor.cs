/*
 * Shows a header chip summarising the worst result of PreShowCheckService.Run and, when it is
 * clicked, a popup listing the check items grouped by area. The report is fetched in
 * OnInitialized. It is then replaced by a timer every three seconds, and again whenever the popup
 * opens or "Check again" is pressed. Rendering reads only the _report field, so each run swaps the
 * whole view at once. Timer ticks arrive on a thread-pool thread, so they go through InvokeAsync
 * before touching state. Dispose stops the timer when the component is removed.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using StageCueLive.Server.Services;

namespace StageCueLive.Server.Shared;

/// <summary>
/// The live header's summary chip + popup for <see cref="PreShowCheckService"/> - re-checks every
/// few seconds (a console can be opened or muted at any time once you're already standing here) and
/// on demand.
/// </summary>
public sealed class PreShowCheckPanel : ComponentBase, IDisposable
{
    [Inject] private PreShowCheckService Check { get; set; } = null!;

    /// <summary>
    /// This is an empty placeholder so the field is never null; OnInitialized replaces it before
    /// the first render.
    /// </summary>
    private PreShowReport _report = new([]);
    private bool _open;
    /// <summary>
    /// The timer is null until OnInitialized starts it, which is why Dispose checks for null before
    /// disposing it.
    /// </summary>
    private Timer? _timer;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers mark source positions for Blazor's diffing, so the numbers inside
        // the loops repeat on every pass by design; any new element needs its own number in
        // increasing order.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "preshow");

        builder.OpenElement(2, "button");
        // The chip's colour class follows the worst severity, so a report whose worst item is a
        // Warning gets the class preshow-warning.
        builder.AddAttribute(3, "class", "preshow-chip preshow-" + _report.Worst.ToString().ToLowerInvariant());
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        builder.AddAttribute(5, "title", "Pre-show check: everything the live setlist needs");
        builder.OpenElement(6, "i");
        builder.AddAttribute(7, "class", "bi " + Icon(_report.Worst));
        builder.CloseElement();
        builder.AddMarkupContent(8, " ");
        builder.AddContent(9, Summary);
        builder.CloseElement();

        if (_open)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "cue-popup-backdrop");
            // Clicking the backdrop outside the panel closes it, and the event callback re-renders
            // afterwards, so no StateHasChanged call is needed here.
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _open = false; }));
            builder.CloseElement();
            builder.AddMarkupContent(13, " ");

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "preshow-panel");
            builder.AddAttribute(16, "role", "dialog");
            builder.AddAttribute(17, "aria-label", "Pre-show check");

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "preshow-panel-header");
            builder.AddMarkupContent(20, "<span class=\"preshow-panel-title\">Ready for the show?</span> ");
            builder.OpenElement(21, "button");
            builder.AddAttribute(22, "class", "btn-secondary");
            builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Refresh));
            builder.AddMarkupContent(24, "<i class=\"bi bi-arrow-repeat\"></i> Check again");
            builder.CloseElement();
            builder.AddMarkupContent(25, " ");
            builder.OpenElement(26, "button");
            builder.AddAttribute(27, "class", "btn-icon");
            builder.AddAttribute(28, "title", "Close");
            builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _open = false; }));
            builder.AddMarkupContent(30, "<i class=\"bi bi-x-lg\"></i>");
            builder.CloseElement();
            builder.CloseElement();

            // GroupBy keeps the areas in the order they first appear in Items, and within each
            // area the items are sorted by descending Severity.
            foreach (var area in _report.Items.GroupBy(i => i.Area))
            {
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "preshow-area");
                builder.AddContent(33, area.Key);
                builder.CloseElement();

                foreach (var item in area.OrderByDescending(i => i.Severity))
                {
                    builder.OpenElement(34, "div");
                    builder.AddAttribute(35, "class", "preshow-item preshow-" + item.Severity.ToString().ToLowerInvariant());
                    builder.OpenElement(36, "i");
                    builder.AddAttribute(37, "class", "bi " + Icon(item.Severity));
                    builder.CloseElement();
                    builder.AddMarkupContent(38, " ");
                    builder.OpenElement(39, "span");
                    builder.AddAttribute(40, "class", "preshow-message");
                    builder.AddContent(41, item.Message);
                    builder.CloseElement();
                    if (item.Link != null)
                    {
                        builder.OpenElement(42, "a");
                        builder.AddAttribute(43, "href", item.Link);
                        // Following a fix link also closes the popup, so it is not still open
                        // after the navigation.
                        builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _open = false; }));
                        builder.AddContent(45, item.LinkText ?? "Fix");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        _report = Check.Run();
        // The first tick comes after a 3 s delay and later ticks every 3 s; InvokeAsync moves each
        // refresh onto the component's dispatcher, where changing state and calling
        // StateHasChanged are allowed.
        _timer = new Timer(_ =>
        {
            _ = InvokeAsync(Refresh);
        }, null, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3));
    }

    private void Refresh()
    {
        _report = Check.Run();
        // Timer-driven refreshes are not UI events, so without this call Blazor would not
        // re-render after the report changes.
        StateHasChanged();
    }

    private void Toggle()
    {
        _open = !_open;
        // Re-check on open too, not just on the timer - otherwise the panel can show a state that's
        // already several seconds out of date the moment you click to look at it.
        if (_open) _report = Check.Run();
    }

    /// <summary>
    /// The summary counts only the worst tier: with 2 problems and 3 warnings the chip reads "2
    /// problems", and warnings are counted only when there are no problems.
    /// </summary>
    private string Summary => _report.Worst switch
    {
        CheckSeverity.Problem => _report.Problems == 1 ? "1 problem" : $"{_report.Problems} problems",
        CheckSeverity.Warning => _report.Warnings == 1 ? "1 warning" : $"{_report.Warnings} warnings",
        _ => "Ready for the show"
    };

    /// <summary>
    /// Any severity other than Problem or Warning falls through to the check-mark icon.
    /// </summary>
    private static string Icon(CheckSeverity severity) => severity switch
    {
        CheckSeverity.Problem => "bi-x-circle",
        CheckSeverity.Warning => "bi-exclamation-triangle-fill",
        _ => "bi-check-circle-fill"
    };

    public void Dispose()
    {
        // Stopping the timer here keeps later ticks from calling InvokeAsync and StateHasChanged
        // on a component that has already been removed.
        _timer?.Dispose();
    }
}
