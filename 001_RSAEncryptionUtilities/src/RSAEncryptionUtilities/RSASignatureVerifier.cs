using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using GeneralParsing;

namespace RSAEncryptionUtilities
{
    /// <summary>
    /// Utility class for verifying RSA-SHA256 signatures in card file verification.
    /// </summary>
    public class RSASignatureVerifier
    {
        /// <summary>
        /// Verifies an RSA-SHA256 signature against the raw data.
        /// </summary>
        /// <param name="rawDataEF">Hex string of the raw data to verify</param>
        /// <param name="rawDataSignature">Hex string of the RSA signature</param>
        /// <param name="certificate">Hex string of the signer's X.509 certificate</param>
        /// <returns>True if signature is valid, false otherwise</returns>
        public bool VerifyFileSignature(string rawDataEF, string rawDataSignature, string certificate)
        {
            try
            {
                // Convert hex strings to byte arrays
                byte[] rawDataBytes = GeneralParsingUtilities.HexStringToByteArray(rawDataEF);
                byte[] signatureBytes = GeneralParsingUtilities.HexStringToByteArray(rawDataSignature);

                // The signer's public key comes from its X.509 certificate
                byte[] certificateBytes = GeneralParsingUtilities.HexStringToByteArray(certificate);

                // Calculate the SHA-256 hash of the raw data
                using (SHA256 sha256 = SHA256.Create())
                using (X509Certificate2 signerCertificate = X509CertificateLoader.LoadCertificate(certificateBytes))
                using (RSA signerKey = signerCertificate.GetRSAPublicKey())
                {
                    byte[] rawDataHash = sha256.ComputeHash(rawDataBytes);

                    // VerifyHash applies the EMSA-PKCS1-v1_5 encoding (0x00 || 0x01 || PS || 0x00 ||
                    // DigestInfo of SHA-256 || hash) and compares it with the signature opened by the key
                    return signerKey != null && signerKey.VerifyHash(rawDataHash, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
