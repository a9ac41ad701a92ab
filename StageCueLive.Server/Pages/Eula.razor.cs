/*
 * Reads EULA.md from the app's base directory on initialization and converts it to HTML; if the
 * file is absent, _html stays null.
 */
using Microsoft.AspNetCore.Components;
using StageCueLive.Server.Services;

namespace StageCueLive.Server.Pages;

public partial class Eula
{
    private string? _html;

    protected override void OnInitialized()
    {
        var path = System.IO.Path.Combine(AppContext.BaseDirectory, "EULA.md");
        if (System.IO.File.Exists(path))
            _html = ChangelogMarkdown.ToHtml(System.IO.File.ReadAllText(path));
    }
}
