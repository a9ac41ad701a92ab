/*
 * Runs the pre-show check against small shows and an environment built from lambdas that answer
 * for PDFs, tablets, MIDI ports and audio, then finds items by severity, area and message text.
 * The environment defaults to everything healthy, so each test switches on only the failure it is
 * about.
 */
using StageCueLive.Server.Services;
using StageCueLive.Shared.Models;

namespace StageCueLive.Tests;

public sealed class PreShowCheckTests
{
    /// <summary>
    /// Each callback ignores its arguments, so one flag fails every PDF, tablet or MIDI port at
    /// once.
    /// </summary>
    private static PreShowEnvironment Environment(bool pdfExists = true, bool tablets = true, bool midiOpen = true,
        string? audioProblem = null, int outputs = 8) => new(
        AudioEnabled: true, AudioDeviceProblem: audioProblem, AudioDeviceDescription: "Stand-in output, 48000 Hz, 8 outputs",
        DeviceOutputs: outputs, SongAudioProblem: _ => null, PdfExists: (_, _, _) => pdfExists,
        TabletConnected: _ => tablets, MidiDeviceOpen: _ => midiOpen, MidiDeviceProblem: _ => "Press Refresh.");

    /// <summary>
    /// Gil has a MIDI output device name, while Dee has neither that nor an OSC target; the one
    /// song is 100 s long with a single part A.
    /// </summary>
    private static (AppData Data, Musician Guitar, Musician Drums) Show(params MusicianAction[] cues)
    {
        var guitar = new Musician { Name = "Gil", Role = MusicianRole.Guitar, MidiOutputDeviceName = "Synth" };
        var drums = new Musician { Name = "Dee", Role = MusicianRole.Drums };
        var song = new Song { Title = "Song", DurationSeconds = 100, Parts = [new SongPart { Name = "A", MusicianActions = [.. cues] }] };
        var setlist = new Setlist { Name = "Show", Songs = [song] };
        return (new AppData { Musicians = [guitar, drums], Setlists = [setlist], ActiveSetlistId = setlist.Id }, guitar, drums);
    }

    /// <summary>
    /// Every cue gets a control change command, whatever its action type.
    /// </summary>
    private static MusicianAction Cue(Musician m, ActionType type, string? pdf = null) =>
        new() { MusicianId = m.Id, ActionType = type, PdfPath = pdf, MidiCommand = MidiCommandType.ControlChange };

    [Fact]
    public void Missing_pdf_closed_midi_port_and_missing_osc_target_are_problems_with_their_links()
    {
        var (data, guitar, drums) = Show();
        var part = data.Setlists[0].Songs[0].Parts[0];
        // Gil's PDF cue and server-output MIDI cue meet the missing PDF and the closed port; Dee's
        // OSC cue meets the missing OSC target.
        part.MusicianActions.AddRange([Cue(guitar, ActionType.OpenPdf, "chart.pdf"), Cue(guitar, ActionType.SendMidiViaServerOutput), Cue(drums, ActionType.SendMidiViaOsc)]);

        var report = PreShowCheck.Run(data, Environment(pdfExists: false, midiOpen: false));

        var problems = report.Items.Where(i => i.Severity == CheckSeverity.Problem).ToList();
        Assert.Contains(problems, i => i.Area == "PDFs" && i.Message.Contains("\"chart.pdf\" isn't there") && i.Link!.StartsWith("/setlists/"));
        Assert.Contains(problems, i => i.Area == "MIDI" && i.Message.StartsWith("Gil: the MIDI output isn't connected") && i.Link == "/musicians");
        Assert.Contains(problems, i => i.Area == "MIDI" && i.Message.StartsWith("Dee has no OSC target") && i.Link == "/musicians");
        Assert.Equal(CheckSeverity.Problem, report.Worst);

        // Giving Dee a host and port, with a healthy environment, clears all three problems.
        drums.OscTargetHost = "127.0.0.1";
        drums.OscTargetPort = 9000;
        var fixedReport = PreShowCheck.Run(data, Environment());
        Assert.Equal(0, fixedReport.Problems);
        Assert.Contains(fixedReport.Items, i => i.Severity == CheckSeverity.Ok && i.Area == "MIDI");
    }

    [Fact]
    public void Tablet_musicians_not_connected_and_songs_without_audio_or_parts_are_warned_about()
    {
        var (data, guitar, _) = Show();
        // The SendMidi cue makes Gil a tablet musician, so the disconnected tablet is warned
        // about.
        data.Setlists[0].Songs[0].Parts[0].MusicianActions.Add(Cue(guitar, ActionType.SendMidi));
        // A second song with neither parts nor audio.
        data.Setlists[0].Songs.Add(new Song { Title = "Empty", Order = 1 });

        var report = PreShowCheck.Run(data, Environment(tablets: false));

        Assert.Contains(report.Items, i => i.Severity == CheckSeverity.Warning && i.Area == "Tablets" && i.Message.Contains("Gil"));
        Assert.Contains(report.Items, i => i.Severity == CheckSeverity.Warning && i.Message == "Song has no audio: nothing plays, the Dashboard only counts down.");
        Assert.Contains(report.Items, i => i.Severity == CheckSeverity.Problem && i.Message.StartsWith("Empty has no parts"));
    }

    [Fact]
    public void Audio_problems_stop_the_audio_checks_and_a_bus_past_the_outputs_is_silent()
    {
        var (data, _, _) = Show();
        var bus = new OutputBus { Name = "Click", FirstOutput = 3, Stereo = false };
        data.AudioSettings.Buses.Add(bus);
        var song = data.Setlists[0].Songs[0];
        song.Playback = new SongPlayback { Tracks = [new PlaybackTrack { Name = "click", BusId = bus.Id }] };
        song.Parts[0].StartSeconds = 0;

        var down = PreShowCheck.Run(data, Environment(audioProblem: "The audio engine is starting."));
        // While the engine reports a problem, that is the only Audio item, and the bus and track
        // checks are skipped.
        Assert.Single(down.Items, i => i.Area == "Audio");

        // Output 3 on a two-output device is past the end, so the Click bus is reported.
        var small = PreShowCheck.Run(data, Environment(outputs: 2));
        Assert.Contains(small.Items, i => i.Severity == CheckSeverity.Problem && i.Message.Contains("Bus \"Click\" uses output 3"));
        // With the default 8 outputs, the same show has no problem at all.
        Assert.DoesNotContain(PreShowCheck.Run(data, Environment()).Items, i => i.Severity == CheckSeverity.Problem);
    }

    [Fact]
    public void No_live_setlist_is_the_one_problem()
    {
        // An empty AppData has no active setlist, and nothing else is checked.
        var report = PreShowCheck.Run(new AppData(), Environment());
        Assert.Equal("No setlist is live.", Assert.Single(report.Items).Message);
    }
}
