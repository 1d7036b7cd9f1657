/// <summary>
/// Hashes passwords with Rfc2898DeriveBytes (SHA-1, 10000 iterations) and checks them later.
/// HashPassword stores a fresh random 32-byte salt followed by the 20-byte derived key, Base64
/// encoded. VerifyPassword splits that layout, derives the key again from the candidate password
/// and the stored salt, and compares the two keys element by element. The three constants must stay
/// equal in both methods, or existing hashes stop verifying.
/// </summary>
internal static class PasswordHasher {
    public static string HashPassword(byte[] password) {
        const int keySize = 20;
        const int saltSize = 32;
        const int numOfIterations = 10000;
        byte[] salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(saltSize);
        using System.Security.Cryptography.Rfc2898DeriveBytes deriveBytes = new(password, salt, numOfIterations, System.Security.Cryptography.HashAlgorithmName.SHA1);
        byte[] newBytes = deriveBytes.GetBytes(keySize);
        salt = deriveBytes.Salt;
        // The 32 + 20 = 52 bytes encode to a 72-character Base64 string.
        byte[] allBytes = new byte[newBytes.Length + salt.Length];
        System.Array.Copy(salt, allBytes, saltSize);
        System.Array.Copy(newBytes, 0, allBytes, saltSize, keySize);
        return System.Convert.ToBase64String(allBytes);
    }
    public static bool VerifyPassword(string savedPasswordHash, byte[] password) {
        const int keySize = 20;
        const int saltSize = 32;
        const int numOfIterations = 10000;
        // Invalid Base64 throws FormatException. Fewer than 52 decoded bytes make the copies below
        // throw, and bytes past the 52nd are ignored.
        byte[] hashBytes = System.Convert.FromBase64String(savedPasswordHash);
        byte[] keyBytes = new byte[keySize];
        byte[] salt = new byte[saltSize];
        System.Array.Copy(hashBytes, salt, saltSize);
        System.Array.Copy(hashBytes, saltSize, keyBytes, 0, keySize);
        using System.Security.Cryptography.Rfc2898DeriveBytes deriveBytes = new(password, salt, numOfIterations, System.Security.Cryptography.HashAlgorithmName.SHA1);
        byte[] newBytes = deriveBytes.GetBytes(keySize);
        return System.Collections.StructuralComparisons.StructuralEqualityComparer.Equals(keyBytes, newBytes);
    }
}
