/*
 * Drives the transport controller against the shared server fixture's store to check how Next,
 * Previous, Play and Stop move the browsed song apart from the live song. It also checks that the
 * dashboard renders the live setlist, or redirects an empty install to the welcome page. Each test
 * first calls LiveSetlist, which adds a three-song setlist to the current data, makes it active,
 * stops the transport and selects the first song. Tests therefore start from a known state even
 * though the store is shared across the collection.
 */
using System.Net;
using StageCueLive.Server.Services;
using StageCueLive.Shared.Models;

namespace StageCueLive.Tests;

[Collection("Program")]
public sealed class DashboardJobTests(ServerFixture server)
{
    /// <summary>
    /// The setlist holds a song with one part, a break with one part, and a last song with no
    /// parts, which gives Play one song it cannot start.
    /// </summary>
    private List<Song> LiveSetlist(bool selectNextOnPlay)
    {
        List<Song> songs =
        [
            new() { Title = "First", Order = 0, DurationSeconds = 120, Parts = [new SongPart { Name = "Intro" }] },
            new() { Title = "Break", Order = 1, IsBreak = true, DurationSeconds = 60, Parts = [new SongPart { Name = "Pause" }] },
            new() { Title = "Last", Order = 2, Parts = [] },
        ];
        var setlist = new Setlist { Name = "Dashboard", Songs = songs };
        var data = server.Store.Current;
        data.Setlists.Add(setlist);
        data.ActiveSetlistId = setlist.Id;
        data.SelectNextSongOnPlay = selectNextOnPlay;
        // Stop runs before the first song is selected, so playback left over from another test in
        // the collection does not carry into this one.
        server.Get<TransportController>().Stop();
        server.Get<TransportController>().SelectSong(songs[0], suppressAutoStart: true);
        return songs;
    }

    [Fact]
    public void Play_stop_next_and_previous_move_the_browsed_and_live_song()
    {
        var songs = LiveSetlist(selectNextOnPlay: false);
        var transport = server.Get<TransportController>();
        var tracker = server.Get<SongPlaybackTracker>();
        var data = server.Store.Current;

        transport.Previous();                                  // nothing before the first song
        Assert.Equal(songs[0].Id, data.BrowsingSongId);
        transport.Next();
        Assert.Equal(songs[1].Id, data.BrowsingSongId);
        Assert.NotEqual(songs[1].Id, data.CurrentSongId);       // browsing alone isn't live

        transport.Play();
        // The break goes live because it has a part, and the tracker's total comes from its
        // DurationSeconds of 60.
        Assert.Equal((songs[1].Id, SongPlaybackState.Playing, 60), (data.CurrentSongId, tracker.State, tracker.TotalSeconds));
        transport.Next();                                      // while playing, browsing is only a preview
        Assert.Equal((songs[2].Id, songs[1].Id), (data.BrowsingSongId, data.CurrentSongId));
        transport.Play();                                      // a song without parts can't start
        Assert.Equal(songs[1].Id, data.CurrentSongId);
        transport.Next();                                      // nothing after the last song
        Assert.Equal(songs[2].Id, data.BrowsingSongId);

        transport.Stop();
        Assert.Equal(SongPlaybackState.Stopped, tracker.State);
    }

    [Fact]
    public void Select_next_on_play_previews_the_next_song_and_stop_brings_the_selection_back()
    {
        var songs = LiveSetlist(selectNextOnPlay: true);
        var transport = server.Get<TransportController>();
        var data = server.Store.Current;

        transport.Play();
        Assert.Equal((songs[0].Id, songs[1].Id), (data.CurrentSongId, data.BrowsingSongId));
        transport.Stop();
        Assert.Equal(songs[0].Id, data.BrowsingSongId);
        // The setting lives in the shared store, so it is turned back off for the other tests in
        // the collection.
        data.SelectNextSongOnPlay = false;
    }

    [Fact]
    public async Task The_dashboard_shows_the_live_setlist_and_a_blank_install_goes_to_the_welcome_page()
    {
        var songs = LiveSetlist(selectNextOnPlay: false);
        var html = await server.CreateClient().GetStringAsync("/");
        Assert.Contains("Song 1 of 3", html);
        Assert.Contains(songs[0].Title, html);

        // A blank data set with the guide not done: the Dashboard sends it to /welcome.
        File.Delete(Path.Combine(ServerFixture.DataDirectory, "setup-wizard-done.flag"));
        // Removing the flag and swapping in an empty AppData makes a blank install; the saved data
        // is put back in finally so later tests still find their setlists.
        var store = server.Get<JsonFileAppDataStore>();
        var saved = store.Current;
        store.ReplaceData(new AppData());
        try
        {
            // Redirects are not followed, so the 302 response and its Location header can be
            // checked directly.
            var response = await server.CreateClient(new() { AllowAutoRedirect = false }).GetAsync("/");
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            Assert.EndsWith("/welcome", response.Headers.Location?.OriginalString);
        }
        finally { store.ReplaceData(saved); }
    }
}
