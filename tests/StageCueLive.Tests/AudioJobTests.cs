using System.Net;
using System.Net.Http.Json;
using StageCueLive.AudioEngine.Protocol;
using StageCueLive.Server.Services;
using StageCueLive.Server.Services.Audio;
using StageCueLive.Shared.Models;

namespace StageCueLive.Tests;

/// <summary>
/// The Program collection runs these tests one after another on one ServerFixture, which matters
/// because each switches the server's audio and edits its shared store.
/// </summary>
[Collection("Program")]
public sealed class AudioJobTests(ServerFixture server)
{
    /// <summary>
    /// Mirrors the JSON the stems upload returns; only these four fields are read.
    /// </summary>
    private sealed record Upload(Guid FileId, int Channels, int SampleRate, double LengthSeconds);

    [Fact]
    public async Task Engine_opens_the_output_then_loads_plays_and_ends_a_song()
    {
        var engine = server.Get<AudioEngineClient>();
        await server.UseStandInAudioAsync();
        Assert.Equal(48000, engine.DeviceStatus.SampleRate);

        var raw = Path.Combine(ServerFixture.Root, "engine-job.f32");
        // 48000 / 4 = 12000 samples of 0.25, a quarter second at 48 kHz, written as raw 32-bit
        // floats.
        File.WriteAllBytes(raw, Enumerable.Repeat(0.25f, 48000 / 4).SelectMany(BitConverter.GetBytes).ToArray());
        var longer = Path.Combine(ServerFixture.Root, "engine-job-long.f32");
        // 30 s of silence: 48000 × 30 × 4 = 5,760,000 bytes.
        File.WriteAllBytes(longer, new byte[48000 * 30 * sizeof(float)]);
        string[] newer = [.. Enumerable.Repeat(longer, 8)];   // 8 tracks of 30 s take a while to decode
        var songId = Guid.NewGuid();
        // Every call reuses songId, so each load is a new version of the same song; each track's
        // id is built from its index, so ids repeat between loads.
        LoadSongCommand Load(params string[] paths) => new(songId, 48000,
            [.. paths.Select((path, i) => new TrackSpec(new Guid(i, 0, 0, new byte[8]), path, 1, new TrackMix(1, [new TrackSend(0, 0, 1)])))], null);
        // Engine events can arrive on other threads, so every add, clear and read of this list
        // takes its lock.
        var events = new List<EngineMessage>();
        void Loaded(SongLoadStateEvent e) { lock (events) events.Add(e); }
        void Transport(TransportEvent e) { lock (events) events.Add(e); }
        // Handlers go on before the first command so no early event is missed, and come off in
        // finally.
        engine.SongLoadStateChanged += Loaded;
        engine.TransportChanged += Transport;
        try
        {
            // Loading runs on its own: the test waits for this song's Loaded event, not just for
            // the send to finish.
            await engine.SendPlaybackCommandAsync(Load(raw));
            Assert.True(await ServerFixture.Eventually(() => Has<SongLoadStateEvent>(e => e.SongId == songId && e.State == SongLoadState.Loaded)));

            await engine.SendPlaybackCommandAsync(new PlayCommand(songId, 0));
            Assert.True(await ServerFixture.Eventually(() => Has<TransportEvent>(e => e.SongId == songId && e.Playing)));
            // The quarter-second track reports playing and then ended.
            Assert.True(await ServerFixture.Eventually(() => Has<TransportEvent>(e => e.SongId == songId && e.Ended)));
            Assert.NotNull(engine.Meters);

            // The loaded version asked for again while a newer one decodes stays, and plays to its end.
            lock (events) events.Clear();
            await engine.SendPlaybackCommandAsync(Load(newer));
            await engine.SendPlaybackCommandAsync(Load(raw));
            await engine.SendPlaybackCommandAsync(new PlayCommand(songId, 0));
            // Within 5 the only Ended event possible is from the 0.25 s version, since each newer
            // track lasts 30 s.
            Assert.True(await ServerFixture.Eventually(() => Has<TransportEvent>(e => e.SongId == songId && e.Ended), 5));

            // Play while a newer version decodes waits for it rather than playing the older one.
            lock (events) events.Clear();
            await engine.SendPlaybackCommandAsync(Load(newer));
            await engine.SendPlaybackCommandAsync(new PlayCommand(songId, 0));
            // A position past 0.5 s can only come from the 30 s version, because the short one
            // ends at 0.25 s, so play waited for the newer load.
            Assert.True(await ServerFixture.Eventually(() => Has<TransportEvent>(e => e.SongId == songId && e.PositionSeconds > 0.5), 5));
            await engine.SendPlaybackCommandAsync(new StopCommand());
        }
        finally
        {
            engine.SongLoadStateChanged -= Loaded;
            engine.TransportChanged -= Transport;
            // Unloading in finally leaves the engine without this song even when an assert above
            // fails.
            await engine.SendPlaybackCommandAsync(new UnloadSongCommand(songId));
        }

        // Reads under the same lock the event handlers write under.
        bool Has<T>(Func<T, bool> match) { lock (events) return events.OfType<T>().Any(match); }
    }

