namespace StageCueLive.Server.Services.Licensing;

/// <summary>
/// Pure calculation of when a license's editing access locks, separated out from
/// <see cref="LicenseService"/> so every rule branch - trial vs verified key, and each side of
/// the grace window - is one assertion away, without standing up Blazor injection or the license
/// state file on disk.
/// </summary>
public static class LicenseStatusCalculator
{
    public static bool CanEdit(DateTime? trialStartedUtc, DateTime? verifiedExpiryUtc, LicenseOptions options, DateTime utcNow)
    {
        // The comparison is inclusive, so editing is still allowed at the exact lock instant.
        return utcNow <= GetLockDate(trialStartedUtc, verifiedExpiryUtc, options);
    }

    public static int DaysUntilLocked(DateTime? trialStartedUtc, DateTime? verifiedExpiryUtc, LicenseOptions options, DateTime utcNow)
    {
        var lockDate = GetLockDate(trialStartedUtc, verifiedExpiryUtc, options);
        // Partial days round up and the result never goes below 0. For example, 1.2 days left
        // shows 2, and 0.1 days shows 1.
        return Math.Max(0, (int)Math.Ceiling((lockDate - utcNow).TotalDays));
    }

    /// <summary>
    /// The licensee's own expiry date when they have a valid key, otherwise the trial's end.
    /// </summary>
    private static DateTime GetDeadline(DateTime? trialStartedUtc, DateTime? verifiedExpiryUtc, LicenseOptions options)
    {
        // With no trial start recorded, the trial is counted from now, so the lock date keeps
        // moving forward and never arrives.
        return verifiedExpiryUtc ?? (trialStartedUtc ?? DateTime.UtcNow).AddDays(options.TrialDays);
    }

    /// <summary>
    /// The instant editing actually locks: the trial's end during the trial, or a verified key's
    /// expiry plus the grace window once a valid key is set.
    /// </summary>
    private static DateTime GetLockDate(DateTime? trialStartedUtc, DateTime? verifiedExpiryUtc, LicenseOptions options)
    {
        // The grace days apply only to a verified key. For example, a key expiring on day 100 with
        // 7 grace days locks on day 107, while a trial has no grace.
        return verifiedExpiryUtc is null ? GetDeadline(trialStartedUtc, verifiedExpiryUtc, options) : GetDeadline(trialStartedUtc, verifiedExpiryUtc, options).AddDays(options.GracePeriodDays);
    }
}
