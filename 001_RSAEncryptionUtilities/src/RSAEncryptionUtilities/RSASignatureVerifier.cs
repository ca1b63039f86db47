using System;
using System.Security.Cryptography;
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

                // Create the expected PKCS#1 v1.5 padded hash according to RFC 3447
                byte[] paddedHash = new byte[128];

                // EMSA-PKCS1-v1_5 format:
                // EM = 0x00 || 0x01 || PS || 0x00 || T
                // where PS is padding consisting of octets with value 0xFF
                // and T is the DER encoding of the DigestInfo

                // Set the initial bytes
                paddedHash[0] = 0x00;
                paddedHash[1] = 0x01;

                // Add the padding (0xFF bytes)
                for (int i = 2; i < paddedHash.Length - 38; i++)
                {
                    paddedHash[i] = 0xFF;
                }

                // Add the 0x00 separator
                paddedHash[paddedHash.Length - 38] = 0x00;

                // Add DigestInfo for SHA-256
                byte[] digestInfo = {
                    0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05,
                    0x00, 0x04, 0x20
                };

                // Copy the DigestInfo to the padded byte array
                Array.Copy(digestInfo, 0, paddedHash, paddedHash.Length - 37, digestInfo.Length);

                // Calculate the SHA-256 hash of the raw data
                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] rawDataHash = sha256.ComputeHash(rawDataBytes);

                    // Copy the hash value to the padded byte array
                    Array.Copy(rawDataHash, 0, paddedHash, paddedHash.Length - 32, rawDataHash.Length);
                }

                // Use the RSACryptoServiceProvider to verify the signature
                using (RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider())
                {
                    return rsaProvider.VerifyHash(paddedHash, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
