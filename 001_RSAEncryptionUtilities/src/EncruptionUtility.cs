using System;
using RSAEncryptionUtilities;

public class EncruptionUtility
{
    private static void unitTest()
    {
        RSAEncryptionManager rsaManager = new RSAEncryptionManager();

        var token = string.Empty;
        var encryptedTexT = string.Empty;

        // Reading the private and Public keys
        rsaManager.readKeys();

        token = rsaManager.generateToken();

        // Encrypting token
        encryptedTexT = rsaManager.encryptWithPublicKey(token);


        Console.WriteLine("TOKEN BEFORE ENCRYPTION: ");
        Console.WriteLine(token);
        Console.WriteLine("-------------------------------------------");

        Console.WriteLine("ENCRYPTED TOKEN: ");
        Console.WriteLine(encryptedTexT);
        Console.WriteLine("-------------------------------------------");

        // Decrypting token
        var decryptedText = rsaManager.decryptWithPrivateKey(encryptedTexT);

        Console.WriteLine("DECRYPTED TOKEN: ");
        Console.WriteLine(decryptedText);
        

    }
    static void Main()
    {
        var rsaManager = new RSAEncryptionManager();
        
        Console.WriteLine("Starting generating Public and Private encryption keys ...");
        rsaManager.generateAndWriteKeysToFile();
        Console.WriteLine("Completed generating Public and Private encryption keys.");

        unitTest();

    }
}
