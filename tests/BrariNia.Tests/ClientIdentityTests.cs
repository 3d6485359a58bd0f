using System.Security.Cryptography;
using System.Text;
using BrariNia.Services;

namespace BrariNia.Tests;

public class ClientIdentityTests
{
    [Fact]
    public void Signature_VerifiesWithPublishedKey_AndSurvivesExport()
    {
        var identity = ClientIdentity.Create();
        var canonical = "1700000000.0123456789abcdef0123456789abcdef.POST./api/auth/login.e3b0c442";
        var spki = Convert.FromBase64String(identity.PublicKey);
        using var verifier = ECDsa.Create();
        verifier.ImportSubjectPublicKeyInfo(spki, out _);

        var signature = Convert.FromBase64String(identity.Sign(canonical));

        Assert.True(verifier.VerifyData(Encoding.UTF8.GetBytes(canonical), signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        Assert.False(verifier.VerifyData(Encoding.UTF8.GetBytes(canonical + "x"), signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(spki)).ToLowerInvariant(), identity.KeyId);
        Assert.Equal(identity.KeyId, ClientIdentity.FromPkcs8(identity.ExportPkcs8PrivateKey()).KeyId);
    }
}
