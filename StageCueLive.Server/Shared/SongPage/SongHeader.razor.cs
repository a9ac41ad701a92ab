/*
 * Renders the editable header of one song's page, writes each edit straight onto the Song
 * parameter and then raises OnSave so the parent persists it. The title, key, BPM and duration
 * inputs use Blazor binder callbacks, and the Print as select maps its three options onto the
 * NotPrinted and IsBreak flags. Committing a new title also moves or copies the song's PDF folders
 * through ISongPdfStorage. This relies on _pdfTitle, which OnParametersSet resets only when a song
 * with a different Id arrives. If that move fails with an IO or access error, the song is still
 * saved, but OnSave gets a status message instead of null.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using StageCueLive.Server.Services;
using StageCueLive.Server.UI;
using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Shared.SongPage;

public class SongHeader : ComponentBase
{
    /// <summary>
    /// Handlers below assign their values directly onto this instance before raising OnSave.
    /// </summary>
    [Parameter, EditorRequired] public Song Song { get; set; } = null!;
    /// <summary>
    /// Only used to build the back link's href.
    /// </summary>
    [Parameter] public Guid SetlistId { get; set; }

    /// <summary>Bumped by the parent when a song value arrives from down the

    /// wire, so the save status we own isn't shown for a save long past

    /// (the status element is keyed on it).</summary>

    [Parameter] public int SaveVersion { get; set; }

    /// <summary>
    /// Shown in the span at the end of the header, which is keyed on SaveVersion.
    /// </summary>
    [Parameter] public string SaveStatus { get; set; } = "";

    /// <summary>Raised after a change to a song value is saved locally; the

    /// parent saves the setlist.</summary>

    [Parameter] public EventCallback<string> OnSave { get; set; }

    [Inject] private ILogger<SongHeader> Logger { get; set; } = null!;

    [Inject] private ISongPdfStorage Pdfs { get; set; } = null!;

    [Inject] private IAppDataStore Store { get; set; } = null!;

    /// <summary>The title the "Song" textbox held when this song entered the

    /// editor (and after each rename is handled). Renaming the song from the

    /// textbox also brings its PDF folders along – see

    /// <c>TitleChanged</c>.</summary>

    private string? _pdfTitle;
    /// <summary>
    /// Id of the song that _pdfTitle was read for. It is null until the first OnParametersSet, so
    /// that first call always initializes _pdfTitle.
    /// </summary>
    private Guid? _pdfTitleOf;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page-header song-page-header");

        builder.OpenElement(2, "a");
        builder.AddAttribute(3, "class", "back-link");
        builder.AddAttribute(4, "href", "/setlists/" + SetlistId.ToString());
        builder.AddAttribute(5, "title", "Back to the setlist");
        builder.AddMarkupContent(6, "<i class=\"bi bi-arrow-left\"></i>");
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n    ");

        builder.OpenElement(8, "input");
        builder.AddAttribute(9, "class", "title-input");
        builder.AddAttribute(10, "placeholder", "Song title");
        builder.AddAttribute(11, "value", BindConverter.FormatValue(Song.Title));
        builder.AddAttribute(12, "onchange", EventCallback.Factory.CreateBinder(this,
            (string? value) =>
            {
                // Assigned even when blank. TitleChanged decides what a blank title means for the
                // PDF folders.
                Song.Title = value!;
                return TitleChanged();
            }, Song.Title));
        // Tells the renderer that the onchange handler updates value, so diffing keeps the DOM
        // textbox in step with the bound property.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n    ");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "field-group");
        builder.AddMarkupContent(16, "<label class=\"field-label\">Key</label>\n        ");
        builder.OpenElement(17, "input");
        builder.AddAttribute(18, "class", "key-input");
        builder.AddAttribute(19, "placeholder", "Key");
        builder.AddAttribute(20, "value", BindConverter.FormatValue(Song.Key));
        builder.AddAttribute(21, "onchange", EventCallback.Factory.CreateBinder(this,
            (string? value) =>
            {
                Song.Key = value!;
                return Saved();
            }, Song.Key));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n    ");

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "field-group");
        builder.AddMarkupContent(25, "<label class=\"field-label\">BPM</label>\n        ");
        builder.OpenElement(26, "input");
        builder.AddAttribute(27, "class", "bpm-input");
        builder.AddAttribute(28, "type", "number");
        builder.AddAttribute(29, "placeholder", "BPM");
        // Number inputs exchange values in invariant format, so formatting and parsing use
        // InvariantCulture rather than the server's culture.
        builder.AddAttribute(30, "value", BindConverter.FormatValue(Song.Bpm, CultureInfo.InvariantCulture));
        builder.AddAttribute(31, "onchange", EventCallback.Factory.CreateBinder(this,
            (int? value) =>
            {
                Song.Bpm = value;
                return Saved();
            }, Song.Bpm, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(32, "\n    ");

        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "field-group");
        builder.AddMarkupContent(35, "<label class=\"field-label\">Time</label>");
        // Built-in songs get a read-only span; other songs get an editable mm:ss input.
        if (Song.IsBuiltIn)
        {
            builder.OpenElement(36, "span");
            builder.AddAttribute(37, "class", "duration-from-audio");
            builder.AddAttribute(38, "title", "The length of this song's longest audio track (set automatically)");
            builder.AddContent(39, DurationText);
            builder.AddMarkupContent(40, " <i class=\"bi bi-soundwave\"></i>");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(41, "input");
            builder.AddAttribute(42, "class", "duration-input");
            builder.AddAttribute(43, "placeholder", "mm:ss");
            builder.AddAttribute(44, "title", "The Dashboard counts down from this. A song with audio takes its time from the audio.");
            builder.AddAttribute(45, "value", BindConverter.FormatValue(DurationText));
            builder.AddAttribute(46, "onchange", EventCallback.Factory.CreateBinder(this,
                (string? value) =>
                {
                    DurationText = value!;
                    return Saved();
                }, DurationText));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(47, "\n    ");

        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "field-group");
        builder.AddAttribute(50, "title", "How this shows on a printed setlist. Separator: not a song but a break or the end of the show, a line without a number. Not printed: left off, like the sound check.");
        builder.AddMarkupContent(51, "<label class=\"field-label\">Print as</label>\n        ");
        builder.OpenElement(52, "select");
        builder.AddAttribute(53, "class", "print-as-select");
        // The selected option comes from PrintAs, so it always reflects the song's flags.
        builder.AddAttribute(54, "value", PrintAs);
        builder.AddAttribute(55, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetPrintAs));
        builder.OpenElement(56, "option");
        builder.AddAttribute(57, "value", "song");
        builder.AddContent(58, "Song");
        builder.CloseElement();
        builder.AddMarkupContent(59, "\n            ");
        builder.OpenElement(60, "option");
        builder.AddAttribute(61, "value", "separator");
        builder.AddContent(62, "Separator");
        builder.CloseElement();
        builder.AddMarkupContent(63, "\n            ");
        builder.OpenElement(64, "option");
        builder.AddAttribute(65, "value", "hidden");
        builder.AddContent(66, "Not printed");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(67, "\n    ");

        builder.OpenElement(68, "span");
        builder.AddAttribute(69, "class", "save-status");
        // A new SaveVersion changes this key, so Blazor discards the old span and builds a fresh
        // one instead of patching it.
        builder.SetKey(SaveVersion);
        builder.AddContent(70, SaveStatus);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Runs on every parameter update from the parent. Updates for the same song keep _pdfTitle, so
    /// it goes on tracking the last rename this component handled.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Re-read only when another song enters the editor.

        if (_pdfTitleOf == Song.Id) return;
        _pdfTitleOf = Song.Id;
        _pdfTitle = Song.Title;
    }

    /// <summary>
    /// A null message marks a plain save; TitleChanged passes text instead when the PDF folders
    /// couldn't follow.
    /// </summary>
    private Task Saved() => OnSave.InvokeAsync(null);

    /// <summary>
    /// A missing DurationSeconds is shown as MinutesSeconds(0).
    /// </summary>
    private string DurationText
    {
        // A song with audio takes its time from the audio (the longest
        // track), so the setter leaves it alone.
        get => TimeFormat.MinutesSeconds(Song.DurationSeconds ?? 0);
        set
        {
            if (!Song.IsBuiltIn) Song.DurationSeconds = SongTime.ParseMinutesSeconds(value);
        }
    }

    private string PrintAs
    {
        // NotPrinted is checked first, so a hidden song, which SetPrintAs gives both flags, reads
        // as "hidden". Song?. yields "song" while Song is null.
        get => Song?.NotPrinted == true ? "hidden" : Song?.IsBreak == true ? "separator" : "song";
    }

    private Task SetPrintAs(ChangeEventArgs e)
    {
        var v = e.Value?.ToString();
        Song.NotPrinted = v == "hidden";
        // For example, "hidden" sets NotPrinted and IsBreak both true, and "separator" sets false
        // and true. "song" or any other value clears both flags.
        Song.IsBreak = v is "hidden" or "separator";
        return Saved();
    }

    /// <summary>The textbox was just committed with a new value: the song's

    /// PDF folders are brought under the new title – copied when another song

    /// of a setlist still holds the old title, moved otherwise – and the

    /// parent is asked to save.</summary>

    private Task TitleChanged()
    {
        var oldTitle = _pdfTitle;
        var newTitle = Song.Title;
        // A blank title is saved but not stored in _pdfTitle, so the folders stay under the last
        // non-blank title. Renaming A to blank and then to B moves A's folders to B.
        if (string.IsNullOrWhiteSpace(newTitle)) return Saved();

        // Updated before the move is attempted, so after a failed move the next rename starts from
        // newTitle.
        _pdfTitle = newTitle;
        // No folder work happens when there was no earlier title or the title didn't change.
        if (string.IsNullOrWhiteSpace(oldTitle) || oldTitle == newTitle) return Saved();

        // Searches every song of every setlist in Store.Current, and ReferenceEquals leaves out
        // the song being edited. If any other song still has oldTitle, the folders are copied so
        // that song keeps its PDFs.
        var copy = Store.Current.Setlists.SelectMany(s => s.Songs)
            .Any(s => !ReferenceEquals(s, Song) && s.Title == oldTitle);

        try
        {
            var moved = Pdfs.MoveSongFolders(oldTitle, newTitle, copy);
            // Logs only when MoveSongFolders returns more than zero, and reports that count as a
            // number of musicians.
            if (moved > 0)
                Logger.LogInformation("Song renamed '{Old}' -> '{New}': PDFs of {Count} musician(s) {How}",
                    oldTitle, newTitle, moved, copy ? "copied" : "moved");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are caught. The new title is still saved, and a message
            // naming the old title replaces null. Other exceptions propagate out of the handler.
            Logger.LogWarning(e, "Song renamed '{Old}' -> '{New}': couldn't bring its PDF folders along",
                oldTitle, newTitle);
            return OnSave.InvokeAsync("Saved, but the PDFs stayed under \"" + oldTitle + "\": " + e.Message);
        }

        return Saved();
    }
}
