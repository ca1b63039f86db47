/*
 * Generates, stores, loads and applies an RSA-2048 key pair for encrypting short text tokens. Keys
 * are held as XML strings in static fields shared by every instance, so keys loaded or generated
 * through one instance are used by all others. Either generateAndWriteKeysToFile or a readKeys
 * overload must run first. Encryption turns UTF-8 text into OAEP-padded Base64, and decryption
 * reverses it.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using System.Security.Cryptography;

namespace RSAEncryptionUtilities
{
    public class RSAEncryptionManager
    {
        /// <summary>
        /// Relative paths are resolved against the process working directory, not the assembly
        /// location.
        /// </summary>
        private const string PUBLIC_KEY_FILE_PATH = "../../../../SmartCardWebAPI/ssl/scr_public_key.xml";
        private const string PRIVATE_KEY_FILE_PATH = "../../../../SmartCardWebAPI/ssl/scr_private_key.xml";

        private const int RSA_ENCRYPTION_KEY_SIZE = 2048;

        /// <summary>
        /// Static, so a new RSAEncryptionManager sees whatever key another instance last loaded or
        /// generated.
        /// </summary>
        private static string _publicKeyString = "";
        private static string _privateKeyString = "";


        public void generateAndWriteKeysToFile()
        {
            using RSACryptoServiceProvider rsaCSP = new RSACryptoServiceProvider(RSA_ENCRYPTION_KEY_SIZE);

            // Passing true includes the private parameters; false exports only the modulus and
            // exponent.
            RSAParameters privateKey = rsaCSP.ExportParameters(true);
            RSAParameters publicKey = rsaCSP.ExportParameters(false);

            _publicKeyString = getKeyString(publicKey);
            _privateKeyString = getKeyString(privateKey);

            writeKeyToFile(_publicKeyString, PUBLIC_KEY_FILE_PATH);
            writeKeyToFile(_privateKeyString, PRIVATE_KEY_FILE_PATH);
        }
        public void readKeys()
        {
            _publicKeyString = readKeyFromFile(PUBLIC_KEY_FILE_PATH);
            _privateKeyString = readKeyFromFile(PRIVATE_KEY_FILE_PATH);
        }
        public void readKeys(String pPublicKeyPath, String pPrivateKeyPath)
        {
            _publicKeyString = readKeyFromFile(pPublicKeyPath);
            _privateKeyString = readKeyFromFile(pPrivateKeyPath);
        }
        public String encryptWithPublicKey(String textToEncrypt)
        {
            var bytesToEncrypt = Encoding.UTF8.GetBytes(textToEncrypt);

            using (var rsa = new RSACryptoServiceProvider(RSA_ENCRYPTION_KEY_SIZE))
            {
                try
                {
                    // client encrypting data with public key issued by server                    
                    rsa.FromXmlString(_publicKeyString);

                    // Passing true selects OAEP padding (SHA-1), which limits plaintext to 214
                    // bytes for a 2048-bit key. The 256-byte result becomes 344 Base64 characters.
                    var encryptedData = rsa.Encrypt(bytesToEncrypt, true);

                    return Convert.ToBase64String(encryptedData);
                }
                finally
                {
                    // Set in finally so the imported key is not kept in a key container after
                    // disposal, even if encryption throws.
                    rsa.PersistKeyInCsp = false;
                }
            }
        }
        public String decryptWithPrivateKey(String textToDecrypt)
        {
            // Fails early with a clear message instead of letting FromXmlString reject an empty
            // string.
            if (string.IsNullOrEmpty(_privateKeyString))
            {
                throw new InvalidOperationException("RSA private key is not loaded");
            }

            byte[] bytesToDecrypt;
            try
            {
                bytesToDecrypt = Convert.FromBase64String(textToDecrypt);
            }
            catch (FormatException ex)
            {
                // Wrapping the format error lets callers handle every bad-token case as a
                // CryptographicException.
                throw new CryptographicException("Token is not valid base64", ex);
            }

            using (var rsa = new RSACryptoServiceProvider(RSA_ENCRYPTION_KEY_SIZE))
            {
                try
                {
                    // server decrypting data with the private key
                    rsa.FromXmlString(_privateKeyString);

                    var resultBytes = rsa.Decrypt(bytesToDecrypt, true);

                    return Encoding.UTF8.GetString(resultBytes);
                }
                finally
                {
                    rsa.PersistKeyInCsp = false;
                }
            }

        }

        public String generateToken()
        {
            var opportunityid = Guid.NewGuid();
            // The time is local and second-resolution, e.g. "yyyy-MM-dd HH:mm:ss". The output
            // looks like "opportunityid=<36-char GUID>&currenttime=<19 chars>".
            var currentTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("opportunityid={0}", opportunityid);
            sb.AppendFormat("&currenttime={0}", currentTime);
            return sb.ToString();
        }


        private void writeKeyToFile(String keyString, String filePath)
        {
            try
            {
                // StreamWriter overwrites any existing file at this path.
                using (var outputFile = new StreamWriter(filePath))
                {
                    outputFile.Write(keyString);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error writing key to file: " + ex.Message);
                // Rethrows with the original stack after logging, so key generation does not
                // silently continue.
                throw;
            }
        }

        private String readKeyFromFile(String filePath)
        {
            using (StreamReader sr = new StreamReader(filePath))
            {
                var keyString = sr.ReadToEnd();

                if (string.IsNullOrWhiteSpace(keyString))
                {
                    // Only the file name is reported, not the full relative path.
                    throw new InvalidOperationException("RSA key file is empty: " + Path.GetFileName(filePath));
                }

                return keyString;
            }
        }

        private String getKeyString(RSAParameters key)
        {
            var sw = new StringWriter();
            // XmlSerializer writes the public fields of RSAParameters as Base64 elements; the
            // private ones are absent when exported with false.
            var xs = new XmlSerializer(typeof(RSAParameters));
            xs.Serialize(sw, key);
            return sw.ToString();
        }
    }
}
