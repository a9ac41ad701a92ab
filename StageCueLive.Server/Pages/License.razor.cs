using Microsoft.AspNetCore.Components;

namespace StageCueLive.Server.Pages;

/// <summary>The old standalone License page, kept as a redirect to the license tab on the Settings page.</summary>
public partial class License
{
    [Inject] private NavigationManager Nav { get; set; } = null!;

    protected override void OnInitialized()
    {
        // replace: true keeps the old /license address out of browser history, so Back skips the
        // redirect.
        Nav.NavigateTo("/settings?tab=license", forceLoad: false, replace: true);
    }
}
