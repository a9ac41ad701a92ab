/*
 * Checks the shared server fixture end to end and the changelog's Markdown conversion. The first
 * test requests the settings page, checks that the fixture's data files exist and waits for the
 * audio engine client to connect. The second test feeds ToHtml a list whose continuation line and
 * nested bullet are marked only by indentation.
 */
using System.Net;
using StageCueLive.Server.Services;
using StageCueLive.Server.Services.Audio;

namespace StageCueLive.Tests;

[Collection("Program")]
public sealed class StartupTests(ServerFixture server)
{
    [Fact]
    public async Task Server_serves_pages_keeps_its_data_files_and_connects_the_engine()
    {
        // Redirects are not followed, so a redirect away from /settings fails the status check
        // instead of being hidden.
        var client = server.CreateClient(new() { AllowAutoRedirect = false });

        var settings = await client.GetAsync("/settings");
        Assert.Equal(HttpStatusCode.OK, settings.StatusCode);
        Assert.Contains("Settings", await settings.Content.ReadAsStringAsync());
        Assert.True(File.Exists(Path.Combine(ServerFixture.DataDirectory, "appdata.json")));
        Assert.True(File.Exists(Path.Combine(ServerFixture.DataDirectory, "license-state.json")));

        var engine = server.Get<AudioEngineClient>();
        // The engine's last error becomes the failure message if it never connects.
        Assert.True(await ServerFixture.Eventually(() => engine.State == EngineConnectionState.Connected, 20), engine.LastError);
    }

    [Fact]
    public void Documents_keep_an_indented_bullet_as_its_own_entry_and_join_a_wrapped_line()
    {
        // The two-space "view" line continues the first bullet and is joined with a space, while "
        // - on iPad" becomes a separate item.
        var html = ChangelogMarkdown.ToHtml("- Fixed the tablet\n  view\n  - on iPad");
        Assert.Contains("<li>Fixed the tablet view</li>", html);
        Assert.Contains("<li>on iPad</li>", html);
    }
}
