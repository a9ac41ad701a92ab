/*
 * Maps each musician role to a bootstrap-icons class and a #rrggbb colour for the pages.
 */
using StageCueLive.Shared.Models;

namespace StageCueLive.Server.UI;

/// <summary>The icon (a bootstrap-icons class) and colour each role is shown with.</summary>
public static class RoleDisplay
{
    /// <summary>
    /// Any role without an arm, including a value outside the enum, falls back to the generic
    /// person icon.
    /// </summary>
    public static string Icon(MusicianRole role) => role switch
    {
        MusicianRole.Vocals => "bi-mic",
        MusicianRole.Guitar => "bi-music-note-beamed",
        MusicianRole.Bass => "bi-soundwave",
        MusicianRole.Drums => "bi-record-circle",
        MusicianRole.Keys => "bi-grid-3x2",
        MusicianRole.FOH => "bi-sliders",
        MusicianRole.Midi => "bi-usb-symbol",
        _ => "bi-person"
    };

    /// <summary>
    /// Unlisted roles get neutral grey, matching the person icon fallback, so a role added to the
    /// enum shows plainly until it gets its own colour here.
    /// </summary>
    public static string Color(MusicianRole role) => role switch
    {
        MusicianRole.Vocals => "#ff7a59",
        MusicianRole.Guitar => "#ffd54f",
        MusicianRole.Bass => "#64b5f6",
        MusicianRole.Drums => "#7dff8f",
        MusicianRole.Keys => "#b388ff",
        MusicianRole.FOH => "#bcaaa4",
        MusicianRole.Midi => "#4dd0e1",
        _ => "#9e9e9e"
    };
}
