/*
 * Serves the privacy page at /privacy. On initialization it reads PRIVACY.md from the
 * application's base directory and converts the text with ChangelogMarkdown.ToHtml. The render
 * then shows that result as raw markup, or a note if the file is absent.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using StageCueLive.Server.Services;

namespace StageCueLive.Server.Pages;

[Route("/privacy")]
public class Privacy : ComponentBase
{
    private string? _html;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page-shell");
        builder.AddMarkupContent(2, "<div class=\"page-header\"><h2><i class=\"bi bi-life-preserver\"></i> Privacy policy</h2></div>\n\n    ");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "settings-section changelog-content");
        if (_html != null)
            builder.AddContent(5, new MarkupString(_html));
        else
            builder.AddMarkupContent(6, "<p class=\"license-note\">\n                PRIVACY.md wasn't found next to the app - nothing to show here.\n            </p>");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Runs once before the first render, so the file is read once per component instance. When the
    /// file is missing, _html stays null and the fallback note is shown.
    /// </summary>
    protected override void OnInitialized()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "PRIVACY.md");
        if (File.Exists(path))
            _html = ChangelogMarkdown.ToHtml(File.ReadAllText(path));
    }
}
