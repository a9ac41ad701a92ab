using Microsoft.JSInterop;
using StageCueLive.Shared.Models;
using StageCueLive.Shared.Realtime;

namespace StageCueLive.Server.UI;

/// <summary>
/// What a musician's OWN device does about an inbound MIDI cue: sends it through the Web MIDI
/// API to the output port this tablet chose.
///
/// The message is identified by its content (part + channel + command + values, see
/// <see cref="DedupKey"/>), so the same message is not sent twice in a row.
/// </summary>
public sealed class TabletMidiOutput : IAsyncDisposable
{
    /// <summary>
    /// The key holds the chosen port's Id, read back on the next page load before any port is
    /// listed.
    /// </summary>
    private const string StorageKey = "stagecuelive.midiOutputId"; // this tablet's choice, nobody else's

    private readonly IJSRuntime _js;

    private IJSObjectReference? _module;
    private bool _selectionRestored;
    /// <summary>
    /// Holds the DedupKey of the last message handed to the module; null means the next complete
    /// message is sent whatever it is.
    /// </summary>
    private string? _lastSentKey; // the SendIfNeededAsync dedup; reset by SelectAsync and ForgetLastSent

    public TabletMidiOutput(IJSRuntime js) { _js = js; }

    /// <summary>True once the browser reported that it supports Web MIDI.</summary>
    public bool Supported { get; private set; }
    /// <summary>
    /// Set on the first request even if it then fails, so the page can tell "never asked" from
    /// "asked and found nothing".
    /// </summary>
    public bool Requested { get; private set; }
    public List<MidiOutputOption> Outputs { get; private set; } = [];

    public string? SelectedId { get; private set; }
    public string? SelectedName => Outputs.FirstOrDefault(o => o.Id == SelectedId)?.Name;

    /// <summary>
    /// Imports the JS module and records whether the browser supports Web MIDI at all.
    ///
    /// Does NOT request access and does NOT touch localStorage yet - that is
    /// <see cref="RestoreSelectionOnceAsync"/>'s job.
    /// </summary>
    public async Task EnsureLoadedAsync()
    {
        // Importing once per instance; later calls reuse the module and the Supported answer
        // recorded with it.
        if (_module != null)
        {
            return;
        }

        _module = await _js.InvokeAsync<IJSObjectReference>("import", AssetUrl.Versioned("./js/midiOutput.js"));
        Supported = await _module.InvokeAsync<bool>("isSupported");
    }

    /// <summary>
    /// Pulls an earlier-chosen output back from localStorage and lists the outputs again WITHOUT
    /// rewriting localStorage (persistSelection stays false). A one-shot guard, because the page
    /// may call this more than once.
    /// </summary>
    public async Task RestoreSelectionOnceAsync()
    {
        if (_selectionRestored)
        {
            return;
        }

        // Set before the awaits, so a second call made while the first is still reading
        // localStorage returns at once instead of restoring twice.
        _selectionRestored = true;

        var saved = await _js.InvokeAsync<string?>("localStorage.getItem", StorageKey);
        if (string.IsNullOrWhiteSpace(saved))
        {
            return;
        }

        // The saved Id is taken as selected before the port list comes back, so SelectedName stays
        // null if that port is no longer reported.
        SelectedId = saved;
        // If the browser has no module loaded or no Web MIDI, this returns without listing,
        // leaving the saved Id selected with an empty Outputs.
        await RequestOutputsAsync(persistSelection: false);
    }

    /// <summary>
    /// Why the last output request failed, shown to the musician beside "no MIDI ports found".
    /// Null before any failure and after a request succeeded.
    /// </summary>
    public string? Problem { get; private set; }

    /// <summary>
    /// Requests MIDI access and lists the output ports. With <paramref name="persistSelection"/> and
    /// no port chosen yet, a single listed port is selected.
    /// </summary>
    public async Task RequestOutputsAsync(bool persistSelection)
    {
        // Without the module or Web MIDI support there is nothing to ask, so Outputs and Problem
        // keep whatever they held.
        if (_module == null || !Supported)
        {
            return;
        }

        Requested = true;

        try
        {
            Outputs = await _module.InvokeAsync<List<MidiOutputOption>>("requestOutputs");
            // Cleared ONLY on success - a failed request gets its message from the catch below.
            Problem = null;
        }
        catch (JSException ex)
        {
            // A failed request leaves no ports listed, but SelectedId is kept, so a later
            // successful request finds the same choice again.
            Outputs = [];
            // first line only: the JS message can span several lines
            Problem = ex.Message.Split('\n')[0];
            return;
        }

        // The musician was asked explicitly, so with exactly one port to choose from it is quite
        // likely what was being chosen - save them from one more click. Two ports is still a real
        // choice.
        if (persistSelection && SelectedId == null && Outputs.Count == 1)
        {
            // Goes through SelectAsync so the single port is also written to localStorage and the
            // dedup is reset.
            await SelectAsync(Outputs[0].Id);
        }
    }

