/*
 * Checks the live setlist before a show and returns a PreShowReport listing what is ready and what
 * would not play. Run finds the active setlist, stops with a single Problem if there is none or it
 * has no songs, and otherwise calls the audio, band, song and cue checks in a fixed order. Each
 * check appends PreShowItem entries to one shared list, so the report reads in that order. Facts
 * about devices, files and tablets come only from the PreShowEnvironment, while AppData supplies
 * the show itself. Most items carry a link path to the page where the thing can be fixed.
 */
using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Services;

/// <summary>
/// Looks at everything that belongs to tonight's show and says what is
/// missing -- a click track with no outputs, a cue with no PDF, a MIDI
/// device that is not connected.
/// </summary>
/// <remarks>
/// This check does not build anything. It reads the show and says what would
/// not play, before anyone has to listen.
/// </remarks>
public static class PreShowCheck
{
    /// <summary>Runs the check for the live setlist.</summary>
    public static PreShowReport Run(AppData data, PreShowEnvironment env)
    {
        var items = new List<PreShowItem>();

        // Tonight's show is the live setlist.
        var setlist = data.Setlists.FirstOrDefault(s => s.Id == data.ActiveSetlistId);
        // A null here covers both an unset ActiveSetlistId and an id that matches no setlist;
        // either way the report holds this one Problem and nothing else.
        if (setlist is null)
        {
            items.Add(new PreShowItem(CheckSeverity.Problem, "Setlist",
                "No setlist is live.", "/setlists", "Make one live"));
            return new PreShowReport(items);
        }

        // Songs are sorted by Order once here, and every check below walks this same list, so the
        // segue check's next song is the next one in running order.
        var songs = setlist.Songs.OrderBy(s => s.Order).ToList();
        if (songs.Count == 0)
        {
            items.Add(new PreShowItem(CheckSeverity.Problem, "Setlist",
                $"\"{setlist.Name}\" has no songs.", $"/setlists/{setlist.Id}", "Add songs"));
            return new PreShowReport(items);
        }

        // The link builder is passed in so each check can point at a song page without knowing the
        // setlist id.
        CheckAudio(data, env, setlist, songs, items, s => $"/setlists/{setlist.Id}/songs/{s.Id}");

        // Away musicians are listed as a single Warning naming all of them, not one item per
        // musician.
        var away = data.Musicians.Where(m => m.Away).Select(m => m.Name).ToList();
        if (away.Count > 0)
        {
            items.Add(new PreShowItem(CheckSeverity.Warning, "Band",
                $"Set to away: {string.Join(", ", away)}. Their parts play from the tracks, " +
                "so with them on stage the part sounds twice.", "/musicians", "Musicians"));
        }

        CheckSongs(songs, items, s => $"/setlists/{setlist.Id}/songs/{s.Id}");
        CheckCues(data, env, songs, items, s => $"/setlists/{setlist.Id}/songs/{s.Id}");

        return new PreShowReport(items);
    }

