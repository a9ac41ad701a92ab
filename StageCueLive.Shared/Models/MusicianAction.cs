/*
 * Holds one action linked to a musician by MusicianId: a PDF path or MIDI message fields.
 * SetlistCloner.CloneAction copies each field declared here except Id, so copies get fresh ids.
 */
namespace StageCueLive.Shared.Models;

public partial class MusicianAction
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid MusicianId { get; set; }
    public ActionType ActionType { get; set; }
    public string? PdfPath { get; set; }
    public MidiCommandType MidiCommand { get; set; }
    public int? MidiChannel { get; set; }
    public int? MidiControlNumber { get; set; }
    public int? MidiControlValue { get; set; }
    public int? MidiProgramNumber { get; set; }
    public int? MidiProgramBankMsb { get; set; }
    public int? MidiProgramBankLsb { get; set; }
    public int? MidiNoteNumber { get; set; }
    public int? MidiVelocity { get; set; }
}
