namespace StageCueLive.Server.Services.Licensing;

/// <summary>
/// What (if anything) the Settings page should tell the user about their license right now.
/// </summary>
public sealed record LicenseNotice(LicenseNoticeLevel Level, string Text)
{
    /// <summary>
    /// Only bother the user while there are roughly two weeks left - before then, treating the
    /// license status as news just trains everyone to ignore the banner before it matters.
    /// </summary>
    public const int WarnDays = 14;

    /// <summary>
    /// Order matters: the locked case is checked first, so an expired licence never shows a
    /// countdown, even when daysUntilLocked is 0.
    /// </summary>
    public static LicenseNotice Build(bool canEdit, bool hasKey, int daysUntilLocked)
    {
        if (!canEdit)
        {
            var text = hasKey
                ? "Your license has expired, so editing is locked. The Dashboard and tablets keep working. Enter a new key to unlock editing."
                : "Your free trial has ended, so editing is locked. The Dashboard and tablets keep working. Enter a license key to unlock editing.";

            return new LicenseNotice(LicenseNoticeLevel.Locked, text);
        }

        // Above WarnDays the notice is level None with empty text, which means show nothing. For
        // example, 15 days left gives None and 14 gives Warning.
        if (daysUntilLocked > WarnDays)
        {
            return new LicenseNotice(LicenseNoticeLevel.None, "");
        }

        var when = daysUntilLocked == 1 ? "1 day" : $"{daysUntilLocked} days";
        // Three days or fewer is Critical and 4 to 14 is Warning. For example, 3 days gives
        // "editing locks in 3 days" at Critical.
        var level = daysUntilLocked <= 3 ? LicenseNoticeLevel.Critical : LicenseNoticeLevel.Warning;
        var noticeText = hasKey
            ? $"Your license runs out soon: editing locks in {when}. Enter a renewal key to keep editing."
            : $"Your free trial is almost over: editing locks in {when}. Enter a license key to keep editing.";

        return new LicenseNotice(level, noticeText);
    }

    /// <summary>
    /// The little countdown the Dashboard's header shows for a trial user. Null once a valid key
    /// is set - at that point the licensee is no longer counting down, so their header says
    /// nothing rather than a stale "X days left" figure from before they activated.
    /// </summary>
    public static string? HeaderLabel(bool canEdit, bool hasKey, int daysUntilLocked)
    {
        if (hasKey)
        {
            return null;
        }

        // hasKey alone decides this, so a key that fails verification still hides the trial
        // countdown.
        return canEdit ? $"Trial: {daysUntilLocked}d left" : "Trial ended";
    }
}
