/*
 * Keeps one RSA key pair per machine for receiving account passwords: the private key is stored as
 * PKCS#8 bytes protected with machine-scope DPAPI, and the public key is handed out as base64
 * SubjectPublicKeyInfo. Incoming base64 OAEP-SHA256 ciphertext is decrypted back to a UTF-8
 * password. Both public entry points go through LoadOrCreate, which makes the key on first use, so
 * they can be called in either order. Decrypted and exported key bytes are zeroed in finally
 * blocks.
 */
using System.Security.Cryptography;
using System.Text;

namespace TorvaRix.ServerGuard.Core;

public static class DeviceAccountCommandSecurity
{
    public const string Algorithm = "RSA-OAEP-SHA256";
    private const string FileName = "device-command-private-key.dpapi";

    public static string DefaultPath => Path.Combine(ManagementRegistrationStore.DefaultDirectory, FileName);

    public static string GetOrCreatePublicKey(string? path = null)
    {
        path ??= DefaultPath;
        using var rsa = LoadOrCreate(path);
        return Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
    }

    public static string DecryptPassword(string encryptedPassword, string? path = null)
    {
        if (string.IsNullOrWhiteSpace(encryptedPassword))
        {
            throw new InvalidDataException("암호화된 계정 암호가 비어 있습니다.");
        }

        path ??= DefaultPath;
        using var rsa = LoadOrCreate(path);
        var encrypted = Convert.FromBase64String(encryptedPassword);
        var plain = rsa.Decrypt(encrypted, RSAEncryptionPadding.OaepSHA256);
        try
        {
            return Encoding.UTF8.GetString(plain);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>
    /// Produces the ciphertext shape DecryptPassword expects, taking the base64 public key that
    /// GetOrCreatePublicKey returns.
    /// </summary>
    public static string EncryptPasswordForTest(string password, string publicKey)
    {
        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
        var plain = Encoding.UTF8.GetBytes(password);
        try
        {
            return Convert.ToBase64String(rsa.Encrypt(plain, RSAEncryptionPadding.OaepSHA256));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    private static RSA LoadOrCreate(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? throw new InvalidOperationException("장치 명령 키 경로가 올바르지 않습니다."));
        if (File.Exists(path))
        {
            var protectedBytes = File.ReadAllBytes(path);
            // LocalMachine scope lets any account on this machine unprotect the key, while the
            // file is unreadable on another machine.
            var privateKey = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.LocalMachine);
            try
            {
                var rsa = RSA.Create();
                rsa.ImportPkcs8PrivateKey(privateKey, out _);
                return rsa;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(privateKey);
            }
        }

        using var created = RSA.Create(3072);
        var exported = created.ExportPkcs8PrivateKey();
        try
        {
            var protectedBytes = ProtectedData.Protect(exported, null, DataProtectionScope.LocalMachine);
            var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temporaryPath, protectedBytes);
            try
            {
                // Without overwrite, two processes creating a key at once cannot replace each
                // other's file, so the first key to land wins.
                File.Move(temporaryPath, path, overwrite: false);
            }
            catch (IOException) when (File.Exists(path))
            {
                // Another process already stored a key, so this candidate is discarded.
                File.Delete(temporaryPath);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(exported);
        }

        // Reloading from disk returns the key actually stored, even when another process won the
        // race.
        return LoadOrCreate(path);
    }
}
