using System.Globalization;

namespace StageCueLive.Server.UI;

/// <summary>
/// The meters' dB VU ballistics: one jump UP when the level rises, then a fixed fall
/// per frame while the target is below. No easing: a level that drops 30 dB between
/// two frames decays from the CURRENT position rather than snapping to the target, so
/// a fast dip still reads as a fall and not a pop.
/// </summary>
public static class VuBallistics
{
    /// <summary>
    /// The meter's bottom, and so its range in dB.
    /// </summary>
    public const float FloorDb = -48f;
    /// <summary>
    /// At 2.4 dB per frame a meter falls from 0 dB to the -48 dB floor in 20 frames.
    /// </summary>
    public const float FallPerFrame = 2.4f;

    /// <summary>One frame's position from the current one: jump up, fall at most <see cref="FallPerFrame"/> down.</summary>
    public static float Next(float shownDb, float levelDb)
        => Math.Max(levelDb, shownDb - FallPerFrame);

    /// <summary>The lit fraction of the meter this position shows, 0-1 ((db + 48) / 48, clamped both ways).</summary>
    public static double Lit(float db) => Math.Clamp((db - FloorDb) / -FloorDb, 0f, 1f);

    /// <summary>The background layer's width, as the markup percentage.</summary>
    public static string CoverPercent(float db)
        => ((1d - Lit(db)) * 100d).ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>The lit fill's width, as the markup percentage.</summary>
    public static string LitPercent(float db)
        => (Lit(db) * 100d).ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>Whether the meter is still visibly above its floor.</summary>
    public static bool IsShowing(float db) => db > FloorDb;
}