    /// <summary>
    /// Adds nothing if no song in the setlist is built-in. A disabled audio setting or a device
    /// problem each add one Problem and end the audio check, so per-song findings only appear once
    /// a device is running.
    /// </summary>
    private static void CheckAudio(
        AppData data, PreShowEnvironment env, Setlist setlist,
        List<Song> songs, List<PreShowItem> items, Func<Song, string> songLink)
    {
        var builtIn = songs.Where(s => s.IsBuiltIn).ToList();

        // No song uses the audio: say nothing.
        if (builtIn.Count == 0) return;

        // Audio is off in the settings: one line, not one per song.
        if (!env.AudioEnabled)
        {
            items.Add(new PreShowItem(CheckSeverity.Problem, "Audio",
                $"{builtIn.Count} song(s) have audio, but built-in playback is switched off.",
                "/settings?tab=audio", "Settings > Audio"));
            return;
        }

        var problem = env.AudioDeviceProblem;
        if (problem is not null)
        {
            items.Add(new PreShowItem(CheckSeverity.Problem, "Audio", problem,
                "/settings?tab=audio", "Settings > Audio"));
            return;
        }
        // This Ok line is added before the bus and song checks, so the Audio area can hold it next
        // to later Problems.
        items.Add(new PreShowItem(CheckSeverity.Ok, "Audio",
            $"Audio interface running: {env.AudioDeviceDescription}."));

        // A bus on an output the chosen device does not have stays silent.
        var buses = data.AudioSettings.Buses;
        // An output index equal to or above DeviceOutputs counts as missing, so indices run from
        // zero. With 2 device outputs, a stereo bus on outputs 1 and 2 has a max of 2 and is
        // flagged.
        foreach (var bus in buses.Where(b => b.Outputs.Max() >= env.DeviceOutputs))
        {
            // For a stereo bus starting at output 4 this reads "outputs 4+5"; a mono bus reads
            // "output 4".
            var placed = bus.Stereo
                ? $"outputs {bus.FirstOutput}+{bus.FirstOutput + 1}"
                : $"output {bus.FirstOutput}";
            items.Add(new PreShowItem(CheckSeverity.Problem, "Audio",
                $"Bus \"{bus.Name}\" uses {placed}, but the interface has {env.DeviceOutputs} outputs: it stays silent.",
                "/settings?tab=audio", "Settings > Audio"));
        }

        // Counts only songs flagged by SongAudioProblem; the unrouted-track findings below do not
        // raise it, so the closing Ok line can still appear beside them.
        var songsWithProblem = 0;
        foreach (var song in builtIn)
        {
            var songProblem = env.SongAudioProblem(song);
            if (songProblem is not null)
            {
                songsWithProblem++;
                items.Add(new PreShowItem(CheckSeverity.Problem, "Audio",
                    $"{SongName(song)}: {songProblem}", songLink(song), "Open song"));
            }

            // A track on no bus, or on one that does not exist, plays into
            // nothing: the sound is there in the file and nobody hears it.
            var busIds = buses.Select(b => b.Id).ToHashSet();
            // Muted tracks are ignored. A track counts as unrouted when it has no BusId or its
            // BusId matches none of the configured buses.
            var unrouted = song.Playback.Tracks
                .Where(t => !t.Muted && (t.BusId is null || !busIds.Contains(t.BusId.Value)))
                .Select(t => t.Name)
                .ToList();
            if (unrouted.Count > 0)
            {
                // With one track this reads "\"Bass\" has no output, so it isn't heard"; with two
                // it switches to "have" and "they aren't".
                items.Add(new PreShowItem(CheckSeverity.Problem, "Audio",
                    $"{SongName(song)}: {Quote(unrouted)} {(unrouted.Count == 1 ? "has" : "have")} no output, " +
                    $"so {(unrouted.Count == 1 ? "it isn't" : "they aren't")} heard.",
                    songLink(song), "Open song"));
            }
        }
        if (songsWithProblem == 0)
        {
            items.Add(new PreShowItem(CheckSeverity.Ok, "Audio",
                $"The audio of all {builtIn.Count} song(s) is ready to play."));
        }
    }

