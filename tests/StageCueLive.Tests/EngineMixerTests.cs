/*
 * Feeds the audio engine's mixer songs built from temporary raw-float files and reads its
 * interleaved two-output buffer in 100-frame blocks. The tests cover fade-in, end detection, stop,
 * seek, looping, trimmed ends, segues and output pings. At 1000 Hz one frame is one millisecond,
 * which keeps positions easy to trace. Each test gets a new mixer, and Dispose releases every
 * loaded song and deletes its files.
 */
using StageCueLive.AudioEngine.Core;
using StageCueLive.AudioEngine.Decoding;
using StageCueLive.AudioEngine.Protocol;

namespace StageCueLive.Tests;

/// <summary>The mixer on a short mono song at 1000 Hz, two outputs, read block by block.</summary>
public sealed class EngineMixerTests : IDisposable
{
    private const int Rate = 1000, Block = 100;
    private readonly List<LoadedSong> _songs = [];
    private readonly EngineMixer _mixer = new(Rate, 2);

    /// <summary>A song whose samples all hold <paramref name="value"/>, sent to output 0 at unity.</summary>
    private LoadedSong Song(float value, int frames, double? end = null)
    {
        // Each sample is written as a 4-byte float, so LoadRawFloat reads the file back as frames
        // of one channel.
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, Enumerable.Repeat(value, frames).SelectMany(BitConverter.GetBytes).ToArray());
        var track = new LoadedTrack(Guid.NewGuid(), path, 1, SampleBuffer.LoadRawFloat(path, default),
            new TrackMix(1f, [new TrackSend(0, 0, 1f)]));
        // end is a trim point in seconds; left null, the song plays to the end of its audio.
        var song = new LoadedSong(Guid.NewGuid(), Rate, [track], end);
        _songs.Add(song);
        return song;
    }

    /// <summary>Output 0 of the next block.</summary>
    private float[] ReadBlock()
    {
        // The buffer interleaves both outputs, so output 0 sits at every even index.
        var buffer = new float[Block * 2];
        _mixer.Read(buffer, 0, buffer.Length);
        return Enumerable.Range(0, Block).Select(i => buffer[i * 2]).ToArray();
    }

    [Fact]
    public void Play_fades_in_then_plays_the_track_and_ends_once()
    {
        // 250 frames last two and a half blocks, so the third block is half audio and half
        // silence, and the position stops at 250.
        _mixer.Play(Song(0.5f, 250), 0);

        var first = ReadBlock();
        Assert.True(first[0] < 0.05f && Math.Abs(first[^1] - 0.5f) < 0.01f);   // ramps in from silence
        Assert.All(ReadBlock(), v => Assert.Equal(0.5f, v, 3));
        var last = ReadBlock();
        Assert.All(last[..50], v => Assert.Equal(0.5f, v, 3));
        Assert.All(last[50..], v => Assert.Equal(0f, v));
        Assert.False(_mixer.IsPlaying);
        // TakeEnded reports the end once and then clears it.
        Assert.True(_mixer.TakeEnded());
        Assert.False(_mixer.TakeEnded());
        Assert.Equal(250, _mixer.PositionFrames);
    }

    [Fact]
    public void Stop_ramps_the_block_to_silence_and_seek_moves_the_position()
    {
        _mixer.Play(Song(0.5f, 1000), 0);
        ReadBlock();
        // Seeking to frame 600 and reading one block puts the position at 700.
        _mixer.Seek(600);
        ReadBlock();
        Assert.Equal(700, _mixer.PositionFrames);

        _mixer.Stop();
        // Stop fades the next block to silence and does not count as the song ending.
        var stopped = ReadBlock();
        Assert.Equal(0f, stopped[^1], 3);
        Assert.False(_mixer.IsPlaying);
        Assert.False(_mixer.TakeEnded());
        Assert.All(ReadBlock(), v => Assert.Equal(0f, v));
    }

    [Fact]
    public void A_looping_song_starts_again_at_its_end()
    {
        // Four blocks are 400 frames, which a 150-frame loop wraps to 400 % 150 = 100.
        _mixer.Play(Song(0.5f, 150), 0, loop: true);
        for (var i = 0; i < 4; i++) ReadBlock();

        Assert.True(_mixer.IsPlaying);
        Assert.Equal(400 % 150, _mixer.PositionFrames);
        Assert.All(ReadBlock(), v => Assert.Equal(0.5f, v, 3));
    }

    [Fact]
    public void A_trimmed_end_stops_before_the_audio_runs_out_with_a_fade()
    {
        // An end of 0.2 s is 200 frames, well before the 1000 frames of audio, and the second
        // block fades to near zero by its last frame.
        var song = Song(0.5f, 1000, end: 0.2);
        Assert.True(song.EndsBeforeAudio);
        _mixer.Play(song, 0);
        ReadBlock();

        var last = ReadBlock();
        Assert.True(last[^1] < 0.05f);
        Assert.True(_mixer.TakeEnded());
        Assert.Equal(200, _mixer.PositionFrames);
    }

    [Fact]
    public void Segue_waits_the_gap_then_plays_the_next_song_and_reports_it()
    {
        var first = Song(0.5f, 100);
        var next = Song(0.25f, 1000);
        _mixer.Play(first, 0);
        // The 100-frame first song fills block one, and the 150-frame gap fills block two and half
        // of block three, so the next song starts at frame 50 of block three.
        _mixer.SetNext(next, gapFrames: 150, loop: false);

        ReadBlock();
        Assert.All(ReadBlock(), v => Assert.Equal(0f, v));   // the gap
        var block = ReadBlock();
        Assert.All(block[..50], v => Assert.Equal(0f, v));
        Assert.All(block[50..], v => Assert.Equal(0.25f, v, 3));   // preset to its mix: no fade-in
        // TakeSegued gives the id of the song that was left, and a segue does not count as an end.
        Assert.Equal(first.Id, _mixer.TakeSegued());
        Assert.Equal(next, _mixer.Song);
        Assert.False(_mixer.TakeEnded());
    }

    [Fact]
    public void Ping_beeps_only_on_the_outputs_asked_for()
    {
        // Only output 1 is asked for, so output 0 must stay silent.
        _mixer.Ping([1]);
        var buffer = new float[400 * 2];
        _mixer.Read(buffer, 0, buffer.Length);

        Assert.All(Enumerable.Range(0, 400), i => Assert.Equal(0f, buffer[i * 2]));
        Assert.Contains(Enumerable.Range(0, 400), i => Math.Abs(buffer[i * 2 + 1]) > 0.05f);
    }

    [Fact]
    public void The_whole_buffer_is_cleared_when_NAudio_hands_over_bytes_as_floats()
    {
        // The device path: a byte buffer read through ToWaveProvider, as the backends do.
        var provider = NAudio.Wave.WaveExtensionMethods.ToWaveProvider(_mixer);
        // The buffer starts out nonzero, showing that the mixer clears every byte when it has
        // nothing to play.
        var bytes = Enumerable.Repeat((byte)0x3F, Block * 2 * 4).ToArray();
        provider.Read(bytes, 0, bytes.Length);

        Assert.All(bytes, b => Assert.Equal(0, b));
    }

    public void Dispose()
    {
        // Songs are disposed before their files are deleted.
        foreach (var song in _songs)
        {
            song.Dispose();
            foreach (var track in song.Tracks) File.Delete(track.Path);
        }
    }
}
