namespace StageCueLive.Server.Services.Licensing;

/// <summary>
/// Persisted alongside the rest of the app's data. Nothing here changes core functionality - the
/// Dashboard and tablets always keep working - this only gates editing shows.
/// </summary>
public class LicenseState
{
    /// <summary>
    /// When the free trial started (UTC, set at first launch); editing locks
    /// <see cref="LicenseOptions.TrialDays"/> after it unless a valid key is set.
    /// </summary>
    public DateTime? TrialStartedUtc { get; set; }

    /// <summary>
    /// A signed key from the (external) key generator - see LicenseKeyVerifier in StageCueLive.Shared.
    /// </summary>
    public string? LicenseKey { get; set; }
}