    /// <summary>
    /// Any item added here, Warning or Problem, withholds the closing Ok line. Songs without
    /// built-in audio always add a Warning, so that line only appears when every song is built-in
    /// and passes.
    /// </summary>
    private static void CheckSongs(List<Song> songs, List<PreShowItem> items, Func<Song, string> songLink)
    {
        var before = items.Count;

        for (var i = 0; i < songs.Count; i++)
        {
            var song = songs[i];
            var playback = song.Playback;

            // A segue only goes on into a next song that has audio and only
            // when this one ends.
            if (playback is not null && playback.Segue)
            {
                var next = i + 1 < songs.Count ? songs[i + 1] : null;
                // Loop is tested first, so a looping last song reports "Repeat is on" rather than
                // "it is the last song". A null result means the segue can go on and nothing is
                // added.
                var stuck = playback.Loop
                    ? "Repeat is on, so it never ends"
                    : next is null ? "it is the last song"
                                   : !next.IsBuiltIn ? $"{SongName(next)} has no audio"
                                                     : null;
                if (stuck is not null)
                {
                    items.Add(new PreShowItem(CheckSeverity.Warning, "Songs",
                        $"{SongName(song)}: the segue won't go on: {stuck}.",
                        songLink(song), "Open song"));
                }
            }

            if (song.Parts.Count == 0)
            {
                items.Add(new PreShowItem(CheckSeverity.Problem, "Songs",
                    $"{SongName(song)} has no parts, so it can't be started.",
                    songLink(song), "Open song"));
                // A song with no parts skips the audio and start-time checks below, giving one
                // item for that song.
                continue;
            }

            if (song.IsBuiltIn)
            {
                // A part with no start time is never reached by itself: the
                // tablets only get it when the operator jumps to it.
                var unstamped = song.Parts.Where(p => p.StartSeconds is null).Select(PartName).ToList();
                // PartName turns blank part names into "New Part", so the message never shows an
                // empty quoted name.
                if (unstamped.Count > 0)
                {
                    items.Add(new PreShowItem(CheckSeverity.Warning, "Songs",
                        $"{SongName(song)}: {Quote(unstamped)} {(unstamped.Count == 1 ? "has" : "have")} no start time, " +
                        $"so the tablets never get {(unstamped.Count == 1 ? "it" : "them")} by themselves.",
                        songLink(song), "Open song"));
                }
            }
            else
            {
                // A song without audio only counts down on the Dashboard.
                var noAudio = song.DurationSeconds is > 0
                    ? $"{SongName(song)} has no audio: nothing plays, the Dashboard only counts down."
                    : $"{SongName(song)} has no audio and no time: the Dashboard counts down 5:00.";
                // DurationSeconds of null or zero picks the second message, which states the 5:00
                // countdown.
                items.Add(new PreShowItem(CheckSeverity.Warning, "Songs", noAudio,
                    songLink(song), "Open song"));
            }
        }

        // Only when no song added anything.
        if (items.Count == before)
        {
            items.Add(new PreShowItem(CheckSeverity.Ok, "Songs",
                $"All {songs.Count} songs have their parts in place."));
        }
    }

