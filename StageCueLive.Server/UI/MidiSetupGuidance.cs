/*
 * Holds the message shown when no MIDI device is found.
 */
namespace StageCueLive.Server.UI;

public static class MidiSetupGuidance
{
    public const string NoDevicesFoundMessage =
        "No MIDI devices found. Plug in the MIDI interface, switch it on, then press Refresh.";
}
