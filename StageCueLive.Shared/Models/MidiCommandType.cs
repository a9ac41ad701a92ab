/*
 * Names the four MIDI message kinds that ActionItem.MidiCommandType can hold.
 */
namespace StageCueLive.Shared.Models;

public enum MidiCommandType
{
    ControlChange,
    ProgramChange,
    NoteOn,
    NoteOff
}
