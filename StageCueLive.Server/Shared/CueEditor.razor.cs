/*
 * Shows a popup that edits one musician's cue in one song part. It writes every change straight
 * into `Part.MusicianActions` and then raises `OnChanged`, so the owner can save or redraw. The
 * dropdown adds, retypes or removes the cue. An OpenPdf cue gets a path box and a file picker that
 * stores files through the PDF storage service. Every other type hosts `MidiCommandFields`. The
 * cue is looked up again on each access by musician id, and the upload flags are shared between
 * rendering and the upload handler.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using StageCueLive.Server.Services;
using StageCueLive.Server.Services.Midi;
using StageCueLive.Server.UI;
using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Shared;

/// <summary>
/// The small popup where you set one musician's cue for one part: what kind of
/// cue and, if it's a midi one, how to reach the unit.
/// </summary>
public class CueEditor : ComponentBase
{
    /// <summary>
    /// Asked before a copy to all parts would overwrite cues that other parts already have for this
    /// musician.
    /// </summary>
    [Inject]
    private ConfirmDialogService Confirm { get; set; } = null!;

    /// <summary>
    /// Takes a picked file and returns the location that ends up in the cue's `PdfPath`.
    /// </summary>
    [Inject]
    private ISongPdfStorage PdfStorage { get; set; } = null!;

    /// <summary>
    /// Handed as it stands to `CueDisplay.Problem` when working out the warning line.
    /// </summary>
    [Inject]
    private MidiTransportOutputService? MidiOutput { get; set; }

    /// <summary>The most a PDF file picked in the cue popup may weigh. Anything
    /// bigger than this is refused.</summary>
    private const long MaxPdfUploadBytes = 25 * 1024 * 1024;

    /// <summary>The cue types offered in the dropdown, in this order. "Nothing" isn't
    /// here - it's the empty option, and picking it removes the cue.</summary>
    private static readonly ActionType[] AvailableActionTypes =
    [
        ActionType.OpenPdf,
        ActionType.SendMidi,
        ActionType.SendMidiViaOsc,
        ActionType.SendMidiViaServerOutput,
    ];

    /// <summary>
    /// Filled in by the render capture. Only the first-render focus call reads it, so before that
    /// it is still the default reference.
    /// </summary>
    private ElementReference _root;

    [Parameter, EditorRequired]
    public Song Song { get; set; } = null!;

    [Parameter, EditorRequired]
    public SongPart Part { get; set; } = null!;

    [Parameter, EditorRequired]
    public Musician Musician { get; set; } = null!;

    [Parameter]
    public EventCallback OnChanged { get; set; }

    [Parameter]
    public EventCallback OnClose { get; set; }

    /// <summary>
    /// The first action for this musician, or null, which the dropdown shows as "Nothing". Any
    /// later duplicates for the same musician are never edited here.
    /// </summary>
    private MusicianAction? Action =>
        Part.MusicianActions.FirstOrDefault(a => a.MusicianId == Musician.Id);

    /// <summary>
    /// Blank or whitespace names fall back to "New Part" in both the header and the aria-label.
    /// </summary>
    private string PartName => string.IsNullOrWhiteSpace(Part.Name) ? "New Part" : Part.Name;

    /// <summary>What to warn the user about, if anything - for instance a "show pdf"
    /// with no PDF chosen.</summary>
    private string? Problem =>
        CueDisplay.Problem(Action, Musician, MidiOutput);

    /// <summary>
    /// Sequence numbers are fixed per source position, so the option inside the loop reuses 36–38
    /// for each type, as Blazor expects. Everything below the dropdown is rendered only while a cue
    /// exists.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cue-popup");
        builder.AddAttribute(2, "role", "dialog");
        builder.AddAttribute(3, "aria-label", Musician.Name + "'s cue for " + PartName);
        // A tabindex of -1 makes the div focusable from script without adding a tab stop. That
        // focus lets Escape reach the keydown handler.
        builder.AddAttribute(4, "tabindex", "-1");
        // Key events from inputs inside the popup bubble up to this handler, so Escape also closes
        // while the path box has focus.
        builder.AddAttribute(5, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        builder.AddElementReferenceCapture(6, element => _root = element);

        // Header: role icon, musician, part and the close button.
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "cue-popup-header");
        builder.OpenElement(9, "i");
        builder.AddAttribute(10, "class", "bi " + RoleDisplay.Icon(Musician.Role));
        builder.AddAttribute(11, "style", "color: " + RoleDisplay.Color(Musician.Role));
        builder.CloseElement();
        builder.AddMarkupContent(12, " ");
        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "cue-popup-name");
        builder.AddContent(15, Musician.Name);
        builder.CloseElement();
        builder.AddMarkupContent(16, " ");
        builder.OpenElement(17, "span");
        builder.AddAttribute(18, "class", "cue-popup-part");
        builder.AddMarkupContent(19, "· ");
        builder.AddContent(20, PartName);
        builder.CloseElement();
        builder.AddMarkupContent(21, " ");
        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "class", "btn-icon");
        builder.AddAttribute(24, "title", "Close (Esc)");
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.AddMarkupContent(26, "<i class=\"bi bi-x-lg\"></i>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(27, " ");

        // The cue type.
        builder.AddMarkupContent(28, "<label class=\"field-label\">Action</label> ");
        builder.OpenElement(29, "select");
        builder.AddAttribute(30, "class", "cue-popup-type");
        // The option values are the enum's `ToString` names. With no cue, "" selects the "Nothing"
        // option.
        builder.AddAttribute(31, "value", Action?.ActionType.ToString() ?? "");
        builder.AddAttribute(32, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetType));
        builder.OpenElement(33, "option");
        // A value attribute with no value renders as an empty value, so choosing this option hands
        // `SetType` an empty string.
        builder.AddAttribute(34, "value");
        builder.AddContent(35, "Nothing");
        builder.CloseElement();
        foreach (ActionType type in AvailableActionTypes)
        {
            builder.OpenElement(36, "option");
            builder.AddAttribute(37, "value", type.ToString());
            builder.AddContent(38, CueDisplay.TypeLabel(type));
            builder.CloseElement();
        }
        builder.CloseElement();

        // A local copy, so the binder lambda below edits this exact object and not whatever
        // `Action` returns later.
        MusicianAction? action = Action;
        if (action != null)
        {
            if (action.ActionType == ActionType.OpenPdf)
            {
                builder.AddMarkupContent(39, "<label class=\"field-label\">PDF</label> ");
                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "pdf-path-row");
                builder.OpenElement(42, "input");
                builder.AddAttribute(43, "class", "pdf-path-input");
                builder.AddAttribute(44, "placeholder", "filename.pdf");
                builder.AddAttribute(45, "title",
                    "Just the filename - the Client page looks for it in the songs/" + Musician.Name
                    + "/pdf/<song title>/<filename> folder inside Stage Cue Live's data folder. \".pdf\" is added automatically if you leave it off. Or use the folder icon to pick a PDF from anywhere and have it copied there automatically.");
                builder.AddAttribute(46, "value", BindConverter.FormatValue(action.PdfPath));
                // This is two-way binding. The raw text is stored first, and then `AfterPdfTyped`
                // tidies it and raises the change.
                builder.AddAttribute(47, "onchange", EventCallback.Factory.CreateBinder(
                    this,
                    value =>
                    {
                        action.PdfPath = value;
                        return AfterPdfTyped();
                    },
                    action.PdfPath));
                // Tells the renderer that this binding owns `value`, so the typed text and the
                // bound value stay in step.
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(48, " ");

                // The folder button: a label wrapping a hidden file picker.
                builder.OpenElement(49, "label");
                // While uploading, the label gets a busy class and a spinning icon, and the picker
                // below is disabled so a second pick can't start.
                builder.AddAttribute(50, "class", "pdf-upload-btn " + (_uploading ? "pdf-upload-busy" : ""));
                builder.AddAttribute(51, "title", "Pick a PDF from anywhere on your computer - it's copied into the right songs/<musician>/pdf/<song> folder for you.");
                builder.OpenElement(52, "i");
                builder.AddAttribute(53, "class", "bi " + (_uploading ? "bi-arrow-repeat" : "bi-folder"));
                builder.CloseElement();
                builder.AddMarkupContent(54, " ");
                // The hidden `InputFile` sits inside the label, so clicking the folder icon opens
                // the browser's file chooser.
                builder.OpenComponent<InputFile>(55);
                builder.AddComponentParameter(56, "class", "pdf-upload-input");
                builder.AddComponentParameter(57, "hidden", true);
                builder.AddComponentParameter(58, "accept", ".pdf,application/pdf");
                builder.AddComponentParameter(59, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnPdfFileSelectedAsync));
                builder.AddComponentParameter(60, "disabled", _uploading);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();

                // The upload error shows only under the OpenPdf fields. `SetType` clears it when
                // the cue is removed.
                if (_uploadError != null)
                {
                    builder.OpenElement(61, "span");
                    builder.AddAttribute(62, "class", "pdf-upload-error");
                    builder.AddContent(63, _uploadError);
                    builder.CloseElement();
                }
            }
            else
            {
                // Every type other than OpenPdf gets the MIDI fields and a hint for its type.
                builder.OpenElement(64, "div");
                builder.AddAttribute(65, "class", "musician-midi-fields cue-popup-midi");
                builder.OpenComponent<MidiCommandFields>(66);
                builder.AddComponentParameter(67, "Action", action);
                // Edits inside the MIDI fields reach the owner through the same `Changed` path.
                builder.AddComponentParameter(68, "OnChanged", EventCallback.Factory.Create(this, Changed));
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(69, " ");
                builder.OpenElement(70, "p");
                builder.AddAttribute(71, "class", "hint-text cue-popup-hint");
                builder.AddContent(72, CueDisplay.TypeHint(action.ActionType));
                builder.CloseElement();
            }

            // Read once, so the warning is computed a single time per render.
            string? problem = Problem;
            if (problem != null)
            {
                builder.OpenElement(73, "p");
                builder.AddAttribute(74, "class", "cue-popup-warning");
                builder.AddMarkupContent(75, "<i class=\"bi bi-exclamation-triangle-fill\"></i> ");
                builder.AddContent(76, problem);
                builder.CloseElement();
            }

            // Copying only makes sense when the song has some other part to copy to.
            if (Song.Parts.Count > 1)
            {
                builder.OpenElement(77, "div");
                builder.AddAttribute(78, "class", "cue-popup-actions");
                builder.OpenElement(79, "button");
                builder.AddAttribute(80, "class", "btn-secondary");
                builder.AddAttribute(81, "title", "Give every other part of this song the same cue for " + Musician.Name);
                builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UseForAllPartsAsync));
                builder.AddMarkupContent(83, "<i class=\"bi bi-copy\"></i> Use for all parts");
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // This runs only after the first render, so later redraws don't pull focus back from an
        // input the user is typing in.
        if (firstRender)
        {
            // Nobody should have to click into the popup before the keyboard works.
            try
            {
                // Focusing the root straight away means Escape works without a click into the
                // popup.
                await _root.FocusAsync();
            }
            catch (JSException)
            {
                // No element to focus - e.g. during prerendering.
            }
        }
    }

    /// <summary>
    /// Every other key finishes at once without doing anything.
    /// </summary>
    private Task OnKeyDown(KeyboardEventArgs e) =>
        e.Key == "Escape" ? OnClose.InvokeAsync() : Task.CompletedTask;

    private Task Changed() => OnChanged.InvokeAsync();

    /// <summary>Picking "Nothing" removes the cue; picking anything else sets it,
    /// keeping the midi connection details already typed.</summary>
    private Task SetType(ChangeEventArgs e)
    {
        // A null value counts the same as the empty "Nothing" option.
        string? value = e.Value?.ToString();
        if (string.IsNullOrEmpty(value))
        {
            // This removes every entry for this musician, duplicates included, not just the one
            // `Action` returns.
            Part.MusicianActions.RemoveAll(a => a.MusicianId == Musician.Id);
            // A leftover upload message would otherwise come back when the type is set to OpenPdf
            // again.
            _uploadError = null;
        }
        else
        {
            // A value that doesn't parse leaves the cue as it was, though `Changed` still fires
            // below.
            if (Enum.TryParse(value, out ActionType type))
            {
                MusicianAction? existing = Action;
                if (existing != null)
                {
                    // Only the type changes. The PDF path and MIDI settings on the object are
                    // kept, so switching back restores them.
                    existing.ActionType = type;
                }
                else
                {
                    Part.MusicianActions.Add(new MusicianAction
                    {
                        MusicianId = Musician.Id,
                        ActionType = type,
                    });
                }
            }
        }

        return Changed();
    }

    /// <summary>Called once the pdf textbox's value is committed: tidies the typed
    /// path through <see cref="CueDisplay.NormalizePdfPath"/> before saving.</summary>
    private Task AfterPdfTyped()
    {
        // The cue is looked up again by musician id.
        MusicianAction? action = Action;
        if (action != null)
        {
            action.PdfPath = CueDisplay.NormalizePdfPath(action.PdfPath);
        }

        return Changed();
    }

    /// <summary>Gives every other part of the song this musician's current cue. Asks
    /// first when other parts already have a cue for this musician.</summary>
    private async Task UseForAllPartsAsync()
    {
        // Counts parts, other than this one by reference, that already hold a cue for this
        // musician. For example, with 4 parts of which 2 others have a cue, this gives 2, and the
        // prompt reads "2 other part(s)".
        int others = Song.Parts.Count(p => !ReferenceEquals(p, Part) && p.MusicianActions.Any(a => a.MusicianId == Musician.Id));
        if (others > 0)
        {
            bool replace = await Confirm.ConfirmAsync(
                "Use for all parts",
                $"{others} other part(s) already have a cue for {Musician.Name}. Replace them with this one?",
                "Replace");
            // Declining leaves every part untouched and raises no change.
            if (!replace)
            {
                return;
            }
        }

        // `Changed` is awaited after the copy so the owner sees every part's new cue.
        Song.CopyCueToAllParts(Part, Musician.Id);
        await Changed();
    }

    // ---------------------------------------------------------------------
    // Picking a PDF in the cue popup
    // ---------------------------------------------------------------------

    private bool _uploading;
    /// <summary>
    /// This is null when there is nothing to report. It is cleared at the start of each pick and
    /// again when the cue is removed.
    /// </summary>
    private string? _uploadError;

    /// <summary>A PDF was picked with the folder button inside the popup: stash a copy
    /// through the PDF storage and put the returned location in the cue's pdf-path box.</summary>
    private async Task OnPdfFileSelectedAsync(InputFileChangeEventArgs e)
    {
        MusicianAction? action = Action;
        // The cue can be removed while the file chooser is open, in which case the picked file is
        // ignored.
        if (action == null)
        {
            return;
        }

        _uploadError = null;
        IBrowserFile file = e.File;
        // Either test is enough. For example, "Score.PDF" with an empty content type passes, and
        // so does "scan" sent as application/pdf.
        bool looksLikePdf = file.Name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
            || string.Equals(file.ContentType, "application/pdf", StringComparison.OrdinalIgnoreCase);
        if (!looksLikePdf)
        {
            // No explicit redraw is needed here: the event callback re-renders the component once
            // this handler returns.
            _uploadError = "'" + file.Name + "' doesn't look like a PDF.";
            return;
        }

        _uploading = true;
        // Renders the busy state before the first await, because otherwise the spinner would only
        // show after the save finished.
        StateHasChanged();
        try
        {
            // The stream allows at most 25 × 1024 × 1024 = 26,214,400 bytes. A bigger file throws
            // while it is read and ends up in the catch below.
            await using Stream stream = file.OpenReadStream(MaxPdfUploadBytes);
            // The storage service's return value replaces whatever path was typed before.
            action.PdfPath = await PdfStorage.SavePdfAsync(Musician.Name, Song.Title, file.Name, stream);
            await Changed();
        }
        catch (Exception ex)
        {
            // The message stays on screen until the next pick or until the cue is removed.
            _uploadError = "Couldn't save that file: " + ex.Message;
        }
        finally
        {
            // The flag is reset on both success and failure, and the render after the handler
            // brings back the folder icon and re-enables the picker.
            _uploading = false;
        }
    }
}
