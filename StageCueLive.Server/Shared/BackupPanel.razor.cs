/*
 * Lets the user build a backup download and restore an uploaded backup, with progress and result
 * text shown inline. A download runs Backup.PrepareDownload on a pool thread, then has the
 * imported JS module fetch the returned token's URL. A restore asks for confirmation, then hands
 * the hidden file input to the JS module, which uploads it and calls back into OnTransferProgress
 * and OnTransferDone through a .NET object reference. OnTransferDone reads the upload token and
 * runs Backup.RestoreUploaded. The fields _busy, _progress, _message and _isError drive every
 * render, and ModuleAsync must run before any JS call because it creates both the module and that
 * reference.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using StageCueLive.Server.Services;
using StageCueLive.Server.Services.Licensing;
using StageCueLive.Server.UI;

namespace StageCueLive.Server.Shared;

/// <summary>
/// The backup-&amp;-restore half of the Settings screen: ONE .zip with
/// everything (list/musicians/settings/PDFs, plus all audio when asked), a
/// browser download, and a restore from an uploaded backup.
/// </summary>
public class BackupPanel : ComponentBase, IAsyncDisposable
{
    [Inject] private ConfirmDialogService Confirm { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private LicenseService License { get; set; } = null!;
    [Inject] private BackupService Backup { get; set; } = null!;

    /// <summary>
    /// Captured from the hidden file input and passed to the upload script; it is only set when the
    /// restore control is rendered.
    /// </summary>
    private ElementReference _restoreInput;
    private IJSObjectReference? _module;
    /// <summary>
    /// Handed to the upload script so it can call the JSInvokable methods; created in ModuleAsync
    /// and released in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<BackupPanel>? _self;

    /// <summary>
    /// Audio file count and total bytes, read at initialization and read again after a restore; a
    /// count of zero hides the audio checkbox.
    /// </summary>
    private (int Files, long Bytes) _audio;
    private bool _includeAudio;
    /// <summary>
    /// Disables the controls and gates the progress line.
    /// </summary>
    private bool _busy;
    private bool _isError;
    private string? _message;
    private string? _progress;
    private string? _restoreFileName;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-section");
        builder.AddMarkupContent(2, "<div class=\"settings-section-header\"><h3>Backup &amp; restore</h3></div>\n\n    ");
        builder.AddMarkupContent(3, "<p class=\"hint-text\">\n        A backup is one .zip file with your setlists, musicians, settings and all PDF charts.\n        Use it as a safety copy before a gig, or to move Stage Cue Live to another computer.\n        The license key is not included - enter it again on the new computer.\n    </p>");

        if (_audio.Files > 0)
        {
            builder.OpenElement(4, "label");
            builder.AddAttribute(5, "class", "backup-audio-option");

            builder.OpenElement(6, "input");
            builder.AddAttribute(7, "type", "checkbox");
            builder.AddAttribute(8, "disabled", _busy);
            // Two-way binding by hand: the bool is formatted into checked, the binder writes
            // changes back, and SetUpdatesAttributeName tells the renderer the element itself
            // updates checked.
            builder.AddAttribute(9, "checked", BindConverter.FormatValue(_includeAudio));
            builder.AddAttribute(10, "onchange",
                EventCallback.Factory.CreateBinder(this, value => _includeAudio = value, _includeAudio));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();

            builder.AddMarkupContent(11, "\n            ");
            builder.OpenElement(12, "span");
            builder.AddMarkupContent(13, "\n                Include all audio - ");
            builder.AddContent(14, _audio.Files);
            builder.AddContent(15, " stem(s), about ");
            builder.AddContent(16, Size(_audio.Bytes));
            builder.AddMarkupContent(17, "\n                ");
            builder.AddMarkupContent(18, "<span class=\"hint-text\">\n                    Needed to move your built-in songs to another computer. Takes a while. The\n                    prepared copies are left out; they are made again by themselves after a restore.\n                </span>");
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "backup-actions");

        builder.OpenElement(21, "button");
        builder.AddAttribute(22, "class", "btn-primary");
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadBackupAsync));
        builder.AddAttribute(24, "disabled", _busy);
        builder.AddMarkupContent(25, "<i class=\"bi bi-download\"></i> Download backup\n        ");
        builder.CloseElement();

        if (License.CanEdit)
        {
            builder.OpenElement(26, "label");
            // The label wraps the hidden input, so clicking it opens the file picker; a label has
            // no disabled attribute, so the busy state is shown by a class while the input itself
            // is disabled.
            builder.AddAttribute(27, "class", "btn-secondary backup-restore-button " + (_busy ? "backup-busy" : ""));
            builder.AddAttribute(28, "title", "Choose a backup .zip made by Stage Cue Live. Your current data is saved to a safety copy first.");
            builder.AddMarkupContent(29, "<i class=\"bi bi-upload\"></i> Restore from backup...\n                ");

            builder.OpenElement(30, "input");
            builder.AddAttribute(31, "type", "file");
            builder.AddAttribute(32, "hidden");
            builder.AddAttribute(33, "accept", ".zip,application/zip");
            builder.AddAttribute(34, "onchange",
                EventCallback.Factory.Create<ChangeEventArgs>(this, OnRestoreFileSelectedAsync));
            builder.AddAttribute(35, "disabled", _busy);
            builder.AddElementReferenceCapture(36, reference => _restoreInput = reference);
            builder.CloseElement();

            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(37, "<span class=\"hint-text\">Restoring is locked together with editing - downloading a backup always works.</span>");
        }

        builder.CloseElement();

        if (_busy && _progress is not null)
        {
            builder.OpenElement(38, "p");
            builder.AddAttribute(39, "class", "backup-progress");
            builder.AddMarkupContent(40, "<i class=\"bi bi-spinner spin\"></i> ");
            builder.AddContent(41, _progress);
            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(_message))
        {
            builder.OpenElement(42, "p");
            builder.AddAttribute(43, "class", _isError ? "backup-error" : "backup-ok");
            builder.AddContent(44, _message);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Read synchronously once, so the first render already knows whether to offer the audio
    /// option.
    /// </summary>
    protected override void OnInitialized() => _audio = Backup.AudioSize();

    private async Task<IJSObjectReference> ModuleAsync()
    {
        // The ??= caches the imported module, so later calls reuse it instead of importing again.
        _module ??= await JS.InvokeAsync<IJSObjectReference>(
            "import", AssetUrl.Versioned("./js/transfer.js"));
        // Created with the module so the upload path can pass it to the script.
        _self ??= DotNetObjectReference.Create(this);
        return _module;
    }

    // ---------------------------------------------------------------- backup

    private async Task DownloadBackupAsync()
    {
        _busy = true;
        _message = null;
        _progress = _includeAudio ? "Preparing the backup with audio…" : "Preparing the backup…";
        StateHasChanged();
        try
        {
            // Snapshot of the checkbox, so the background work uses the value from the moment of
            // the click.
            var includeAudio = _includeAudio;
            // Progress<T> captures the synchronization context at construction, so reports posted
            // from the pool thread run back on the renderer, where StateHasChanged is allowed.
            var progress = new Progress<BackupProgress>(p =>
            {
                _progress = $"Preparing the backup… audio file {p.Done} of {p.Total}";
                StateHasChanged();
            });
            // Task.Run keeps the UI circuit responsive while the archive is built; no cancellation
            // is passed.
            var token = await Task.Run(() => Backup.PrepareDownload(includeAudio, progress, default));
            var module = await ModuleAsync();
            // The browser fetches the file by the token URL, so the data never passes through the
            // circuit.
            await module.InvokeVoidAsync("downloadUrl", $"/api/backup/download/{token}");
            _isError = false;
            _message = "Backup created - your browser saves it to its downloads folder.";
        }
        catch (Exception e)
        {
            _isError = true;
            _message = "Couldn't create the backup: " + e.Message;
        }
        finally
        {
            // No explicit StateHasChanged: this handler runs as an EventCallback, which re-renders
            // once the task completes.
            _busy = false;
            _progress = null;
        }
    }

    // --------------------------------------------------------------- restore

    private async Task OnRestoreFileSelectedAsync(ChangeEventArgs e)
    {
        // Backslashes are turned into slashes so GetFileName splits any path, for example
        // "C:\dir\set.zip" gives "set.zip"; an empty value returns without changing anything.
        _restoreFileName = Path.GetFileName(e.Value?.ToString()?.Replace('\\', '/') ?? "");
        if (string.IsNullOrEmpty(_restoreFileName)) return;
        _message = null;

        // Declining returns before _busy is set, so the panel stays as it was.
        if (!await Confirm.ConfirmAsync("Restore backup",
                $"Replace ALL current setlists, musicians and settings with the contents of \"{_restoreFileName}\"? A safety copy of what you have now is saved first, but the restored data takes effect immediately. Audio already on this computer is kept; audio in the backup that is missing here is put back.",
                "Restore"))
            return;

        _busy = true;
        _progress = "Uploading the backup… 0%";
        StateHasChanged();
        var module = await ModuleAsync();
        // Returns as soon as the upload starts; _busy stays true until OnTransferDone clears it.
        await module.InvokeVoidAsync("uploadFile", _restoreInput, "/api/backup/upload", _self);
        // OnTransferDone continues once the file is up.
    }

    /// <summary>
    /// Called from script rather than through an EventCallback, so it must call StateHasChanged
    /// itself.
    /// </summary>
    [JSInvokable]
    public Task OnTransferProgress(int percent)
    {
        _progress = $"Uploading the backup… {percent}%";
        StateHasChanged();
        return Task.CompletedTask;
    }

    [JSInvokable]
    public async Task OnTransferDone(int status, string response)
    {
        // Any status other than 200 ends the restore; the body has surrounding quotes trimmed, and
        // an empty body shows the status, for example "HTTP 413".
        if (status != 200)
        {
            _busy = false;
            _progress = null;
            _isError = true;
            _message =
                $"Couldn't upload \"{_restoreFileName}\": {(string.IsNullOrWhiteSpace(response) ? $"HTTP {status}" : response.Trim('"'))} Nothing was changed.";
            StateHasChanged();
            return;
        }
        try
        {
            // Expects a JSON object with a GUID "token"; a malformed response is caught by the
            // general handler below.
            var token = JsonDocument.Parse(response).RootElement.GetProperty("token").GetGuid();
            _progress = "Restoring…";
            StateHasChanged();
            var progress = new Progress<BackupProgress>(p =>
            {
                _progress = $"Restoring… audio file {p.Done} of {p.Total}";
                StateHasChanged();
            });
            var result = await Task.Run(() => Backup.RestoreUploaded(token, progress));
            _isError = false;
            // The audio suffix appears only if anything was put back or kept, for example 3 and 2
            // give ", 3 audio file(s) put back (2 were already here…)".
            var audioKept = result.AudioFiles + result.AudioKept > 0
                ? $", {result.AudioFiles} audio file(s) put back ({result.AudioKept} were already here - they are prepared again in the background)"
                : "";
            _message =
                $"Restored {result.Setlists} setlist(s), {result.Musicians} musician(s), {result.PdfFiles} PDF file(s){audioKept}. " +
                "Exit Stage Cue Live from its tray icon and start it again to apply restored device settings (MIDI, audio). Your previous data was saved to: " +
                result.SafetyBackupPath;
            _audio = Backup.AudioSize(); // the local library just changed
        }
        catch (InvalidDataException e)
        {
            // The exception's own message is shown, followed by the note that nothing changed.
            _isError = true;
            _message = e.Message + " Nothing was changed.";
        }
        catch (Exception e)
        {
            _isError = true;
            _message = "Couldn't restore that file: " + e.Message;
        }
        finally
        {
            _busy = false;
            _progress = null;
            // Needed because this method is invoked from script, which does not trigger a
            // re-render by itself.
            StateHasChanged();
        }
    }

    /// <summary>
    /// Below 1 GiB the size is shown in whole MB, otherwise in GB with one decimal: 524288000 gives
    /// "500 MB", 1610612736 gives "1.5 GB".
    /// </summary>
    private static string Size(long bytes) => bytes < 1073741824
        ? $"{bytes / (1024.0 * 1024.0):0} MB"
        : $"{bytes / (1024.0 * 1024.0 * 1024.0):0.0} GB";

    /// <summary>
    /// The module is released inside a try because the circuit may already be gone, which raises
    /// JSDisconnectedException.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _self?.Dispose();
        if (_module is not null)
        {
            try { await _module.DisposeAsync(); }
            catch (JSDisconnectedException) { /* tab closed */ }
        }
    }
}
