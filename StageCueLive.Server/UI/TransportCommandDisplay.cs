/*
 * Turns a transport command into the label text and icon class its button shows.
 */
using StageCueLive.Shared.Models;

namespace StageCueLive.Server.UI;

/// <summary>
/// The transport buttons' label and icon class.
/// </summary>
public static class TransportCommandDisplay
{
    /// <summary>
    /// Only Play is renamed, to "Start"; any other command shows its enum name, so Pause reads
    /// "Pause".
    /// </summary>
    public static string Label(TransportCommand command) =>
        command is TransportCommand.Play ? "Start" : command.ToString();

    /// <summary>
    /// A command without its own icon falls back to a question-mark icon.
    /// </summary>
    public static string Icon(TransportCommand command) => command switch
    {
        TransportCommand.Play => "bi-play-circle-fill",
        TransportCommand.Pause => "bi-pause-circle-fill",
        TransportCommand.Stop => "bi-stop-circle-fill",
        TransportCommand.Next => "bi-skip-end-fill",
        TransportCommand.Previous => "bi-skip-start-fill",
        _ => "bi-question-circle",
    };
}
