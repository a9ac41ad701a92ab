/*
 * Holds the persisted license state and answers whether editing shows is allowed right now. The
 * constructor loads license-state.json from the app data directory, or creates and saves a fresh
 * trial; after that, SetLicenseKey is the only mutation. Every read of a key-dependent property
 * verifies the key again against the effective public key. The verified expiry, or null, goes to
 * LicenseStatusCalculator together with the current time to derive CanEdit and DaysUntilLocked.
 */
using Microsoft.Extensions.Options;
using StageCueLive.Shared.Licensing;

namespace StageCueLive.Server.Services.Licensing;

public class LicenseService
{
    private readonly LicenseOptions _options;
    private readonly ILogger<LicenseService> _logger;
    private readonly string _stateFilePath;
    /// <summary>
    /// Serializes writes from concurrent SetLicenseKey calls so that two saves never race over the
    /// temporary file.
    /// </summary>
    private readonly object _saveLock = new();

    public LicenseState State { get; private set; }

    public string? LastMessage { get; private set; }

    public LicenseService(IOptions<LicenseOptions> options, ILogger<LicenseService> logger)
    {
        _options = options.Value;
        _logger = logger;
        _stateFilePath = Path.Combine(AppDataPaths.GetDataDirectory(), "license-state.json");
        State = LoadOrInitialize();
    }

    /// <summary>
    /// The key keys are verified against: the built-in constant by default (see
    /// <see cref="BuiltInLicenseKey"/>), overridable via <see cref="LicenseOptions.PublicKey"/>
    /// for verifying a key made with a freshly generated private key without shipping a new binary too.
    /// </summary>
    private string? EffectivePublicKey =>
        string.IsNullOrWhiteSpace(_options.PublicKey) ? BuiltInLicenseKey.Get() : _options.PublicKey;

    /// <summary>
    /// Not cached: each access verifies the stored key again, and logs the warning again when a key
    /// is set but no public key is available. Null means there is no key, no public key, or a key
    /// that fails verification.
    /// </summary>
    private LicenseKeyPayload? VerifiedPayload
    {
        get
        {
            if (string.IsNullOrWhiteSpace(EffectivePublicKey))
            {
                if (!string.IsNullOrWhiteSpace(State.LicenseKey))
                {
                    _logger.LogWarning("A license key is set but this build has no license public key - cannot verify it.");
                }

                return null;
            }

            return LicenseKeyVerifier.Verify(State.LicenseKey, EffectivePublicKey);
        }
    }

    /// <summary>
    /// Null when there is no verified key, which makes the calculator fall back to the trial
    /// countdown from TrialStartedUtc.
    /// </summary>
    private DateTime? VerifiedExpiryUtc => VerifiedPayload?.ExpiresUtc;

    /// <summary>A key is entered and verifies against the public key.</summary>
    public bool HasValidKey => VerifiedPayload is not null;

    public bool CanEdit
    {
        get => LicenseStatusCalculator.CanEdit(State.TrialStartedUtc, VerifiedExpiryUtc, _options, DateTime.UtcNow); // lint-ignore: determinism
    }

    /// <summary>
    /// Days until editing locks - a verified key's own expiry (plus the grace window after it)
    /// once one is set, otherwise the trial countdown.
    /// </summary>
    public int DaysUntilLocked
    {
        get => LicenseStatusCalculator.DaysUntilLocked(State.TrialStartedUtc, VerifiedExpiryUtc, _options, DateTime.UtcNow); // lint-ignore: determinism
    }

    public string PublicKeyFingerprint => LicenseKeySigner.Fingerprint(EffectivePublicKey);

    public string? RegisteredTo => VerifiedPayload?.CustomerRef;

    /// <summary>
    /// Blank or whitespace input clears the key and returns to trial mode. The trimmed key is
    /// stored and saved before it is verified, so a key that fails verification stays persisted and
    /// editing follows the trial rules until it is replaced. LastMessage reports the outcome for
    /// display.
    /// </summary>
    public void SetLicenseKey(string? licenseKey)
    {
        State.LicenseKey = string.IsNullOrWhiteSpace(licenseKey) ? null : licenseKey.Trim();
        Save();

        if (State.LicenseKey is null)
        {
            LastMessage = "Reverted to trial mode.";
            return;
        }

        if (string.IsNullOrWhiteSpace(EffectivePublicKey))
        {
            LastMessage = "This build of Stage Cue Live has no license public key built in, so it cannot verify any key. Rebuild after opening the key generator once (it adds the key to the source).";
            return;
        }

        // The payload! dereference relies on Check filling the payload whenever it returns Valid;
        // any result not listed falls through to the generic message.
        var check = LicenseKeyVerifier.Check(State.LicenseKey, EffectivePublicKey, out var payload);
        LastMessage = check switch
        {
            LicenseKeyCheck.Valid => $"Verified - licensed to {payload!.CustomerRef}, valid until {payload.ExpiresUtc:yyyy-MM-dd}.",
            LicenseKeyCheck.BadFormat => "This key could not be verified: it is not complete or has been altered. Copy the whole key again, without extra text.",
            LicenseKeyCheck.BadPublicKey => "This copy of Stage Cue Live has an invalid license public key, so it cannot verify keys.",
            LicenseKeyCheck.SignatureMismatch => $"This key was not signed for this copy of Stage Cue Live. Either the key is damaged, or it was made with a different keypair than the public key built into this version (its fingerprint is {PublicKeyFingerprint}). The generator's Signing keys tab must show the same code.",
            _ => "This key could not be verified. Double-check it was copied in full, or contact whoever issued it.",
        };
    }

    /// <summary>
    /// A missing file, a read or parse failure, or JSON that deserializes to null all start a new
    /// trial dated now and write it out, so in those cases the trial start is reset.
    /// </summary>
    private LicenseState LoadOrInitialize()
    {
        if (File.Exists(_stateFilePath))
        {
            try
            {
                var json = File.ReadAllText(_stateFilePath);
                var loaded = System.Text.Json.JsonSerializer.Deserialize<LicenseState>(json);

                if (loaded is not null)
                {
                    return loaded;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load license state from {Path}, starting a fresh trial", _stateFilePath);
            }
        }

        var fresh = new LicenseState { TrialStartedUtc = DateTime.UtcNow };
        // Called directly without the lock, because the constructor finishes before any other
        // member can be used.
        SaveInternal(fresh);
        return fresh;
    }

    private void Save()
    {
        lock (_saveLock)
        {
            SaveInternal(State);
        }
    }

    /// <summary>
    /// Writes to a .tmp file and then moves it over the real file, so a failed write leaves the
    /// previous state file whole. Errors are logged and swallowed, so the in-memory State can
    /// differ from what is on disk.
    /// </summary>
    private void SaveInternal(LicenseState state)
    {
        try
        {
            var json = System.Text.Json.JsonSerializer.Serialize(state, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            var tempPath = _stateFilePath + ".tmp";
            File.WriteAllText(tempPath, json);
            File.Move(tempPath, _stateFilePath, overwrite: true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save license state to {Path}", _stateFilePath);
        }
    }
}
