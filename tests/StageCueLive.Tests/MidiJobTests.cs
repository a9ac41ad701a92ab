/*
 * Drives the MIDI services end to end through the hosted program, where each port is a file in the
 * fixture's MIDI folder. Hex lines appended to an input file arrive as incoming messages, and
 * messages sent to an output port are written to its file as hex lines. Each test makes a two-song
 * setlist live, then checks the transport's reaction to mapped notes, the exact bytes sent as
 * parts change, and a port file being deleted and recreated.
 */
using StageCueLive.Server.Services.Midi;
using StageCueLive.Shared.Models;

namespace StageCueLive.Tests;

[Collection("Program")]
public sealed class MidiJobTests(ServerFixture server)
{
    /// <summary>
    /// Creates the port file under "in" or "out" only when it is absent, so a port left by an
    /// earlier test in the shared program keeps its content; the file's existence is what lists it
    /// as a device.
    /// </summary>
    private static string Port(string kind, string name)
    {
        var path = Path.Combine(ServerFixture.MidiPorts, kind, name);
        if (!File.Exists(path)) File.WriteAllText(path, "");
        return path;
    }

    /// <summary>
    /// Adds a setlist with songs One and Two, makes it active, stops the transport and browses to
    /// One's first part, so cursor moves start from a known place; without given parts, One gets a
    /// single Intro part.
    /// </summary>
    private (Setlist Setlist, Song First, Song Second) LiveSetlist(params SongPart[] firstParts)
    {
        var first = new Song { Title = "One", Order = 0, Parts = firstParts.Length > 0 ? [.. firstParts] : [new SongPart { Name = "Intro" }] };
        var second = new Song { Title = "Two", Order = 1, Parts = [new SongPart { Name = "Intro" }] };
        var setlist = new Setlist { Name = "MIDI", Songs = [first, second] };
        var data = server.Store.Current;
        data.Setlists.Add(setlist);
        data.ActiveSetlistId = setlist.Id;
        server.Get<StageCueLive.Server.Services.TransportController>().Stop();
        data.Browse(first.Id, first.Parts[0].Id);
        server.Store.NotifyChanged();
        return (setlist, first, second);
    }

    [Fact]
    public async Task Mapped_note_on_from_the_input_port_runs_the_transport_and_other_notes_do_nothing()
    {
        var input = Port("in", "Pedal");
        var (_, first, second) = LiveSetlist();
        var mapping = server.Store.Current.MidiTransportInputSettings;
        mapping.Play.NoteNumber = 60;
        mapping.Next.NoteNumber = 62;
        mapping.Next.Channel = 1;
        var listener = server.Get<MidiListenerService>();
        await listener.SetDeviceNameAsync("Pedal");
        await listener.SetEnabledAsync(true);
        Assert.True(await ServerFixture.Eventually(() => listener.IsDeviceOpen));
        Assert.Contains("Pedal", listener.AvailableDeviceNames);
        var data = server.Store.Current;

        // 90 is a note on for channel 0; 0x40 is note 64, which has no mapping, and 0x3E is note
        // 62, while Play is note 60 (0x3C).
        File.AppendAllText(input, "90 40 64\n90 3E 64\n");   // unmapped, and Next on the wrong channel
        // Nothing should happen here, so a fixed wait replaces Eventually.
        await Task.Delay(300);
        Assert.Equal(first.Id, data.BrowsingSongId);
        Assert.NotEqual(first.Id, data.CurrentSongId);

        File.AppendAllText(input, "91 3E 64\n");             // Next on channel 1
        Assert.True(await ServerFixture.Eventually(() => data.BrowsingSongId == second.Id));
        File.AppendAllText(input, "90 3C 00\n");             // a note on at velocity 0 is a note off
        await Task.Delay(300);
        Assert.NotEqual(second.Id, data.CurrentSongId);
        File.AppendAllText(input, "90 3C 64\n");             // Play
        Assert.True(await ServerFixture.Eventually(() => data.CurrentSongId == second.Id));
        await listener.SetEnabledAsync(false);
    }

    [Fact]
    public async Task Server_output_cues_go_out_of_the_musicians_port_once_each_with_bank_select_first()
    {
        var output = Port("out", "Synth");
        var keys = new Musician { Name = "Kim", Role = MusicianRole.Keys, MidiOutputDeviceName = "Synth" };
        server.Store.Current.Musicians.Add(keys);
        MusicianAction Cue(MidiCommandType command) => new()
        {
            MusicianId = keys.Id, ActionType = ActionType.SendMidiViaServerOutput, MidiCommand = command, MidiChannel = 2,
            MidiControlNumber = 7, MidiControlValue = 100, MidiProgramNumber = 5, MidiProgramBankMsb = 1, MidiProgramBankLsb = 2,
            MidiNoteNumber = 60, MidiVelocity = 90
        };
        SongPart[] parts =
        [
            new() { Name = "A", Order = 0, MusicianActions = [Cue(MidiCommandType.ControlChange)] },
            new() { Name = "B", Order = 1, MusicianActions = [Cue(MidiCommandType.ProgramChange)] },
            new() { Name = "C", Order = 2, MusicianActions = [Cue(MidiCommandType.NoteOn)] },
        ];
        var (_, song, _) = LiveSetlist(parts);
        await server.Get<MidiTransportOutputService>().SetEnabledAsync(true);
        // Emptied after output is enabled, so only lines from the triggers below are compared.
        File.WriteAllText(output, "");

        var data = server.Store.Current;
        foreach (var part in parts)
        {
            data.TriggerSong(song.Id, part.Id);
            server.Store.NotifyChanged();
            await Task.Delay(200);
        }
        server.Store.NotifyChanged();   // the same live part again sends nothing more
        await Task.Delay(200);

        // The control change is B2 07 64 (channel 2, controller 7, value 100); the program change
        // comes after bank select MSB on controller 0 and LSB on controller 32 (0x20); the note on
        // carries note 60 at velocity 90 (0x5A). Five lines in all show each part was sent once.
        Assert.Equal(["B2 07 64", "B2 00 01", "B2 20 02", "C2 05", "92 3C 5A"], File.ReadAllLines(output));
    }

    [Fact]
    public async Task An_output_port_that_goes_away_is_reported_and_reopened_when_it_comes_back()
    {
        var output = Port("out", "Drum Brain");
        var midiOutput = server.Get<MidiTransportOutputService>();
        await midiOutput.SetEnabledAsync(true);
        await midiOutput.SetDeviceNameAsync("Drum Brain");
        Assert.True(await ServerFixture.Eventually(() => midiOutput.IsDeviceOpen));

        File.Delete(output);
        Assert.True(await ServerFixture.Eventually(() => !midiOutput.IsDeviceOpen && !midiOutput.AvailableDeviceNames.Contains("Drum Brain")));
        Assert.NotNull(midiOutput.DescribeNamedDeviceProblem("Drum Brain"));

        File.WriteAllText(output, "");
        Assert.True(await ServerFixture.Eventually(() => midiOutput.IsDeviceOpen));
        midiOutput.SendNoteOn(0, 36, 100);
        Assert.Equal(["90 24 64"], File.ReadAllLines(output));
        // Clearing the device name leaves the shared program without this port for later tests.
        await midiOutput.SetDeviceNameAsync(null);
    }
}
