namespace StageCueLive.Server.Services;

/// <summary>
/// Lets any page ask the shared confirmation dialog to show for a destructive
/// action. The dialog subscribes to Requested; without a subscriber the
/// caller simply gets an immediate "yes", which keeps the service safe to
/// inject everywhere.
/// </summary>
public class ConfirmDialogService
{
    /// <summary>The dialog listens to this; returns true when the user confirms.</summary>
    public event Func<string, string, Task<bool>>? Requested;

    /// <summary>
    /// The confirm button's label for the dialog being shown ("Delete" when the
    /// caller did not say otherwise). ConfirmAsync sets it before raising
    /// Requested.
    /// </summary>
    public string ConfirmLabel { get; private set; } = "Delete";

    /// <summary>Shows the dialog titled <paramref name="title"/> with <paramref name="message"/>.</summary>
    public Task<bool> ConfirmAsync(string title, string message) => ConfirmAsync(title, message, "Delete");

    /// <summary>Same, with the confirm button labelled <paramref name="confirmLabel"/> instead of "Delete" (e.g. "Log out" when nothing is being deleted).</summary>
    public Task<bool> ConfirmAsync(string title, string message, string confirmLabel)
    {
        // Set before Requested is raised so the dialog reads the right label when it renders; a
        // second call made before the first is answered replaces the label.
        ConfirmLabel = confirmLabel;
        // With no subscriber the answer is an immediate true, so a page without the dialog mounted
        // proceeds with the destructive action unasked.
        return Requested is { } requested
            ? requested(title, message)
            : Task.FromResult(true);
    }
}
