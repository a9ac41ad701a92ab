namespace StageCueLive.Server.Services.Licensing;

/// <summary>
/// Bound from the "License" configuration section. Both day counts are added to dates as whole
/// days, and a negative value moves the lock date earlier.
/// </summary>
public class LicenseOptions
{
    public const string SectionName = "License";

    /// <summary>
    /// How long an unlicensed (trial) installation can edit shows before editing locks.
    /// </summary>
    public int TrialDays { get; set; } = 30;

    /// <summary>
    /// How long after a verified key's own expiry editing still works before locking - a simple
    /// courtesy window, so a licensee whose renewal is a few days late isn't suddenly blocked
    /// before they've had a chance to fix it.
    /// </summary>
    public int GracePeriodDays { get; set; } = 7;

    /// <summary>
    /// The public key keys are verified against, overriding the one built into the
    /// binary - useful when verifying a key made with a freshly generated private key rather
    /// than the shipped one, without shipping a new binary.
    /// </summary>
    public string? PublicKey { get; set; }
}
