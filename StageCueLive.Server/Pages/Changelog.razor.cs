/*
 * Loads CHANGELOG.md from the app's base directory once, when the page initializes, and converts
 * it to HTML; if the file is absent, _html stays null.
 */
using Microsoft.AspNetCore.Components;
using StageCueLive.Server.Services;

namespace StageCueLive.Server.Pages;

public partial class Changelog : ComponentBase
{
    private string? _html;

    protected override void OnInitialized()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "CHANGELOG.md");
        if (File.Exists(path))
        {
            _html = ChangelogMarkdown.ToHtml(File.ReadAllText(path));
        }
    }
}
