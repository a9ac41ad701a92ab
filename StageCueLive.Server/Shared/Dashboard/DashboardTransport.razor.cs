/*
 * Holds the transport controls' inputs for the browsed song and the displayed song, and builds the
 * text that explains what happens when a song ends.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using StageCueLive.Server.Services;
using StageCueLive.Server.Services.Audio;
using StageCueLive.Server.UI;
using StageCueLive.Shared.Models;

namespace StageCueLive.Server.Shared.Dashboard;

public partial class DashboardTransport : ComponentBase
{
    [Parameter]
    public Song? BrowsedSong { get; set; }

    [Parameter]
    public Song? DisplayedSong { get; set; }

    [Parameter]
    public bool HasPreviousSong { get; set; }

    [Parameter]
    public bool HasNextSong { get; set; }

    [Parameter]
    public bool IsBrowsingLiveSong { get; set; }

    /// <summary>
    /// Playing needs a browsed song with at least one part, so a song with an empty Parts list
    /// can't be played.
    /// </summary>
    private bool CanPlay => BrowsedSong is not null && BrowsedSong.Parts.Any();

    /// <summary>
    /// Picks one of four messages: segue off; no next song because Repeat is on; no next song with
    /// audio; or a segue to the next song, with or without a gap.
    /// </summary>
    private static string SegueInfo(SongPlayback playback, Song? next)
    {
        if (!playback.Segue)
        {
            return "Segue is off: at its end, this song stops.";
        }

        if (next is null)
        {
            return playback.Loop
                ? "Segue is on, but Repeat is on too: this song never ends, so it never goes on."
                : "Segue is on, but there's no next song with audio to go on with.";
        }

        // Only a positive SegueGapSeconds mentions a gap; a value of zero or less gives the
        // wording without a gap.
        return playback.SegueGapSeconds > 0
            ? $"Segue is on: at its end, this song goes on with \"{SongDisplay.Name(next)}\" after {SongTime.Seconds(playback.SegueGapSeconds)} s."
            : $"Segue is on: at its end, this song goes on with \"{SongDisplay.Name(next)}\", without a gap.";
    }
}
