/*
 * Holds an ECDSA key pair, either generated on P-256 or imported from PKCS#8 bytes, and signs
 * strings with it. Both factories go through FromKey, so KeyId and PublicKey are always derived
 * from the key actually held and never change afterwards. The private key can be exported as
 * PKCS#8 and fed back into FromPkcs8 to rebuild the same identity.
 */
using System.Security.Cryptography;
using System.Text;

namespace BrariNia.Services;

/// <summary>
/// 设备身份：ECDSA P-256 密钥，KeyId = SHA256(SPKI) 的小写十六进制。
/// </summary>
public sealed class ClientIdentity
{
    private readonly ECDsa _key;
    public string KeyId { get; }
    public string PublicKey { get; }   // base64(SPKI DER)

    private ClientIdentity(ECDsa key, string keyId, string publicKey)
    {
        _key = key; KeyId = keyId; PublicKey = publicKey;
    }

    public static ClientIdentity Create()
    {
        return FromKey(ECDsa.Create(ECCurve.NamedCurves.nistP256));
    }

    public static ClientIdentity FromPkcs8(byte[] privateKey)
    {
        var key = ECDsa.Create();
        // The curve comes from the imported PKCS#8 data, so a key on a curve other than P-256 is
        // accepted unchanged.
        key.ImportPkcs8PrivateKey(privateKey, out _);
        return FromKey(key);
    }

    private static ClientIdentity FromKey(ECDsa key)
    {
        var spki = key.ExportSubjectPublicKeyInfo();
        var keyId = Convert.ToHexString(SHA256.HashData(spki)).ToLowerInvariant();
        return new ClientIdentity(key, keyId, Convert.ToBase64String(spki));
    }

    public byte[] ExportPkcs8PrivateKey() => _key.ExportPkcs8PrivateKey();

    public string Sign(string canonical)
    {
        var data = Encoding.UTF8.GetBytes(canonical);
        // DER-encoded signatures vary in length, unlike the fixed-length r||s form.
        var sig = _key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return Convert.ToBase64String(sig);
    }
}
