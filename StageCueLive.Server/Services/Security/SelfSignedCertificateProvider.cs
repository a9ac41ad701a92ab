using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace StageCueLive.Server.Services.Security;

/// <summary>
/// Creates (once) a self-signed certificate covering this machine's current LAN IPv4 address(es)
/// (plus <c>localhost</c>, the mDNS name and the machine name), and hands it back on every start.
/// Ships as a drop-in replacement for the dev cert: no <c>dotnet dev-certs</c> dependency on the
/// performer's PC.
///
/// The trust burden this can't avoid: a Kestrel-served page is only considered a secure-ish context
/// (service workers, camera, etc.) on <c>localhost</c> or a *trusted* cert, and tying our IP into
/// the cert means a network change regenerates it and needs a one-time re-trust.
/// </summary>
public static class SelfSignedCertificateProvider
{
    public const string MdnsHostName = "stagecuelive.local";

    const string PfxFileName = "stagecuelive-lan-v3.pfx";
    const string MetadataFileName = "stagecuelive-lan-v3.json";

    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope",
        Justification = "The returned certificate is the caller's to own.")]
    public static X509Certificate2 GetOrCreate(string certDirectory, ILogger logger)
    {
        // CreateDirectory does nothing if the folder already exists, so this is safe on every
        // start and only creates it on first run.
        Directory.CreateDirectory(certDirectory);
        var pfxPath = Path.Combine(certDirectory, PfxFileName);
        var metadataPath = Path.Combine(certDirectory, MetadataFileName);

        // Read once and used both to decide whether the stored certificate still fits and to build
        // a new one, so the check and the new SAN list see the same addresses.
        var addresses = GetLocalIPv4Addresses();

        // Only reused when every address we can still see is already in the cert *and* the cert
        // isn't about to expire - otherwise it's silently regenerated, since a cert missing an
        // address would warn every tablet.
        if (File.Exists(pfxPath) && File.Exists(metadataPath))
        {
            try
            {
                var metadata = JsonSerializer.Deserialize<CertMetadata>(File.ReadAllText(metadataPath));
                // A stored cert is kept only if it is valid for more than 7 more days and holds
                // every current address. Extra old addresses don't force a new cert, but one new
                // address does. With no visible LAN address, the All check passes on an empty
                // list.
                if (metadata is not null &&
                    metadata.NotAfter > DateTimeOffset.Now.AddDays(7) &&
                    addresses.All(a => metadata.Addresses.Contains(a)))
                {
                    // Loaded from the file, not kept in memory, so each start gets a fresh
                    // instance for the caller to own and dispose.
                    return X509CertificateLoader.LoadPkcs12FromFile(
                        pfxPath,
                        password: null,
                        keyStorageFlags: X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                }

                logger.LogInformation(
                    "Regenerating the self-signed LAN certificate - it expired or this machine's " +
                    "network address(es) changed since it was created.");
            }
            catch (Exception ex)
            {
                // A missing key, a corrupt PFX or unreadable JSON all end here and fall through to
                // generating a new cert, so a bad file never stops startup.
                logger.LogWarning(ex, "Couldn't read the existing self-signed certificate - generating a new one.");
            }
        }

        var (cert, notAfter) = Create(addresses);
        // The PFX is written before the metadata. If the second write fails, the next start finds
        // no metadata file and makes a new cert rather than trusting a stale address list.
        File.WriteAllBytes(pfxPath, cert.Export(X509ContentType.Pfx));
        File.WriteAllText(metadataPath, JsonSerializer.Serialize(new CertMetadata(addresses, notAfter)));
        logger.LogInformation(
            "Generated a new self-signed LAN certificate, valid for: {Addresses} (plus localhost). " +
            "Each tablet needs to install it once - see the README or the Settings page for how.",
            string.Join(", ", addresses));

        // Exportable + persisted key set: the key survives restarts and can still be exported if needed.
        return X509CertificateLoader.LoadPkcs12FromFile(
            pfxPath,
            password: null,
            keyStorageFlags: X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
    }

    /// <summary>DER-encoded public certificate only (no private key) - what the Settings page lets you download.</summary>
    public static byte[] ExportPublicCertificate(X509Certificate2 certificate) =>
        certificate.Export(X509ContentType.Cert);

    /// <summary>
    /// Only interfaces that are up and are Ethernet or Wi-Fi count, so loopback, tunnel and virtual
    /// adapters never widen the SAN list or trigger a new cert. The order follows the interface
    /// enumeration and duplicates are not removed.
    /// </summary>
    public static List<string> GetLocalIPv4Addresses()
    {
        var addresses = new List<string>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            if (nic.NetworkInterfaceType != NetworkInterfaceType.Ethernet &&
                nic.NetworkInterfaceType != NetworkInterfaceType.Wireless80211) continue;

            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
            {
                // IPv4 only. IPv6 addresses are left out of both the SAN and the reuse check.
                if (unicast.Address.AddressFamily == AddressFamily.InterNetwork)
                    addresses.Add(unicast.Address.ToString());
            }
        }

        return addresses;
    }

    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope",
        Justification = "The re-loaded exportable instance is returned to the caller, who owns it.")]
    static (X509Certificate2 Cert, DateTimeOffset NotAfter) Create(IReadOnlyList<string> addresses)
    {
        // The RSA key is disposed when Create returns, so the returned certificate must carry its
        // own copy of the key, which the PFX round-trip below provides.
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest(
            "CN=Stage Cue Live (self-signed LAN certificate)",
            rsa,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        // Flagged as its own CA, with explicit key-usage and server-auth extensions.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(
            certificateAuthority: true,
            hasPathLengthConstraint: false,
            pathLengthConstraint: 0,
            critical: true));
        // KeyCertSign and CrlSign go with the CA flag above, so a tablet can install this one cert
        // as its own trust root.
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment |
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign,
            critical: true));
        // The serverAuth EKU limits the cert to TLS server use, and it is the one purpose the
        // browser checks for an HTTPS site.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, // id-kp-serverAuth
            critical: false));

        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddDnsName(MdnsHostName);
        // The machine name may not be a valid DNS name, so it is added through the helper that
        // skips bad names rather than throwing.
        TryAddDnsName(san, Environment.MachineName);
        san.AddIpAddress(IPAddress.Loopback);
        foreach (var address in addresses)
        {
            // Addresses that fail to parse are skipped instead of aborting the build. These come
            // from IPAddress.ToString, so they normally parse.
            if (IPAddress.TryParse(address, out var ip)) san.AddIpAddress(ip);
        }

        request.CertificateExtensions.Add(san.Build());

        // Backdated one day so a tablet whose clock runs a little behind doesn't reject a cert
        // that was just made.
        var notBefore = DateTimeOffset.Now.AddDays(-1);
        // This is the date written to metadata. With the 7-day check in GetOrCreate, a new cert is
        // made about five years minus a week after creation.
        var notAfter = DateTimeOffset.Now.AddYears(5);

        using var created = request.CreateSelfSigned(notBefore, notAfter);
        // Round-trip through a PFX so the private key is exportable - CreateSelfSigned's
        // key set can't otherwise be exported to the PFX file.
        var loaded = X509CertificateLoader.LoadPkcs12(
            created.Export(X509ContentType.Pfx),
            password: null,
            keyStorageFlags: X509KeyStorageFlags.Exportable);
        return (loaded, notAfter);
    }

    static void TryAddDnsName(SubjectAlternativeNameBuilder builder, string name)
    {
        // MachineName can contain characters invalid for an IDN-style DNS SAN (underscore,
        // space, etc.) - skipping it is fine, it's a convenience alias, not a requirement.
        try { builder.AddDnsName(name); }
        catch (ArgumentException) { }
    }

    /// <summary>
    /// Stored beside the PFX so reuse can be decided without opening the certificate or its key.
    /// </summary>
    sealed record CertMetadata(List<string> Addresses, DateTimeOffset NotAfter);
}
