/*
 * Signs a JSON-serialized value with RSA-PSS over SHA-256 and stores the payload and signature as
 * base64. Verify checks the signature against a PEM public key and only then deserializes. Hash
 * returns the SHA-256 of UTF-8 text as uppercase hex.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RiftInput.Core;

public sealed record SignedDocument(string Payload, string Signature);

public static class SignedDocuments
{
    public static SignedDocument Sign<T>(T value, RSA key)
    {
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(value);
        return new(Convert.ToBase64String(payload), Convert.ToBase64String(
            key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)));
    }

    public static T Verify<T>(SignedDocument document, string publicKey)
    {
        // These limits apply to the base64 string lengths and are checked before any key import or
        // decoding.
        if (document.Payload.Length > 64 * 1024 || document.Signature.Length > 2048)
            throw new CryptographicException("Document too large");
        using RSA key = RSA.Create();
        key.ImportFromPem(publicKey);
        // Invalid base64 throws FormatException here rather than CryptographicException.
        byte[] payload = Convert.FromBase64String(document.Payload);
        if (!key.VerifyData(payload, Convert.FromBase64String(document.Signature),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) throw new CryptographicException("Invalid signature");
        // Deserialization runs only on bytes whose signature has verified, and a JSON null payload
        // is rejected.
        return JsonSerializer.Deserialize<T>(payload) ?? throw new CryptographicException("Empty payload");
    }

    /// <summary>
    /// The result is always 64 uppercase hex characters.
    /// </summary>
    public static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}

public sealed record LicenseLease(string Kind, Guid LicenseId, Guid ActivationId,
    string DeviceId, int MajorVersion, DateTimeOffset IssuedAt, DateTimeOffset OfflineUntil);
