/*
 * Console entry point that creates a fresh RSA key pair and then shows a token surviving an
 * encrypt/decrypt round trip. Main must write the key files first, because the round trip loads
 * both keys back from those same files before it encrypts and decrypts.
 */
using System;
using RSAEncryptionUtilities;

public class EncruptionUtility
{
    private static void runTokenRoundTrip()
    {
        RSAEncryptionManager rsaManager = new RSAEncryptionManager();

        // Reading the private and Public keys
        rsaManager.readKeys();

        // The token is about 82 UTF-8 bytes, well under the roughly 214-byte limit for OAEP with a
        // 2048-bit key.
        var token = rsaManager.generateToken();

        // Encrypting token
        var encryptedText = rsaManager.encryptWithPublicKey(token);


        Console.WriteLine("TOKEN BEFORE ENCRYPTION: ");
        Console.WriteLine(token);
        Console.WriteLine("-------------------------------------------");

        Console.WriteLine("ENCRYPTED TOKEN: ");
        Console.WriteLine(encryptedText);
        Console.WriteLine("-------------------------------------------");

        // Decrypting token
        var decryptedText = rsaManager.decryptWithPrivateKey(encryptedText);

        Console.WriteLine("DECRYPTED TOKEN: ");
        Console.WriteLine(decryptedText);
        

    }
    static void Main()
    {
        var rsaManager = new RSAEncryptionManager();
        
        Console.WriteLine("Starting generating Public and Private encryption keys ...");
        rsaManager.generateAndWriteKeysToFile();
        Console.WriteLine("Completed generating Public and Private encryption keys.");

        runTokenRoundTrip();

    }
}
