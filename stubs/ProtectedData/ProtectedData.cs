// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData) on Linux builds.
// .NET refuses DPAPI off Windows and Mono keeps its own format, so Setup under Mono and the Agent
// on .NET protect the device credential with this one instead: AES-256-CBC with HMAC-SHA256 under
// a key file (LocalMachine: one machine key readable by root only; CurrentUser: one per user).
using System.IO;
using System.Runtime.InteropServices;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1
}

public static class ProtectedData
{
    private const byte FormatVersion = 1;
    private const int IvLength = 16;
    private const int MacLength = 32;
    private const string MachineKeyPath = "/var/lib/torvarix-protecteddata/machine.key";

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (userData is null) throw new ArgumentNullException(nameof(userData));
        var (encryptionKey, macKey) = LoadKeys(scope);
        using var aes = Aes.Create();
        aes.Key = encryptionKey;
        aes.GenerateIV();
        byte[] cipher;
        using (var encryptor = aes.CreateEncryptor())
            cipher = encryptor.TransformFinalBlock(userData, 0, userData.Length);
        var blob = new byte[2 + IvLength + cipher.Length + MacLength];
        blob[0] = FormatVersion;
        blob[1] = (byte)scope;
        Buffer.BlockCopy(aes.IV, 0, blob, 2, IvLength);
        Buffer.BlockCopy(cipher, 0, blob, 2 + IvLength, cipher.Length);
        var mac = ComputeMac(macKey, blob, blob.Length - MacLength, optionalEntropy);
        Buffer.BlockCopy(mac, 0, blob, blob.Length - MacLength, MacLength);
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData is null) throw new ArgumentNullException(nameof(encryptedData));
        if (encryptedData.Length < 2 + IvLength + 16 + MacLength || encryptedData[0] != FormatVersion ||
            encryptedData[1] != (byte)scope)
            throw new CryptographicException("The data is invalid.");
        var (encryptionKey, macKey) = LoadKeys(scope);
        // The MAC is checked before decrypting, so altered data or other entropy never reaches AES.
        var expected = ComputeMac(macKey, encryptedData, encryptedData.Length - MacLength, optionalEntropy);
        var difference = 0;
        for (var i = 0; i < MacLength; i++)
            difference |= expected[i] ^ encryptedData[encryptedData.Length - MacLength + i];
        if (difference != 0) throw new CryptographicException("The data is invalid.");
        using var aes = Aes.Create();
        aes.Key = encryptionKey;
        var iv = new byte[IvLength];
        Buffer.BlockCopy(encryptedData, 2, iv, 0, IvLength);
        aes.IV = iv;
        using var decryptor = aes.CreateDecryptor();
        return decryptor.TransformFinalBlock(encryptedData, 2 + IvLength, encryptedData.Length - 2 - IvLength - MacLength);
    }

    private static byte[] ComputeMac(byte[] key, byte[] data, int count, byte[]? entropy)
    {
        using var hmac = new HMACSHA256(key);
        var entropyBytes = entropy ?? new byte[0];
        var length = BitConverter.GetBytes(entropyBytes.Length);
        hmac.TransformBlock(length, 0, length.Length, null, 0);
        hmac.TransformBlock(entropyBytes, 0, entropyBytes.Length, null, 0);
        hmac.TransformFinalBlock(data, 0, count);
        return hmac.Hash;
    }

    private static (byte[] EncryptionKey, byte[] MacKey) LoadKeys(DataProtectionScope scope)
    {
        var path = scope == DataProtectionScope.LocalMachine
            ? MachineKeyPath
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".torvarix-protecteddata", "user.key");
        var material = File.Exists(path) ? File.ReadAllBytes(path) : CreateKey(path);
        if (material.Length != 64) throw new CryptographicException("The protection key file is invalid: " + path);
        var encryptionKey = new byte[32];
        var macKey = new byte[32];
        Buffer.BlockCopy(material, 0, encryptionKey, 0, 32);
        Buffer.BlockCopy(material, 32, macKey, 0, 32);
        return (encryptionKey, macKey);
    }

    private static byte[] CreateKey(string path)
    {
        var directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);
        _ = chmod(directory, Convert.ToInt32("700", 8));
        var material = new byte[64];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(material);
        // The temp file is made owner-only before the key is written, and the move publishes it
        // whole; a concurrent first start that lost the race reads the winner's key.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temporary, new byte[0]);
        if (chmod(temporary, Convert.ToInt32("600", 8)) != 0)
        {
            File.Delete(temporary);
            throw new CryptographicException("Cannot restrict the protection key file: " + path);
        }
        File.WriteAllBytes(temporary, material);
        try
        {
            File.Move(temporary, path);
            return material;
        }
        catch (IOException) when (File.Exists(path))
        {
            File.Delete(temporary);
            return File.ReadAllBytes(path);
        }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int chmod(string path, int mode);
}
