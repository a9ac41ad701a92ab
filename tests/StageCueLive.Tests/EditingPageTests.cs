/*
 * Renders the program's Blazor pages in a bUnit context whose services fall back to a scope of the
 * real server fixture. Clicks and changes on the pages therefore act on the fixture's shared
 * store, and the tests read the effect straight from the data. Tests add their items next to
 * whatever earlier tests left in the store, so they find them by last index or by name rather than
 * by count. Deletions go through ClickAndConfirm, which checks that nothing changes until the
 * dialog's danger button is clicked. Dispose frees the bUnit context before the scope it borrows
 * services from.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using StageCueLive.Server.Pages;
using StageCueLive.Server.Services;
using StageCueLive.Server.Services.Onboarding;
using StageCueLive.Server.Shared;
using StageCueLive.Shared.Models;

namespace StageCueLive.Tests;

/// <summary>The editing pages rendered with the program's own services, driven by clicks.</summary>
[Collection("Program")]
public sealed class EditingPageTests : IDisposable
{
    private readonly ServerFixture _server;
    private readonly BunitContext _context = new();
    private readonly IServiceScope _scope;

    /// <summary>
    /// Loose JS interop lets pages make JavaScript calls that no test has set up. Each test
    /// instance creates its own scope, so scoped services are fresh per test while singletons such
    /// as the store come from the shared fixture.
    /// </summary>
    public EditingPageTests(ServerFixture server)
    {
        _server = server;
        _context.JSInterop.Mode = JSRuntimeMode.Loose;
        _scope = server.Services.CreateScope();                        // one circuit's services
        _context.Services.AddFallbackServiceProvider(_scope.ServiceProvider);
    }

    /// <summary>
    /// Read from the store on each access, since the pages edit this same data in place.
    /// </summary>
    private AppData Data => _server.Store.Current;

    private Setlist AddSetlist(params Song[] songs)
    {
        // The songs are copied into a new list, so the setlist does not share the caller's array.
        var setlist = new Setlist { Name = "Page test", Songs = [.. songs] };
        Data.Setlists.Add(setlist);
        return setlist;
    }

    /// <summary>Clicks a button that asks first, checks nothing happened yet, then confirms.</summary>
    private void ClickAndConfirm(AngleSharp.Dom.IElement button, string asked, Func<bool> done)
    {
        // The dialog host is its own component, rendered before the click so the dialog the button
        // raises has somewhere to appear.
        var host = _context.Render<ConfirmDialogHost>();
        button.Click();
        host.WaitForAssertion(() => Assert.Contains(asked, host.Find(".confirm-dialog").TextContent));
        Assert.False(done());
        host.Find(".confirm-dialog button.btn-danger").Click();
        // WaitForAssertion retries until the confirmed action has run, since it can complete after
        // the click returns.
        host.WaitForAssertion(() => Assert.True(done()));
    }

    [Fact]
    public void Setlists_page_creates_renames_duplicates_deletes_after_asking_and_makes_live()
    {
        var before = Data.Setlists.Count;
        var page = _context.Render<Setlists>();
        // Adding a setlist navigates to its editor, and the list page is rendered again to show
        // the new row.
        page.Find("button.btn-primary").Click();                       // Add Setlist, then its editor opens
        Assert.EndsWith($"/setlists/{Data.Setlists[^1].Id}", _context.Services.GetRequiredService<NavigationManager>().Uri);
        page = _context.Render<Setlists>();
        page.FindAll("input.setlist-name-input")[^1].Change("Friday");
        Assert.Equal("Friday", Data.Setlists[^1].Name);

        page.FindAll("button[title='Duplicate setlist']")[^1].Click();
        var copy = Data.Setlists[^1];
        Assert.Equal("Friday-copy", copy.Name);
        // The duplicate must get a fresh id rather than the source's.
        Assert.NotEqual(Data.Setlists[^2].Id, copy.Id);

        ClickAndConfirm(page.FindAll("button[title='Delete setlist']")[^1], "Friday-copy", () => !Data.Setlists.Contains(copy));
        // Only the copy was deleted, so one more setlist than at the start remains: the one added
        // here.
        Assert.Equal(before + 1, Data.Setlists.Count);

        // The first Make live button is used, and the active id must then name a setlist that
        // exists.
        page.FindAll("button").First(b => b.TextContent.Contains("Make live")).Click();
        Assert.Contains(Data.Setlists, s => s.Id == Data.ActiveSetlistId);
    }

    [Fact]
    public void Welcome_page_loads_the_demo_with_its_pdfs_and_is_then_done()
    {
        // Removing any earlier demo leaves Single below exactly one demo setlist to find.
        _server.Get<DemoSetlistService>().Remove();
        var page = _context.Render<Welcome>();
        page.FindAll("button").First(b => b.TextContent.Contains("Load the demo")).Click();

        page.WaitForAssertion(() => Assert.Contains(Data.Setlists, s => s.Name == DemoSetlistService.SetlistName));
        var demo = Data.Setlists.Single(s => s.Name == DemoSetlistService.SetlistName);
        Assert.Equal(2, demo.Songs.Count);
        var pdfs = Directory.GetFiles(_server.Get<ISongPdfStorage>().SongsDirectory, "demo-song-*.pdf", SearchOption.AllDirectories);
        Assert.Equal(4, pdfs.Length);
        // Loading the demo marks the setup guide done, so even a blank AppData no longer starts it
        // automatically.
        Assert.True(_server.Get<SetupWizardState>().IsDone);
        Assert.False(_server.Get<SetupWizardState>().ShouldAutoStart(new AppData()));
    }

    [Fact]
    public void Setlist_editor_adds_a_song_and_opens_it_and_deletes_a_song_after_asking()
    {
        var (opener, closer) = (new Song { Title = "Opener", Order = 0 }, new Song { Title = "Closer", Order = 1 });
        var setlist = AddSetlist(opener, closer);
        var page = _context.Render<SetlistEditor>(p => p.Add(e => e.SetlistId, setlist.Id));

        page.Find(".page-header button.btn-primary").Click();             // Add Song
        var added = setlist.Songs[^1];
        // The new song is appended with Order 2, one past the two existing songs.
        Assert.Equal((3, 2), (setlist.Songs.Count, added.Order));
        Assert.EndsWith($"/setlists/{setlist.Id}/songs/{added.Id}", _context.Services.GetRequiredService<NavigationManager>().Uri);

        // Deleting the first song renumbers the rest from zero, which moves Closer to 0 and the
        // added song to 1.
        ClickAndConfirm(page.FindAll("button[title='Delete song']")[0], "\"Opener\"", () => !setlist.Songs.Contains(opener));
        Assert.Equal((0, 1), (closer.Order, added.Order));
    }

    [Fact]
    public void Print_page_numbers_the_songs_shows_a_separator_and_leaves_out_what_is_not_printed()
    {
        var setlist = AddSetlist(
            new Song { Title = "First", DurationSeconds = 245, Order = 0 },
            new Song { Title = "Set break", IsBreak = true, Order = 1 },
            new Song { Title = "Soundcheck", IsBreak = true, NotPrinted = true, Order = 2 },
            new Song { Title = "Last", DurationSeconds = 60, Order = 3 });
        var page = _context.Render<SetlistPrint>(p => p.Add(e => e.SetlistId, setlist.Id));

        // Only real songs get print titles; the break is shown as a separator, and the NotPrinted
        // break is left out entirely.
        Assert.Equal(["First", "Last"], page.FindAll(".print-title").Select(e => e.TextContent));
        Assert.Equal("Set break", page.Find("li.print-break").TextContent);
        Assert.DoesNotContain("Soundcheck", page.Markup);
        // The summary counts the two songs and sums 245 + 60 = 305 seconds, shown as 5:05; neither
        // break adds time.
        Assert.Equal("2 songs · 5:05", page.Find(".print-summary").TextContent);
    }

    [Fact]
    public async Task Song_page_takes_a_typed_time_and_print_style_edits_parts_and_sets_a_cue_for_all_parts()
    {
        // The page re-renders on every store change, so each event is awaited until its handler ran.
        var robin = new Musician { Name = "Robin" };
        Data.Musicians.Add(robin);
        var verse = new SongPart { Name = "Verse", Order = 0 };
        var chorus = new SongPart { Name = "Chorus", Order = 1, MusicianActions = [new MusicianAction { MusicianId = robin.Id, ActionType = ActionType.SendMidi }] };
        var song = new Song { Title = "Page song", Parts = [verse, chorus] };
        var setlist = AddSetlist(song);
        // The try/finally removes the musician again, because the store is shared with the other
        // tests.
        try
        {
            var page = _context.Render<TracksEditor>(p => p.Add(e => e.SetlistId, setlist.Id).Add(e => e.SongId, song.Id));
            // 4:05 is read as 245 seconds, and text that does not parse as a time, such as 7:7x,
            // clears the duration to null.
            await page.Find("input.duration-input").ChangeAsync(new ChangeEventArgs { Value = "4:05" });
            Assert.Equal(245, song.DurationSeconds);
            await page.Find("input.duration-input").ChangeAsync(new ChangeEventArgs { Value = "7:7x" });
            Assert.Null(song.DurationSeconds);
            // Choosing separator sets IsBreak and clears NotPrinted.
            await page.Find("select.print-as-select").ChangeAsync(new ChangeEventArgs { Value = "separator" });
            Assert.Equal((true, false), (song.IsBreak, song.NotPrinted));

            await page.Find("button[title='Give Robin a cue for Verse']").ClickAsync(new());
            await page.Find("select.cue-popup-type").ChangeAsync(new ChangeEventArgs { Value = nameof(ActionType.OpenPdf) });
            // The typed path is trimmed and reduced to its file name with .pdf added, so "
            // charts\verse " becomes verse.pdf.
            await page.Find("input.pdf-path-input").ChangeAsync(new ChangeEventArgs { Value = " charts\\verse " });
            Assert.Equal("verse.pdf", verse.MusicianActions.Single().PdfPath);
            // The dialog counts the one other part, Chorus, and confirming replaces its SendMidi
            // cue with an OpenPdf cue carrying the same path.
            ClickAndConfirm(page.FindAll("button").First(b => b.TextContent.Contains("Use for all parts")),
                "1 other part(s)", () => chorus.MusicianActions.Single().ActionType == ActionType.OpenPdf);
            Assert.Equal("verse.pdf", chorus.MusicianActions.Single().PdfPath);
            await page.Find("button[title='Close (Esc)']").ClickAsync(new());

            await page.Find(".parts-section button.btn-primary").ClickAsync(new());            // Add part
            await page.FindAll("input.part-name-input")[^1].ChangeAsync(new ChangeEventArgs { Value = "Bridge" });
            var bridge = song.Parts[^1];
            // The new part is appended with Order 2, after Verse and Chorus.
            Assert.Equal(("Bridge", 2), (bridge.Name, bridge.Order));
            await page.FindAll("button[title='More: duplicate, delete']")[^1].ClickAsync(new());
            await page.Find(".part-menu button").ClickAsync(new());                            // Duplicate
            var copy = song.Parts[^1];
            // The duplicate takes the name plus -copy and the next order, 3.
            Assert.Equal(("Bridge-copy", 3), (copy.Name, copy.Order));
            await page.FindAll("button[title='More: duplicate, delete']")[1].ClickAsync(new()); // Chorus
            ClickAndConfirm(page.Find(".part-menu button.danger"), "\"Chorus\"", () => !song.Parts.Contains(chorus));
            // After Chorus is deleted, the remaining parts are renumbered 0, 1, 2 in their old
            // order.
            Assert.Equal([0, 1, 2], new[] { verse, bridge, copy }.Select(p => p.Order));
        }
        finally { Data.Musicians.Remove(robin); }
    }

    [Fact]
    public void Musicians_page_adds_names_and_sets_a_role_and_deletes_after_asking_with_their_cues()
    {
        var page = _context.Render<Musicians>();
        page.Find(".page-header button.btn-primary").Click();              // Add Musician
        var sam = Data.Musicians[^1];
        page.FindAll("input.musician-name-input")[^1].Change("Sam");
        page.FindAll("select.musician-role-select")[^1].Change(nameof(MusicianRole.Drums));
        Assert.Equal(("Sam", MusicianRole.Drums), (sam.Name, sam.Role));

        // The part holds one cue for the new musician and one for an unknown id, so the test shows
        // that deletion removes only that musician's cues.
        var part = new SongPart { MusicianActions = [new MusicianAction { MusicianId = sam.Id }, new MusicianAction { MusicianId = Guid.NewGuid() }] };
        AddSetlist(new Song { Parts = [part] });
        // The dialog names the musician with the role in brackets.
        ClickAndConfirm(page.FindAll("button[title='Delete musician']")[^1], "Sam (Drums)", () => !Data.Musicians.Contains(sam));
        Assert.DoesNotContain(part.MusicianActions, a => a.MusicianId == sam.Id);
        Assert.Single(part.MusicianActions);
    }

    public void Dispose()
    {
        // The bUnit context is disposed before the scope whose provider it uses as a fallback.
        _context.Dispose();
        _scope.Dispose();
    }
}
