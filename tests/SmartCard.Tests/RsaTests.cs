/*
 * Tests RSAEncryptionManager's key-file round trip and its token format, and
 * RSASignatureVerifier's certificate-based signature checks. The class joins the card reader
 * collection because generateAndWriteKeysToFile writes the key pair that WebApiFactory also writes
 * and the API reads.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using RSAEncryptionUtilities;

namespace SmartCard.Tests;

[Collection(CardReaderCollection.Name)]
public class RsaTests
{
    [Fact]
    public void Token_RoundTripsThroughTheWrittenKeyPair()
    {
        var writer = new RSAEncryptionManager();
        writer.generateAndWriteKeysToFile();

        // The second instance reads the keys back from the files the first one wrote. Encryption
        // therefore uses the stored keys, not ones held in memory.
        var manager = new RSAEncryptionManager();
        manager.readKeys();
        var token = manager.generateToken();
        var encrypted = manager.encryptWithPublicKey(token);

        Assert.NotEqual(token, encrypted);
        Assert.Equal(token, manager.decryptWithPrivateKey(encrypted));
        // A token is a 36-character GUID after opportunityid= and a yyyy-MM-dd HH:mm:ss time after
        // currenttime=.
        Assert.Matches("^opportunityid=[0-9a-f-]{36}&currenttime=\\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d:\\d\\d$", token);
    }

    [Fact]
    public void VerifyFileSignature_AcceptsOnlyTheCertificateHoldersSignatureOfTheData()
    {
        using var signer = RSA.Create(1024);
        using var otherKey = RSA.Create(1024);
        // The self-signed certificate carries the signer's public key. It is valid from a day
        // before now to a year after, so clock drift cannot make it not yet valid.
        using var certificate = new CertificateRequest("CN=Card", signer, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        var data = Convert.FromHexString("0100000000000000001F4E44453131A3B2");
        var altered = (byte[])data.Clone();
        // Flips the lowest bit of the last byte, so the altered data differs from the signed data
        // by a single bit.
        altered[^1] ^= 0x01;
        var signature = signer.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var verifier = new RSASignatureVerifier();
        // The verifier takes the data, the signature and the certificate's DER bytes, each as a
        // hex string.
        var certificateHex = Convert.ToHexString(certificate.RawData);

        Assert.True(verifier.VerifyFileSignature(Convert.ToHexString(data), Convert.ToHexString(signature), certificateHex));
        Assert.False(verifier.VerifyFileSignature(Convert.ToHexString(altered), Convert.ToHexString(signature), certificateHex));
        // The third case is a valid signature over the same data but from a key the certificate
        // does not hold, so it must fail.
        Assert.False(verifier.VerifyFileSignature(Convert.ToHexString(data),
            Convert.ToHexString(otherKey.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)), certificateHex));
    }
}