    /// <summary>
    /// Chooses <paramref name="outputId"/> as this tablet's output, remembers it in localStorage and
    /// lets the next cue be sent again.
    /// </summary>
    public async Task SelectAsync(string outputId)
    {
        SelectedId = outputId;
        // A new port has not heard the last cue yet, so the same cue must be allowed through
        // again.
        ForgetLastSent();
        await _js.InvokeVoidAsync("localStorage.setItem", StorageKey, outputId);
    }

    /// <summary>
    /// Lets the CURRENT resend identity be sent again on the NEXT send.
    /// </summary>
    public void ForgetLastSent()
    {
        _lastSentKey = null;
    }

    /// <summary>
    /// Sends a MIDI cue to the selected output, unless it is the same message (see
    /// <see cref="DedupKey"/>) as the last one sent.
    /// </summary>
    public async Task SendIfNeededAsync(MusicianCue? cue, Guid? partId)
    {
        // Nothing is sent before EnsureLoadedAsync has run and a port is chosen; the dedup key is
        // not touched, so the cue still goes out once a port is selected.
        if (_module == null || SelectedId == null)
        {
            return;
        }

        if (cue == null || cue.ActionType != ActionType.SendMidi)
        {
            return;
        }

        // A null key means the cue lacks the numbers its command needs; returning here keeps the
        // null-forgiving reads below from failing.
        var key = DedupKey(cue, partId);
        if (key == null || key == _lastSentKey)
        {
            return;
        }

        // Recorded before the send, so a send that throws still counts as sent and the same
        // message is not retried on the next call.
        _lastSentKey = key;
        // A missing channel falls back to 0, while the key keeps the raw value, so a null channel
        // and channel 0 count as different messages.
        var ch = cue.MidiChannel ?? 0;
        switch (cue.MidiCommand)
        {
            case MidiCommandType.ControlChange:
                await _module.InvokeVoidAsync("sendControlChange", SelectedId, ch, cue.MidiControlNumber!.Value, cue.MidiControlValue!.Value);
                break;
            case MidiCommandType.ProgramChange:
                await _module.InvokeVoidAsync("sendProgramChange", SelectedId, ch, cue.MidiProgramNumber!.Value, cue.MidiProgramBankMsb, cue.MidiProgramBankLsb);
                break;
            case MidiCommandType.NoteOn:
                //a note-on with velocity 0 is a NOTE-OFF, so a missing value must resolve
                //to SOME audible velocity - 127.
                await _module.InvokeVoidAsync("sendNoteOn", SelectedId, ch, cue.MidiNoteNumber!.Value, cue.MidiVelocity ?? 127);
                break;
            case MidiCommandType.NoteOff:
                // A missing release velocity resolves to 0, unlike note-on's 127.
                await _module.InvokeVoidAsync("sendNoteOff", SelectedId, ch, cue.MidiNoteNumber!.Value, cue.MidiVelocity ?? 0);
                break;
        }
    }

    /// <summary>
    /// The stable identity of one MIDI message, or null for a cue that carries no complete message.
    ///
    /// partId is part of it, so the same command under two different parts is a different identity.
    /// </summary>
    public static string? DedupKey(MusicianCue cue, Guid? partId) => cue.MidiCommand switch
    {
        MidiCommandType.ControlChange when cue.MidiControlNumber is { } cc && cue.MidiControlValue is { } v
            => $"{partId}:CC:{cue.MidiChannel}:{cc}:{v}",
        MidiCommandType.ProgramChange when cue.MidiProgramNumber is { } pc
            => $"{partId}:PGM:{cue.MidiChannel}:{pc}:{cue.MidiProgramBankMsb}:{cue.MidiProgramBankLsb}",
        MidiCommandType.NoteOn when cue.MidiNoteNumber is { } n
            => $"{partId}:NoteOn:{cue.MidiChannel}:{n}:{cue.MidiVelocity}",
        MidiCommandType.NoteOff when cue.MidiNoteNumber is { } n
            => $"{partId}:NoteOff:{cue.MidiChannel}:{n}:{cue.MidiVelocity}",
        _ => null
    };

    /// <summary>A human-readable name for the command.</summary>
    public static string CommandLabel(MidiCommandType command) => command switch
    {
        MidiCommandType.ControlChange => "MIDI CC",
        MidiCommandType.ProgramChange => "MIDI Program Change",
        MidiCommandType.NoteOn => "MIDI Note On",
        MidiCommandType.NoteOff => "MIDI Note Off",
        _ => "MIDI message"
    };

    /// <summary>
    /// Only the JS module is released; the chosen port stays in localStorage for the next page.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_module == null)
        {
            return;
        }

        try
        {
            await _module.DisposeAsync();
        }
        catch (JSDisconnectedException)
        {
            // Connection already gone - nothing to release.
        }
    }
}
