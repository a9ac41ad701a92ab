/*
 * Renders a plug button that opens and closes a panel for choosing which MIDI output to use. All
 * display state comes from the passed-in TabletMidiOutput, and the component itself only remembers
 * whether the panel is open. Opening the panel while no outputs are listed starts a device search,
 * and the panel's find button starts one too. A search asks the output object for devices with
 * persistSelection set, and both searching and choosing raise OnSelected so the parent redraws.
 * Choosing an output also closes the panel.
 */
namespace StageCueLive.Server.Shared.Tablet;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using StageCueLive.Server.UI;

/// <summary>
/// The tablet's MIDI output control: lets the user pick which USB MIDI device StageCue
/// sends its MIDI messages to.
///
/// Permission to send MIDI from the tablet browser (<c>navigator.requestMIDIAccess</c>) is only
/// asked for from a click on the control itself.
/// </summary>
public class TabletMidiMenu : ComponentBase
{
    /// <summary>
    /// Set by ToggleAsync and Close, and cleared by SelectAsync; Close only clears the flag, so the
    /// panel disappears on the next render.
    /// </summary>
    private bool _open;

    /// <summary>
    /// The tablet's MIDI output state, passed straight in.
    /// </summary>
    [Parameter, EditorRequired] public TabletMidiOutput Midi { get; set; } = null!;

    /// <summary>Raised after the user finds or picks an output, so the page area can redraw.</summary>
    [Parameter] public EventCallback OnSelected { get; set; }

    /// <summary>Close the picker panel.</summary>
    public void Close() => _open = false;

    /// <summary>
    /// Checks run in order: unsupported browser first, then an existing selection, else the setup
    /// prompt. A selected id with no resolved name shows the refresh hint instead of a device name.
    /// </summary>
    private string ButtonTitle
    {
        get
        {
            if (!Midi.Supported)
                return "MIDI output not supported in this browser";
            if (Midi.SelectedId is not null)
                return $"MIDI output: {Midi.SelectedName ?? "device not found - tap to refresh"}";
            return "Set up a USB MIDI output device";
        }
    }

    /// <summary>
    /// Each sequence number is fixed to its place in the code so the diff can match elements across
    /// renders; the loop reuses 23 to 28 for every list item.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "client-midi-control");

        builder.OpenElement(2, "button");
        // Marked active whenever an output id is set, even when its device name could not be
        // resolved.
        builder.AddAttribute(3, "class", "btn-icon client-midi-toggle " + (Midi.SelectedId is not null ? "active" : ""));
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAsync));
        builder.AddAttribute(5, "title", ButtonTitle);
        builder.AddMarkupContent(6, "<i class=\"bi bi-plug\"></i>");
        builder.CloseElement();

        if (_open)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "client-midi-panel");

            // Either the unsupported note alone, or the find button followed by at most one of:
            // the permission problem, the empty-result note, or the output list.
            if (!Midi.Supported)
            {
                builder.AddMarkupContent(9, "<p class=\"client-midi-note\">\n                    This browser can't send MIDI to a USB device — try Chrome, Edge, or\n                    Firefox instead. Not available in Safari or any iPad/iPhone browser.\n                </p>");
            }
            else
            {
                builder.OpenElement(10, "button");
                builder.AddAttribute(11, "class", "btn-secondary");
                builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FindAsync));
                builder.AddMarkupContent(13, "<i class=\"bi bi-arrow-repeat\"></i> ");
                // The label changes to "Refresh devices" once at least one output is listed.
                builder.AddContent(14, Midi.Outputs.Count > 0 ? "Refresh devices" : "Find MIDI devices");
                builder.CloseElement();

                if (Midi.Problem is not null)
                {
                    builder.OpenElement(15, "p");
                    builder.AddAttribute(16, "class", "client-midi-note");
                    builder.AddMarkupContent(17, "\n                        This browser didn't allow MIDI access (");
                    builder.AddContent(18, Midi.Problem);
                    builder.AddMarkupContent(19, "). Allow MIDI for this page in the\n                        browser's site settings, then tap Find MIDI devices again.\n                    ");
                    builder.CloseElement();
                }
                else if (Midi.Requested && Midi.Outputs.Count == 0)
                {
                    builder.AddMarkupContent(20, "<p class=\"client-midi-note\">No MIDI output devices found. Plug one in, then refresh.</p>");
                }
                else if (Midi.Outputs.Count > 0)
                {
                    builder.OpenElement(21, "ul");
                    builder.AddAttribute(22, "class", "client-midi-output-list");
                    foreach (MidiOutputOption output in Midi.Outputs)
                    {
                        var isSelected = output.Id == Midi.SelectedId;
                        builder.OpenElement(23, "li");
                        builder.OpenElement(24, "button");
                        builder.AddAttribute(25, "class", "client-midi-output-item " + (isSelected ? "selected" : ""));
                        // The lambda captures this iteration's output, so each item selects its
                        // own id.
                        builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(output.Id)));
                        if (isSelected)
                            builder.AddMarkupContent(27, "<i class=\"bi bi-check-lg\"></i>");
                        builder.AddContent(28, output.Name);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private async Task ToggleAsync()
    {
        _open = !_open;

        // Opening the panel with no devices listed yet: look for them right away.
        if (_open && Midi.Supported && Midi.Outputs.Count == 0)
            await FindAsync();
    }

    private async Task FindAsync()
    {
        // Called from a click, so it's allowed to ask for real.
        await Midi.RequestOutputsAsync(persistSelection: true);
        // Raised after every search, even when nothing was picked, so the parent redraws with the
        // new list or problem.
        await OnSelected.InvokeAsync();
    }

    private async Task SelectAsync(string outputId)
    {
        await Midi.SelectAsync(outputId);
        // The panel is closed before OnSelected fires, so the parent's redraw already shows it
        // shut.
        _open = false;
        await OnSelected.InvokeAsync();
    }
}
