using System.Security.Cryptography;

namespace Evvibex.Host.Services;

/// The app's unlock PIN lives on the device only. This class is the local gate (hash, verify).
/// What gets stored is the PBKDF2 hash itself (for local verification) and a random salt - the
/// raw PIN is never written anywhere.
public static class PinService
{
    private const int SaltBytes = 16;
    private const int HashBytes = 32;
    private const int Iterations = 100_000;

    /// An empty PIN isn't rejected here, so "" hashes fine if a caller ever forgets to check -
    /// it just wouldn't be a meaningful PIN.
    public static (string HashBase64, string SaltBase64) Hash(string pin)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(SaltBytes);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(pin, salt, Iterations, HashAlgorithmName.SHA256, HashBytes);
        return (Convert.ToBase64String(hash), Convert.ToBase64String(salt));
    }

    public static bool Verify(string pin, string hashBase64, string saltBase64)
    {
        byte[] salt = Convert.FromBase64String(saltBase64);
        byte[] expected = Convert.FromBase64String(hashBase64);
        byte[] attempt = Rfc2898DeriveBytes.Pbkdf2(pin, salt, Iterations, HashAlgorithmName.SHA256, HashBytes);
        return CryptographicOperations.FixedTimeEquals(attempt, expected);
    }
}
