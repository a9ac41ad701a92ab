using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Services;

/// <summary>How a single check reads, in order from most to least alarming.</summary>
public enum CheckSeverity { Problem, Warning, Ok }

/// <summary>
/// One line of the pre-show report. Most findings can point back at the thing to fix,
/// so the UI can render the message as a link; LinkText says what the link goes to,
/// for anyone who can't tell from the message alone.
/// </summary>
public sealed record PreShowItem(
    CheckSeverity Severity,
    string Area,
    string Message,
    string? Link = null,
    string? LinkText = null);

/// <summary>
/// Everything the pre-show report found. Severity is a property of each individual
/// finding, not the whole report.
/// </summary>
public sealed record PreShowReport(IReadOnlyList<PreShowItem> Items)
{
    /// <summary>How many items are marked Problem.</summary>
    public int Problems => Items.Count(i => i.Severity == CheckSeverity.Problem);

    /// <summary>
    /// Counts Warning items only; Problems are counted separately.
    /// </summary>
    public int Warnings => Items.Count(i => i.Severity == CheckSeverity.Warning);

    /// <summary>The worst severity anywhere in the report.</summary>
    public CheckSeverity Worst => Problems > 0 ? CheckSeverity.Problem : (Warnings > 0 ? CheckSeverity.Warning : CheckSeverity.Ok);
}