    private static void CheckCues(
        AppData data, PreShowEnvironment env,
        List<Song> songs, List<PreShowItem> items, Func<Song, string> songLink)
    {
        // Keys musicians by Id; cues whose MusicianId matches no musician are dropped below and
        // never reported.
        var musicians = data.Musicians.ToDictionary(m => m.Id);

        // Flattens every cue of every part into (song, part, cue, musician) tuples that the PDF,
        // MIDI and tablet checks all read.
        var cues = songs
            .SelectMany(song => song.Parts
                .SelectMany(part => part.MusicianActions
                    .Select(cue => (song, part, cue))))
            .Where(c => musicians.ContainsKey(c.cue.MusicianId))
            .Select(c => (c.song, c.part, c.cue, m: musicians[c.cue.MusicianId]))
            .ToList();

        // ---- PDFs: one report per song, musician and file, so a part
        //      repeated four times is one complaint.
        var pdfProblems = 0;
        // The group key trims the path and maps null to empty, so a missing path and a
        // whitespace-only one both land in the no-file branch, and one file used in four parts of
        // a song is one item.
        foreach (var group in cues
            .Where(c => c.cue.ActionType == ActionType.OpenPdf)
            .GroupBy(c => (c.song, c.m, path: c.cue.PdfPath?.Trim() ?? "")))
        {
            var (song, m, path) = group.Key;
            if (path.Length == 0)
            {
                pdfProblems++;
                items.Add(new PreShowItem(CheckSeverity.Problem, "PDFs",
                    $"{SongName(song)} - {m.Name}: a PDF cue has no file chosen.",
                    songLink(song), "Open song"));
            }
            else if (!env.PdfExists(m, song, path))
            {
                pdfProblems++;
                items.Add(new PreShowItem(CheckSeverity.Problem, "PDFs",
                    $"{SongName(song)} - {m.Name}: \"{path}\" isn't there, so the tablet stays empty.",
                    songLink(song), "Open song"));
            }
        }
        // The Ok line needs at least one PDF cue and no PDF problem; its file count is the
        // distinct song, musician and path combinations.
        if (cues.Any(c => c.cue.ActionType == ActionType.OpenPdf) && pdfProblems == 0)
        {
            items.Add(new PreShowItem(CheckSeverity.Ok, "PDFs",
                $"All PDFs are there ({cues.Where(c => c.cue.ActionType == ActionType.OpenPdf).Select(c => new { c.song, c.m, Path = c.cue.PdfPath }).Distinct().Count()} files)."));
        }

        // ---- MIDI: the device or the OSC target that makes the cue do
        //      anything. Two different faults, but both mean a cue that
        //      never reaches its device.
        var itemsBeforeMidi = items.Count;
        // Grouped per musician, so each disconnected output gives one item that states how many
        // cues it would have carried.
        foreach (var group in cues
            .Where(c => c.cue.ActionType == ActionType.SendMidiViaServerOutput)
            .GroupBy(c => c.m))
        {
            var m = group.Key;
            // With no device name set, the link goes to the MIDI settings page instead of the
            // musician list; TrimEnd drops the trailing space when the device problem text is null
            // or empty.
            if (!env.MidiDeviceOpen(m.MidiOutputDeviceName))
            {
                items.Add(new PreShowItem(CheckSeverity.Problem, "MIDI",
                    ($"{m.Name}: the MIDI output isn't connected, so {group.Count()} cue(s) send nothing. " +
                    $"{env.MidiDeviceProblem(m.MidiOutputDeviceName)}").TrimEnd(),
                    string.IsNullOrWhiteSpace(m.MidiOutputDeviceName) ? "/settings?tab=midi" : "/musicians",
                    string.IsNullOrWhiteSpace(m.MidiOutputDeviceName) ? "Settings > MIDI" : "Musicians"));
            }
        }
        foreach (var group in cues
            .Where(c => c.cue.ActionType == ActionType.SendMidiViaOsc)
            .GroupBy(c => c.m))
        {
            var m = group.Key;
            // This is the same host-and-port test under which the broadcaster skips an OSC send,
            // so a flagged musician's cues are never sent.
            if (string.IsNullOrWhiteSpace(m.OscTargetHost) || m.OscTargetPort is null)
            {
                items.Add(new PreShowItem(CheckSeverity.Problem, "MIDI",
                    $"{m.Name} has no OSC target, so {group.Count()} MIDI-via-OSC cue(s) send nothing.",
                    "/musicians", "Musicians"));
            }
        }
        var midiCueCount = cues.Count(c => c.cue.ActionType is ActionType.SendMidiViaServerOutput or ActionType.SendMidiViaOsc);
        // The MIDI Ok line needs at least one MIDI cue and no item added by either MIDI loop
        // above.
        if (midiCueCount > 0 && items.Count == itemsBeforeMidi)
        {
            items.Add(new PreShowItem(CheckSeverity.Ok, "MIDI",
                $"All MIDI devices and OSC targets are set ({midiCueCount} cues)."));
        }

        // ---- Tablets: only for musicians that actually show something.
        var tabletMusicians = cues
            .Where(c => !c.song.IsBreak && c.cue.ActionType is ActionType.OpenPdf or ActionType.SendMidi)
            .Select(c => c.m).Distinct().ToList();
        // Only musicians with a PDF or SendMidi cue in a song that is not a break are checked;
        // Distinct keeps each musician once however many cues they have.
        var offline = tabletMusicians.Where(m => !env.TabletConnected(m)).Select(m => m.Name).ToList();
        if (offline.Count > 0)
        {
            items.Add(new PreShowItem(CheckSeverity.Warning, "Tablets",
                $"Not connected yet: {string.Join(", ", offline)}.", "/settings?tab=tablets", "Connect a tablet"));
        }
        else if (tabletMusicians.Count > 0)
        {
            items.Add(new PreShowItem(CheckSeverity.Ok, "Tablets",
                $"All {tabletMusicians.Count} tablets with cues are connected."));
        }
    }

    /// <summary>
    /// Blank titles show as "New Song", so messages never contain an empty name.
    /// </summary>
    private static string SongName(Song song) =>
        string.IsNullOrWhiteSpace(song.Title) ? "New Song" : song.Title;

    private static string PartName(SongPart part) =>
        string.IsNullOrWhiteSpace(part.Name) ? "New Part" : part.Name;

    /// <summary>
    /// Wraps each name in double quotes and joins them with commas, for example "Intro", "Verse".
    /// </summary>
    private static string Quote(List<string> names) =>
        string.Join(", ", names.Select(n => $"\"{n}\""));
}
