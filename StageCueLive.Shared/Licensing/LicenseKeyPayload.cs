using System.Text.Json;

namespace StageCueLive.Shared.Licensing;

/// <summary>
/// License key format:
///
///   Base64(payloadJson) + "." + Base64(ecdsaSignature)
///
/// The signature covers the exact UTF-8 bytes of the payload JSON — no re-encoding
/// step, so there's no ambiguity about which bytes were signed.
/// </summary>
public static class LicenseKeyCodec
{
    /// <summary>
    /// These exact bytes are what gets signed and base64-encoded, so any change to the serializer
    /// options breaks verification of keys already issued.
    /// </summary>
    public static byte[] EncodePayload(LicenseKeyPayload payload) =>
        System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload));

    public static LicenseKeyPayload? DecodePayload(byte[] bytes)
    {
        try
        {
            // JSON "null" decodes to null, and so is reported the same as malformed JSON.
            return JsonSerializer.Deserialize<LicenseKeyPayload>(
                System.Text.Encoding.UTF8.GetString(bytes));
        }
        catch (JsonException)
        {
            // Only JsonException is caught; other failures from deserialization propagate to the
            // caller.
            return null;
        }
    }
}

/// <summary>
/// `CustomerRef` is the customer record this key belongs to, `ExpiresUtc` the
/// key's own expiry. Serialized as the JSON keys `ref` and `exp`.
/// </summary>
public record LicenseKeyPayload(
    [property: System.Text.Json.Serialization.JsonPropertyName("ref")] string CustomerRef,
    [property: System.Text.Json.Serialization.JsonPropertyName("exp")] DateTime ExpiresUtc);
