/*
 * Checks the licensing rules: when the trial and a paid key stop allowing edits, how many days
 * remain, and what notice and header label each state shows. It also checks that a signed key
 * verifies only with its matching public key and an unchanged payload. The current time is passed
 * in explicitly, so each boundary is tested to the tick.
 */
using StageCueLive.Server.Services.Licensing;
using StageCueLive.Shared.Licensing;

namespace StageCueLive.Tests;

public sealed class LicenseTests
{
    /// <summary>
    /// A 30-day trial, and a 7-day grace period after a key's expiry.
    /// </summary>
    private static readonly LicenseOptions Options = new() { TrialDays = 30, GracePeriodDays = 7 };
    private static readonly DateTime Start = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void The_trial_locks_after_its_days_and_a_key_after_its_expiry_plus_grace()
    {
        // Editing is allowed up to the exact end of the trial and locked one tick later.
        Assert.True(LicenseStatusCalculator.CanEdit(Start, null, Options, Start.AddDays(30)));
        Assert.False(LicenseStatusCalculator.CanEdit(Start, null, Options, Start.AddDays(30).AddTicks(1)));
        // At 29 days and 1 hour in, the remaining 23 hours count as 1 day; past the end the count
        // stays at 0.
        Assert.Equal(1, LicenseStatusCalculator.DaysUntilLocked(Start, null, Options, Start.AddDays(29).AddHours(1)));
        Assert.Equal(0, LicenseStatusCalculator.DaysUntilLocked(Start, null, Options, Start.AddDays(40)));

        var expiry = Start.AddDays(365);
        // With an expiry set, editing lasts until expiry plus the 7-day grace, long after the 30
        // trial days.
        Assert.True(LicenseStatusCalculator.CanEdit(Start, expiry, Options, expiry.AddDays(7)));
        Assert.False(LicenseStatusCalculator.CanEdit(Start, expiry, Options, expiry.AddDays(7).AddTicks(1)));
    }

    [Fact]
    public void The_notice_warns_from_fourteen_days_turns_critical_at_three_and_says_when_locked()
    {
        // The notice level moves from None at 15 days left to Warning at 14.
        Assert.Equal(LicenseNoticeLevel.None, LicenseNotice.Build(true, false, 15).Level);
        Assert.Equal(LicenseNoticeLevel.Warning, LicenseNotice.Build(true, false, 14).Level);
        Assert.Equal(LicenseNoticeLevel.Critical, LicenseNotice.Build(true, true, 3).Level);
        Assert.Contains("in 1 day.", LicenseNotice.Build(true, false, 1).Text);
        var locked = LicenseNotice.Build(false, false, 0);
        Assert.Equal(LicenseNoticeLevel.Locked, locked.Level);
        Assert.Contains("free trial has ended", locked.Text);
        // The header shows the days left in the trial, says when the trial has ended, and is null
        // when the second flag is set.
        Assert.Equal(("Trial: 5d left", "Trial ended", (string?)null),
            (LicenseNotice.HeaderLabel(true, false, 5), LicenseNotice.HeaderLabel(false, false, 0), LicenseNotice.HeaderLabel(true, true, 5)));
    }

    [Fact]
    public void A_key_verifies_only_against_its_own_public_key_and_unaltered()
    {
        var (privateKey, publicKey) = LicenseKeySigner.GenerateKeyPair();
        // A second key pair supplies a public key that the signature must not match.
        var (_, otherPublicKey) = LicenseKeySigner.GenerateKeyPair();
        var key = LicenseKeySigner.Sign(new LicenseKeyPayload("Band", Start), privateKey);

        Assert.Equal(LicenseKeyCheck.Valid, LicenseKeyVerifier.Check(key, publicKey, out var payload));
        Assert.Equal("Band", payload!.CustomerRef);
        Assert.Equal(LicenseKeyCheck.SignatureMismatch, LicenseKeyVerifier.Check(key, otherPublicKey, out _));
        // The key is a payload and a signature joined by a dot; a different payload paired with
        // the old signature must fail.
        var parts = key.Split('.');
        var tampered = Convert.ToBase64String(LicenseKeyCodec.EncodePayload(new LicenseKeyPayload("Other", Start))) + "." + parts[1];
        Assert.Equal(LicenseKeyCheck.SignatureMismatch, LicenseKeyVerifier.Check(tampered, publicKey, out _));
        Assert.Equal(LicenseKeyCheck.BadFormat, LicenseKeyVerifier.Check("no-dot-here", publicKey, out _));
        Assert.Equal(LicenseKeyCheck.Empty, LicenseKeyVerifier.Check(" ", publicKey, out _));
        // An input that is not a usable public key is reported as BadPublicKey, not as a signature
        // mismatch.
        Assert.Equal(LicenseKeyCheck.BadPublicKey, LicenseKeyVerifier.Check(key, "bm90IGEga2V5", out _));
        // Verify gives null for a key that does not check against the given public key.
        Assert.Null(LicenseKeyVerifier.Verify(key, otherPublicKey));
    }
}
