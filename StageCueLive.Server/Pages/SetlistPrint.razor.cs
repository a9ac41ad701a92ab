/*
 * Renders a printable sheet for one setlist at /setlists/{guid}/print inside ClientLayout. A
 * toolbar holds a back link, a Stage/List style toggle, Key/Tempo/Time checkboxes, and a button
 * that opens the browser's print dialog through JS interop. Below it, the sheet lists songs not
 * flagged NotPrinted in ascending Order, with break rows shown differently. The toolbar's fields
 * are read during render, so each toggle or checkbox change redraws the sheet. In Stage style, the
 * title size comes from StageSizeMm and the number of printed rows.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using StageCueLive.Server.Services;
using StageCueLive.Server.UI;
using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Pages;

[Layout(typeof(Shared.ClientLayout))]
[Route("/setlists/{SetlistId:guid}/print")]
public class SetlistPrint : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IAppDataStore Store { get; set; } = default!;

    [Parameter]
    public Guid SetlistId { get; set; }

    private Setlist? PrintSetlist =>
        Store.Current.Setlists.FirstOrDefault(s => s.Id == SetlistId);

    /// <summary>
    /// Print options held only in this component. Stage style and Time are on by default, while Key
    /// and Tempo start off.
    /// </summary>
    private bool _stage = true;
    private bool _showKey;
    private bool _showBpm;
    private bool _showTime = true;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "print-shell");

        var setlist = PrintSetlist;
        if (setlist == null)
        {
            builder.AddMarkupContent(2, "<p class=\"empty-state\">\n        That setlist doesn't exist (maybe it was deleted).\n        <a href=\"/setlists\">Back to Setlists</a></p>");
        }
        else
        {
            // NotPrinted songs are dropped before sorting. Breaks stay in the list, so they are
            // counted as rows for StageSizeMm and rendered as break lines.
            var songs = setlist.Songs
                .Where(s => !s.NotPrinted)
                .OrderBy(s => s.Order)
                .ToList();
            // Songs without a duration add 0 to the total. Breaks are included, so a break that
            // has a duration adds to the total.
            var totalSeconds = songs.Sum(s => s.DurationSeconds ?? 0);

            RenderBar(builder, setlist);
            RenderSheet(builder, setlist, songs, totalSeconds);
        }

        builder.CloseElement();
    }

    private void RenderBar(RenderTreeBuilder builder, Setlist setlist)
    {
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "print-bar");

        builder.OpenElement(5, "a");
        builder.AddAttribute(6, "class", "btn-secondary");
        builder.AddAttribute(7, "href", $"/setlists/{setlist.Id}");
        builder.AddMarkupContent(8, "<i class=\"bi bi-arrow-left\"></i> Back");
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n        ");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "print-style");
        builder.AddAttribute(12, "role", "group");
        builder.AddAttribute(13, "aria-label", "Style");

        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "type", "button");
        // The "on" class marks whichever style button matches _stage.
        builder.AddAttribute(16, "class", _stage ? "on" : "");
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _stage = true));
        builder.AddAttribute(18, "title", "Big numbered titles, sized to fit one page: for on the floor");
        builder.AddContent(19, "Stage");
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n            ");

        builder.OpenElement(21, "button");
        builder.AddAttribute(22, "type", "button");
        builder.AddAttribute(23, "class", !_stage ? "on" : "");
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _stage = false));
        builder.AddAttribute(25, "title", "A list with the details and the total time");
        builder.AddContent(26, "List");
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(27, "\n        ");

        builder.OpenElement(28, "label");
        builder.AddAttribute(29, "class", "print-option");
        builder.OpenElement(30, "input");
        builder.AddAttribute(31, "type", "checkbox");
        builder.AddAttribute(32, "checked", BindConverter.FormatValue(_showKey));
        // CreateBinder writes the new checked state back to the field on change.
        // SetUpdatesAttributeName("checked") tells the renderer that the browser itself updates
        // that attribute.
        builder.AddAttribute(33, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _showKey = value, _showKey));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(34, " Key");
        builder.CloseElement();
        builder.AddMarkupContent(35, "\n        ");

        builder.OpenElement(36, "label");
        builder.AddAttribute(37, "class", "print-option");
        builder.OpenElement(38, "input");
        builder.AddAttribute(39, "type", "checkbox");
        builder.AddAttribute(40, "checked", BindConverter.FormatValue(_showBpm));
        builder.AddAttribute(41, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _showBpm = value, _showBpm));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(42, " Tempo");
        builder.CloseElement();
        builder.AddMarkupContent(43, "\n        ");

        builder.OpenElement(44, "label");
        builder.AddAttribute(45, "class", "print-option");
        builder.OpenElement(46, "input");
        builder.AddAttribute(47, "type", "checkbox");
        builder.AddAttribute(48, "checked", BindConverter.FormatValue(_showTime));
        builder.AddAttribute(49, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _showTime = value, _showTime));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(50, " Time");
        builder.CloseElement();
        builder.AddMarkupContent(51, "\n        ");

        builder.OpenElement(52, "button");
        builder.AddAttribute(53, "class", "btn-primary print-go");
        builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrintAsync));
        builder.AddMarkupContent(55, "<i class=\"bi bi-printer\"></i> Print / Save as PDF");
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(56, "\n    ");
        // Printing goes through the browser's own dialog, which is why saving a PDF is done by
        // choosing a PDF printer there.
        builder.AddMarkupContent(57, "<p class=\"print-hint\">To save a PDF, choose \"Save as PDF\" (or \"Microsoft Print to PDF\") as the printer in the print dialog.</p>");
    }

    private void RenderSheet(RenderTreeBuilder builder, Setlist setlist, List<Song> songs, int totalSeconds)
    {
        builder.OpenElement(58, "div");
        builder.AddAttribute(59, "class", "print-sheet " + (_stage ? "stage" : "list"));
        // In List style the style value is null, and Blazor leaves out an attribute whose value is
        // null. InvariantCulture keeps the decimal point as ".", giving "7.9mm" rather than
        // "7,9mm".
        builder.AddAttribute(60, "style", _stage
            ? "--stage-size: " + StageSizeMm(songs.Count).ToString(CultureInfo.InvariantCulture) + "mm"
            : null);

        builder.OpenElement(61, "header");
        builder.AddAttribute(62, "class", "print-header");
        builder.OpenElement(63, "h1");
        builder.AddContent(64, setlist.Name);
        builder.CloseElement();
        // The summary always appears in List style, but in Stage style only when Time is ticked.
        if (!_stage || _showTime)
        {
            builder.OpenElement(65, "span");
            builder.AddAttribute(66, "class", "print-summary");
            // Break rows are not counted. For example, 10 printed rows with 2 breaks show "8
            // songs". The time is appended only when the total is above 0.
            builder.AddContent(67, songs.Count(s => !s.IsBreak));
            builder.AddContent(68, " songs");
            builder.AddContent(69, totalSeconds > 0 ? " · " + TimeFormat.MinutesSeconds(totalSeconds) : "");
            builder.CloseElement();
        }
        builder.CloseElement();

        // Also reached when every song in the setlist is marked NotPrinted.
        if (songs.Count == 0)
        {
            builder.AddMarkupContent(70, "<p>This setlist has no songs yet.</p>");
        }
        else
        {
            builder.OpenElement(71, "ol");
            builder.AddAttribute(72, "class", "print-songs");
            foreach (var song in songs)
            {
                // Breaks get only a title (default "Break"), with no segue mark or details, and
                // skip the rest of the loop body.
                if (song.IsBreak)
                {
                    builder.OpenElement(73, "li");
                    builder.AddAttribute(74, "class", "print-break");
                    builder.OpenElement(75, "span");
                    builder.AddContent(76, string.IsNullOrWhiteSpace(song.Title) ? "Break" : song.Title);
                    builder.CloseElement();
                    builder.CloseElement();
                    continue;
                }

                var details = Details(song);
                builder.OpenElement(77, "li");

                builder.OpenElement(78, "span");
                builder.AddAttribute(79, "class", "print-title");
                builder.AddContent(80, string.IsNullOrWhiteSpace(song.Title) ? "New Song" : song.Title);
                builder.CloseElement();

                var playback = song.Playback;
                if (playback != null && playback.Segue)
                {
                    builder.OpenElement(81, "span");
                    builder.AddAttribute(82, "class", "print-segue");
                    builder.AddAttribute(83, "title", "Goes on into the next song");
                    builder.AddMarkupContent(84, "→");
                    // A gap of 2.5 shows "→ 2.5 s". A gap of 0 or less shows only the arrow.
                    builder.AddContent(85, playback.SegueGapSeconds > 0 ? " " + Seconds(playback.SegueGapSeconds) + " s" : "");
                    builder.CloseElement();
                }

                // The details span is omitted entirely when no ticked option has a value for this
                // song.
                if (details.Length > 0)
                {
                    builder.OpenElement(86, "span");
                    builder.AddAttribute(87, "class", "print-details");
                    builder.AddContent(88, details);
                    builder.CloseElement();
                }

                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Joins the ticked fields that have values, always in the order key, tempo, time. For example,
    /// with Key and Time ticked, Key "D" and 215 seconds give "D · " followed by
    /// TimeFormat.MinutesSeconds(215).
    /// </summary>
    private string Details(Song song)
    {
        var parts = new List<string>();
        if (_showKey && !string.IsNullOrWhiteSpace(song.Key))
            parts.Add(song.Key!);
        if (_showBpm && song.Bpm is { } bpm)
            parts.Add($"{bpm} bpm");
        if (_showTime && song.DurationSeconds is { } seconds)
            parts.Add(TimeFormat.MinutesSeconds(seconds));
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Divides 230 mm by the row count and by 1.45, clamps the result to 5.5–14 mm, and rounds it
    /// to one decimal. 10 rows give 15.86, clamped to 14. 15 rows give 10.6, and 20 rows give 7.9.
    /// 40 rows give 3.97, raised to 5.5. A count of 0 or less returns 14 directly, which also
    /// avoids dividing by zero.
    /// </summary>
    public static double StageSizeMm(int songCount)
    {
        if (songCount <= 0) return 14;
        var printableHeight = 230.0;
        var fitted = printableHeight / songCount / 1.45;
        return Math.Round(Math.Clamp(fitted, 5.5, 14), 1);
    }

    private static string Seconds(double seconds) =>
        seconds.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Calls the browser's window.print through JS interop, which opens the print dialog for the
    /// current page.
    /// </summary>
    private async Task PrintAsync() => await JS.InvokeVoidAsync("print");
}
