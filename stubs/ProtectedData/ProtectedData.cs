// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), used only when the
// product is built on a system other than Windows. It keeps the surface CredentialVault and
// LegacyMigration call: AES-GCM under a random 256-bit key that is created once per user in the
// user's profile (~/.rentevik-protected-data/user.key, mode 0600). The optional entropy is bound in
// as associated data, so a wrong entropy, another user's file or any foreign bytes fail with a
// CryptographicException, as DPAPI does. It is not DPAPI and gives no protection against the user
// themself or root.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser }

public static class ProtectedData
{
    private const byte Format = 1;
    private const int NonceSize = 12, TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var key = UserKey();
        try
        {
            var result = new byte[1 + NonceSize + TagSize + userData.Length];
            result[0] = Format;
            var nonce = result.AsSpan(1, NonceSize);
            RandomNumberGenerator.Fill(nonce);
            using var aes = new AesGcm(key, TagSize);
            aes.Encrypt(nonce, userData, result.AsSpan(1 + NonceSize + TagSize), result.AsSpan(1 + NonceSize, TagSize), Associated(optionalEntropy));
            return result;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 1 + NonceSize + TagSize || encryptedData[0] != Format) throw new CryptographicException("The data is invalid.");
        var key = UserKey();
        try
        {
            var result = new byte[encryptedData.Length - 1 - NonceSize - TagSize];
            using var aes = new AesGcm(key, TagSize);
            // A wrong key, entropy or any changed byte fails the tag check with
            // AuthenticationTagMismatchException, a CryptographicException.
            aes.Decrypt(encryptedData.AsSpan(1, NonceSize), encryptedData.AsSpan(1 + NonceSize + TagSize), encryptedData.AsSpan(1 + NonceSize, TagSize), result, Associated(optionalEntropy));
            return result;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    private static byte[] Associated(byte[]? entropy) => SHA256.HashData(entropy ?? []);

    private static byte[] UserKey()
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".rentevik-protected-data");
        var file = Path.Combine(directory, "user.key");
        if (!File.Exists(file))
        {
            Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var fresh = RandomNumberGenerator.GetBytes(32);
            var temporary = file + "." + Guid.NewGuid().ToString("N");
            try
            {
                using (var stream = new FileStream(temporary, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
                { stream.Write(fresh); stream.Flush(true); }
                // The key appears whole or not at all; when two processes race, the loser's move
                // fails and it reads the winner's key below.
                File.Move(temporary, file, false);
            }
            catch (IOException) when (File.Exists(file)) { File.Delete(temporary); }
            finally { CryptographicOperations.ZeroMemory(fresh); }
        }
        var key = File.ReadAllBytes(file);
        if (key.Length != 32) throw new CryptographicException("The protection key is invalid.");
        return key;
    }
}
