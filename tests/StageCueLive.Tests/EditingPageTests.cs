using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using StageCueLive.Server.Pages;
using StageCueLive.Server.Services;
using StageCueLive.Server.Services.Licensing;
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

    public EditingPageTests(ServerFixture server)
    {
        _server = server;
        _context.JSInterop.Mode = JSRuntimeMode.Loose;
        foreach (var type in new[] { typeof(IAppDataStore), typeof(LicenseService), typeof(DemoSetlistService), typeof(SetupWizardState), typeof(ISongPdfStorage) })
            _context.Services.AddSingleton(type, server.Services.GetRequiredService(type));
        _context.Services.AddScoped<ConfirmDialogService>();
    }

    private AppData Data => _server.Store.Current;

    [Fact]
    public void Setlists_page_creates_renames_duplicates_deletes_after_asking_and_makes_live()
    {
        var before = Data.Setlists.Count;
        var page = _context.Render<Setlists>();
        page.Find("button.btn-primary").Click();                       // Add Setlist, then its editor opens
        Assert.EndsWith($"/setlists/{Data.Setlists[^1].Id}", _context.Services.GetRequiredService<NavigationManager>().Uri);
        page = _context.Render<Setlists>();
        page.FindAll("input.setlist-name-input")[^1].Change("Friday");
        Assert.Equal("Friday", Data.Setlists[^1].Name);

        page.FindAll("button[title='Duplicate setlist']")[^1].Click();
        var copy = Data.Setlists[^1];
        Assert.Equal("Friday-copy", copy.Name);
        Assert.NotEqual(Data.Setlists[^2].Id, copy.Id);

        var host = _context.Render<ConfirmDialogHost>();
        page.FindAll("button[title='Delete setlist']")[^1].Click();
        host.WaitForAssertion(() => Assert.Contains("Friday-copy", host.Find(".confirm-dialog").TextContent));
        Assert.Contains(copy, Data.Setlists);                          // not before it is confirmed
        host.Find(".confirm-dialog button.btn-danger").Click();
        page.WaitForAssertion(() => Assert.DoesNotContain(copy, Data.Setlists));
        Assert.Equal(before + 1, Data.Setlists.Count);

        page.FindAll("button").First(b => b.TextContent.Contains("Make live")).Click();
        Assert.Contains(Data.Setlists, s => s.Id == Data.ActiveSetlistId);
    }

    [Fact]
    public void Welcome_page_loads_the_demo_with_its_pdfs_and_is_then_done()
    {
        _server.Get<DemoSetlistService>().Remove();
        var page = _context.Render<Welcome>();
        page.FindAll("button").First(b => b.TextContent.Contains("Load the demo")).Click();

        page.WaitForAssertion(() => Assert.Contains(Data.Setlists, s => s.Name == DemoSetlistService.SetlistName));
        var demo = Data.Setlists.Single(s => s.Name == DemoSetlistService.SetlistName);
        Assert.Equal(2, demo.Songs.Count);
        var pdfs = Directory.GetFiles(_server.Get<ISongPdfStorage>().SongsDirectory, "demo-song-*.pdf", SearchOption.AllDirectories);
        Assert.Equal(4, pdfs.Length);
        Assert.True(_server.Get<SetupWizardState>().IsDone);
        Assert.False(_server.Get<SetupWizardState>().ShouldAutoStart(new AppData()));
    }

    public void Dispose() => _context.Dispose();
}
