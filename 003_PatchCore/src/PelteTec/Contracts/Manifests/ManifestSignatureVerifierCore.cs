using System.Security.Cryptography;

namespace PelteTec.Contracts.Manifests;

public static class ManifestSignatureVerifierCore
{
    private const string RsaSha256Algorithm = "RSA-SHA256";
    public const string DevAlgorithm = "dev";

    /// <summary>
    /// Lower-case hex.
    /// </summary>
    public static string ComputeSha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>
    /// The hash is always checked. A "dev" signature passes on the hash alone only when allowed;
    /// with no key the result is !requireSignature; otherwise an RSA PKCS#1 v1.5 SHA-256 signature
    /// over the bytes must verify. Malformed input gives false.
    /// </summary>
    public static bool Verify(
        byte[] manifestUtf8,
        string expectedSha256,
        ManifestSignature signature,
        string? publicKeyPem,
        bool allowDevSignature = false,
        bool requireSignature = true)
    {
        if (!string.Equals(ComputeSha256(manifestUtf8), expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (allowDevSignature && string.Equals(signature.Algorithm, DevAlgorithm, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(publicKeyPem))
        {
            return !requireSignature;
        }

        if (!string.Equals(signature.Algorithm, RsaSha256Algorithm, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            return rsa.VerifyData(manifestUtf8, Convert.FromBase64String(signature.SignatureBase64), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or CryptographicException)
        {
            return false;
        }
    }
}
