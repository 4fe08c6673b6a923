/*
 * Wraps the shared manifest signature check for the launcher. Verify packs the algorithm, key id
 * and base64 signature into a ManifestSignature and passes it to ManifestSignatureVerifierCore. It
 * also passes the manifest bytes, the expected SHA-256, the embedded PEM public key and the
 * dev-signature flag given to the constructor.
 */
using PelteTec.Contracts.Manifests;

namespace PelteTec.Launcher;

public sealed class ManifestSignatureVerifier
{
    private readonly string _rsaPublicKeyPemPath;
    private readonly bool _allowDevSignature;

    public ManifestSignatureVerifier(string rsaPublicKeyPemPath, bool allowDevSignature = false)
    {
        _rsaPublicKeyPemPath = rsaPublicKeyPemPath;
        _allowDevSignature = allowDevSignature;
    }

    /// <summary>
    /// Returns the core verifier's result unchanged; keyId falls back to "manifest-main" when a
    /// caller omits it.
    /// </summary>
    public bool Verify(byte[] manifestUtf8, string expectedSha256, string algorithm, string signatureBase64, string keyId = "manifest-main")
    {
        var signature = new ManifestSignature
        {
            Algorithm = algorithm,
            KeyId = keyId,
            SignatureBase64 = signatureBase64
        };
        return ManifestSignatureVerifierCore.Verify(manifestUtf8, expectedSha256, signature, ResolvePublicKeyPem(), _allowDevSignature);
    }

    /// <summary>
    /// Returns the PEM text embedded below as a raw string literal, so every check uses this
    /// compiled-in public key.
    /// </summary>
    private string ResolvePublicKeyPem()
    {
        const string embeddedPublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAo5+H949nJaxACAWdKeUQ
HvnhbSiohYnCOaKAG/MIsBvlRkVZk4yJJfKz95nhTbEuBgo45Vqq+9C7colbr0Tr
7jpyukEsr1Spas5WZz0wADp2m7i8m0x7SijURL+t7ZSohjdYuTUfo8CJuodBcUiG
U10rF3U4LFfzIl+N87RzSrUE6GqNTgvPog3sf5OePZn3a/K0+uM5fmFpIv7n0p9i
vfIfMaPG8sP6v1CK5TSnBFt2S0P8cLp/7C95C70GgW4dUU151lYZGuKNFqtZFoVF
S7ezL7VOxw0/fGkfYXHSEqeJEqg5zywKB2+J9ddKHJakThStgLCL9aTLoDyccuzp
S2n1zNU8EZ/6N6GpS0NQfVyTgmkndLZgnIBK0oGiKkoMSnvS3nsjQKtRi0H+ItEn
C5+NeewDwgZUBgbipo0g0XZuXeS31bAehcFVnqz355iofsiKSFORQYf0zP8XUH84
abbqr+WmUucqPASBdwL/lY0geW8+n1MQJa47LiYWSDeJCFBc9dPtfmX/uSKr9urB
kuyICAceRU4quROxAHdMphW8dPzaDs8FLx8Ec9WhW5AIrDPYFVm29MTWmDVj4nrn
1TFI/cpAYYHJfEhu5I8BAuAg2FRxffvGDJxn5ceDTgYcVicPmy4ZxYKe9rf64OVw
hG+RxEHHaVDb5HLk/IJ0N5kCAwEAAQ==
-----END PUBLIC KEY-----
""";

        return embeddedPublicKeyPem;
    }
}
