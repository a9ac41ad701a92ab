using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using StageCueLive.Server.Services;
using StageCueLive.Server.UI;
using StageCueLive.Shared.Models;
using StageCueLive.Shared.Realtime;

namespace StageCueLive.Server.Shared.Tablet;

/// <summary>
/// The musician's own screen - the current song and part, what's up next, and only this musician's
/// own cue: a PDF cue is drawn in place by the pdfviewer JS module, a MIDI cue reports the state of
/// the tablet's USB MIDI output, OSC and server-side MIDI cues say they need nothing from this page,
/// and lyrics/chords are a named placeholder rather than a silent blank.
/// </summary>
public sealed class TabletCueView : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ISongPdfStorage PdfStorage { get; set; } = null!;

    [Parameter] public CurrentCue? Cue { get; set; }
    [Parameter, EditorRequired] public Musician Musician { get; set; } = null!;

    /// <summary>USB MIDI output, owned by the page and handed straight down - this view only
    /// reports its state.</summary>
    [Parameter, EditorRequired] public TabletMidiOutput Midi { get; set; } = null!;

    /// <summary>
    /// Changed by the page to have the current PDF drawn again even when its URL is unchanged.
    /// </summary>
    [Parameter] public int PdfRedraw { get; set; }

    private MusicianCue? MyCue
    {
        get
        {
            if (Cue == null) return null;
            // Only this musician's cue is picked; if more than one cue carries the same Id, the
            // first one wins.
            return Cue.Cues.FirstOrDefault(c => c.MusicianId == Musician.Id);
        }
    }

    /// <summary>
    /// Whitespace and case are ignored, so "Intro " and "intro" count as the same name. Two nulls
    /// also match.
    /// </summary>
    private static bool NamesMatch(string? first, string? second) =>
        string.Equals(first?.Trim(), second?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Built from the raw musician name, song title and PDF path; a null cue, title or path leaves
    /// that segment empty.
    /// </summary>
    private string PdfRelativePath =>
        $"songs/{Musician.Name}/pdf/{Cue?.SongTitle}/{MyCue?.PdfPath}";

    /// <summary>
    /// Each segment is escaped separately so the slashes survive; for example, a title "A/B"
    /// becomes two segments here, not an escaped "%2F".
    /// </summary>
    private string PdfUrl =>
        string.Join('/', PdfRelativePath.Split('/').Select(Uri.EscapeDataString));

    /// <summary>The route's "songs/" prefix is a URL convention, not a real on-disk folder name -
    /// <see cref="ISongPdfStorage.SongsDirectory"/> already points straight at the songs folder.</summary>
    private bool PdfFileExists
    {
        get
        {
            var relative = PdfRelativePath;
            // The leading "songs/" is dropped because SongsDirectory is already the songs folder;
            // adding it again would point one level too deep.
            var afterRoot = relative.StartsWith("songs/", StringComparison.Ordinal)
                ? relative["songs/".Length..]
                : relative;
            var onDisk = afterRoot.Replace('/', Path.DirectorySeparatorChar);
            // Checked on the server's disk at each access, so this runs on every render and after
            // every render.
            return File.Exists(Path.Combine(PdfStorage.SongsDirectory, onDisk));
        }
    }

    /// <summary>The pdfviewer JS module, imported on first use.</summary>
    private IJSObjectReference? _pdfViewer;
    private string? _renderedPdfUrl;
    private int _renderedFor;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A cue with no SongId means nothing is live, so neither song context nor the musician's
        // cue is shown.
        if (Cue?.SongId == null)
        {
            builder.AddMarkupContent(0, "<div class=\"client-waiting\"><p>Waiting for a live setlist…</p></div>");
            return;
        }

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "client-context");
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "client-song-title");
        builder.AddContent(5, string.IsNullOrWhiteSpace(Cue.SongTitle) ? "New Song" : Cue.SongTitle);
        builder.CloseElement();
        // The part name is hidden when it just repeats the song title.
        if (!string.IsNullOrWhiteSpace(Cue.PartName) && !NamesMatch(Cue.PartName, Cue.SongTitle))
        {
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "client-part-name");
            builder.AddContent(8, Cue.PartName);
            builder.CloseElement();
        }
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(Cue.NextPartName) || !string.IsNullOrWhiteSpace(Cue.NextSongTitle))
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "client-next-up");
            builder.AddMarkupContent(11, "<span class=\"client-next-kicker\">Next</span> ");
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "client-next-text");
            // A change of song shows the new title, with the part name added only when it differs
            // from that title. Within the same song, only the next part is shown.
            if (Cue.NextIsNewSong)
            {
                builder.AddContent(14, Cue.NextSongTitle);
                if (!string.IsNullOrWhiteSpace(Cue.NextPartName) && !NamesMatch(Cue.NextPartName, Cue.NextSongTitle))
                {
                    builder.AddMarkupContent(15, " — ");
                    builder.AddContent(16, Cue.NextPartName);
                }
            }
            else
            {
                builder.AddContent(17, Cue.NextPartName);
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        if (MyCue == null)
        {
            builder.AddMarkupContent(18, "<div class=\"client-waiting client-waiting--no-cue\"><p>No cue for you on this part.</p></div>");
            return;
        }

        if (MyCue.ActionType == ActionType.OpenPdf && !string.IsNullOrWhiteSpace(MyCue.PdfPath))
        {
            if (PdfFileExists)
            {
                // An empty container; OnAfterRenderAsync draws the PDF into it by this id after
                // the markup reaches the browser.
                builder.AddMarkupContent(19, "<div class=\"client-pdf-viewer\" id=\"pdf-viewer-container\"></div>");
                return;
            }

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "client-waiting");
            builder.OpenElement(22, "p");
            builder.AddContent(23, "File not found: ");
            builder.AddContent(24, PdfRelativePath);
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        if (MyCue.ActionType == ActionType.SendMidi)
        {
            var label = TabletMidiOutput.CommandLabel(MyCue.MidiCommand);
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "client-waiting");
            if (!Midi.Supported)
            {
                builder.OpenElement(27, "p");
                builder.AddMarkupContent(28, "<i class=\"bi bi-sliders\"></i> This part sends a ");
                builder.AddContent(29, label);
                builder.AddMarkupContent(30, ", but this browser can't send MIDI to a USB device (try Chrome, Edge, or Firefox — not Safari/iOS).");
                builder.CloseElement();
            }
            else if (Midi.SelectedId == null)
            {
                builder.OpenElement(31, "p");
                builder.AddMarkupContent(32, "<i class=\"bi bi-sliders\"></i> This part sends a ");
                builder.AddContent(33, label);
                builder.AddMarkupContent(34, " — tap the plug icon above to pick a USB MIDI output device.");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(35, "p");
                builder.AddMarkupContent(36, "<i class=\"bi bi-sliders\"></i> ");
                builder.AddContent(37, label);
                builder.AddContent(38, " sent to ");
                builder.AddContent(39, Midi.SelectedName);
                builder.AddContent(40, ".");
                builder.CloseElement();
            }
            builder.CloseElement();
            return;
        }

        if (MyCue.ActionType == ActionType.SendMidiViaOsc)
        {
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "client-waiting");
            builder.OpenElement(43, "p");
            builder.AddMarkupContent(44, "<i class=\"bi bi-broadcast\"></i> This part sends a ");
            // OSC and server-MIDI cues reuse the MIDI command label to describe what the server
            // sends.
            builder.AddContent(45, TabletMidiOutput.CommandLabel(MyCue.MidiCommand));
            builder.AddMarkupContent(46, " via OSC — nothing for this page to do; it's sent by the server directly to whatever OSC target is set for you on the Musicians page.");
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        if (MyCue.ActionType == ActionType.SendMidiViaServerOutput)
        {
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "client-waiting");
            builder.OpenElement(49, "p");
            builder.AddMarkupContent(50, "<i class=\"bi bi-hdd-stack\"></i> This part sends a ");
            builder.AddContent(51, TabletMidiOutput.CommandLabel(MyCue.MidiCommand));
            builder.AddMarkupContent(52, " straight from the server's own MIDI output — nothing for this page to do.");
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        builder.AddMarkupContent(53, "<div class=\"client-waiting\"><p>Lyrics/chords display isn't built yet — coming soon.</p></div>");
    }

    /// <summary>Sends the PDF down only when its URL differs from the last one sent, so a re-render
    /// with an unchanged cue doesn't redraw the whole document.</summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // A changed PdfRedraw clears the last-sent URL, so the check below sends the same document
        // again.
        if (PdfRedraw != _renderedFor)
        {
            // A redraw request - forget what was last drawn so the same document is sent again,
            // but keep the container element itself in the DOM.
            _renderedFor = PdfRedraw;
            _renderedPdfUrl = null;
        }

        // Mirrors the rendering conditions, so a PDF is sent only when the container element was
        // actually rendered.
        var hasPdf = MyCue?.ActionType == ActionType.OpenPdf
                     && !string.IsNullOrWhiteSpace(MyCue.PdfPath)
                     && PdfFileExists;
        var targetUrl = hasPdf ? PdfUrl : null;

        // Also returns when neither the old nor the new target has a PDF (both null).
        if (targetUrl == _renderedPdfUrl) return;

        _renderedPdfUrl = targetUrl;
        // Recorded as null first so that a later return to a PDF cue is sent again even if the URL
        // is the same.
        if (targetUrl == null) return;

        // The module is imported lazily, only once a PDF first needs drawing, and the reference is
        // kept for later draws.
        _pdfViewer ??= await JS.InvokeAsync<IJSObjectReference>(
            "import", AssetUrl.Versioned("./js/pdfviewer.js"));
        await _pdfViewer.InvokeVoidAsync("renderPdf", "pdf-viewer-container", targetUrl);
    }

    public async ValueTask DisposeAsync()
    {
        // Nothing was imported, so there is no JS object to release.
        if (_pdfViewer == null) return;
        try
        {
            await _pdfViewer.DisposeAsync();
        }
        catch (JSDisconnectedException)
        {
            // The client is already gone - the JS module object went with it, so there is nothing
            // left to release.
        }
    }
}