    [Fact]
    public async Task Stem_upload_is_stored_converted_to_the_device_rate_and_drawn()
    {
        await server.UseStandInAudioAsync();
        var client = server.CreateClient();
        using var content = new ByteArrayContent(File.ReadAllBytes(ServerFixture.ToneWav(440, 1.5)));
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/stems?name=tone.wav") { Content = content };
        // The endpoint needs this header; the next test shows a post without it refused.
        request.Headers.Add("X-SCL-Upload", "1");
        var response = await client.SendAsync(request);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var upload = await response.Content.ReadFromJsonAsync<Upload>();
        // The upload reports the file's own format, mono at 44100 Hz, not the device rate; the
        // length is rounded to hide float error.
        Assert.Equal((1, 44100, 1.5), (upload!.Channels, upload.SampleRate, Math.Round(upload.LengthSeconds, 3)));

        // The conversion runs for stems a song uses.
        var song = new Song { Playback = new SongPlayback { Tracks = [new PlaybackTrack { FileId = upload.FileId }] } };
        server.Store.Current.Setlists.Add(new Setlist { Name = "Stems", Songs = [song] });
        // NotifyChanged saves the store and raises Changed, so the stem becomes one a song uses.
        server.Store.NotifyChanged();
        var stems = server.Get<StemLibrary>();
        // Conversion gets a longer limit (20), and the stem's error is the failure message.
        Assert.True(await ServerFixture.Eventually(() => stems.StatusOf(upload.FileId).State == StemCacheState.Ready, 20),
            stems.StatusOf(upload.FileId).Error);
        // 1.5 s at 48000 Hz mono float is 1.5 × 48000 × 4 = 288000 bytes, allowed to be off by 48
        // samples (192 bytes).
        Assert.Equal(1.5 * 48000 * sizeof(float), new FileInfo(stems.CachePath(upload.FileId, 48000)).Length, 48.0 * 4);
        // The loudest of 10 peaks must lie between 0.25 and 0.35, tying the drawing to the tone's
        // level.
        Assert.InRange(stems.PeaksFor(upload.FileId, 10).Max(), 0.25f, 0.35f);

        song.Playback.Tracks.Clear();
        server.Store.NotifyChanged();
        stems.DeleteIfUnused(upload.FileId);
        // Once no song uses the stem, DeleteIfUnused removes its 48 kHz cache file.
        Assert.False(File.Exists(stems.CachePath(upload.FileId, 48000)));
    }

    [Fact]
    public async Task Stem_upload_is_refused_without_its_header_and_for_a_file_that_is_not_audio()
    {
        var client = server.CreateClient();
        var plain = await client.PostAsync("/api/stems?name=a.wav", new ByteArrayContent([1, 2, 3]));
        // Without X-SCL-Upload the post is refused with 400, though the name ends in .wav.
        Assert.Equal(HttpStatusCode.BadRequest, plain.StatusCode);

        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/stems?name=notes.wav")
        { Content = new StringContent("not audio at all") };
        request.Headers.Add("X-SCL-Upload", "1");
        var refused = await client.SendAsync(request);
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        // With the header, text that is not audio is refused with 400 and an error message.
        Assert.Contains("Unsupported or unreadable", await refused.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Play_on_a_song_with_audio_moves_the_live_part_with_the_position_and_back_at_the_end()
    {
        // The returned bus is the one the track is routed to below.
        var bus = await server.UseStandInAudioAsync();
        var stems = server.Get<StemLibrary>();
        await using var wav = File.OpenRead(ServerFixture.ToneWav(660, 2));
        // The stem is saved straight through StemLibrary rather than over HTTP.
        var (fileId, info) = await stems.SaveUploadAsync("tone.wav", wav, default);
        var verse = new SongPart { Name = "Verse", Order = 0, StartSeconds = 0 };
        // In the 2 s tone, Verse runs from 0 s and Chorus from 1 s.
        var chorus = new SongPart { Name = "Chorus", Order = 1, StartSeconds = 1 };
        var song = new Song
        {
            Title = "With audio", Parts = [verse, chorus],
            Playback = new SongPlayback { Tracks = [new PlaybackTrack { FileId = fileId, BusId = bus.Id, LengthSeconds = info.LengthSeconds }] }
        };
        song.SyncDurationFromAudio();
        var setlist = new Setlist { Name = "Live audio", Songs = [song] };
        var data = server.Store.Current;
        data.Setlists.Add(setlist);
        data.ActiveSetlistId = setlist.Id;
        // The song is browsed at Verse in the active setlist, so Play starts from there.
        data.Browse(song.Id, verse.Id);
        server.Store.NotifyChanged();
        // Both the 48 kHz cache and the built-in load must be ready before Play, or playback would
        // have nothing to start.
        Assert.True(await ServerFixture.Eventually(() => stems.IsReady(fileId, 48000), 20));

        var builtIn = server.Get<BuiltInPlaybackService>();
        Assert.True(await ServerFixture.Eventually(() => builtIn.LoadStateOf(song.Id) == SongLoadState.Loaded, 20));
        server.Get<TransportController>().Play();

        Assert.Equal(song.Id, data.CurrentSongId);
        // LastProblem is shown as the message when playback did not start.
        Assert.True(builtIn.IsPlaying, builtIn.LastProblem);
        Assert.True(await ServerFixture.Eventually(() => data.CurrentPartId == chorus.Id, 5));
        // After the tone's 2 s end, playback stops and the live part goes back to Verse.
        Assert.True(await ServerFixture.Eventually(() => !builtIn.IsPlaying && data.CurrentPartId == verse.Id, 5));
        Assert.Equal(SongPlaybackState.Stopped, server.Get<SongPlaybackTracker>().State);
    }
}
