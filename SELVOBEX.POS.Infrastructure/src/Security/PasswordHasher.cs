/*
 * Salted PBKDF2-SHA256 password hashes: a random 16-byte salt (Base64) and a 32-byte derived key
 * stored as "pbkdf2-sha256$<iterations>$<Base64 key>", so the work factor can be raised later
 * without breaking stored hashes. Verification compares in constant time and treats any
 * malformed stored value as a mismatch.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using SELVOBEX.POS.Application.Abstractions;

namespace SELVOBEX.POS.Infrastructure.Security;

public sealed class PasswordHasher : IPasswordHasher
{
    private const string Scheme = "pbkdf2-sha256";
    private const int Iterations = 210_000;
    private const int SaltBytes = 16;
    private const int KeyBytes = 32;

    public (string Hash, string Salt) Hash(string password)
    {
        ArgumentNullException.ThrowIfNull(password);
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var key = Derive(password, salt, Iterations);
        return ($"{Scheme}${Iterations.ToString(CultureInfo.InvariantCulture)}${Convert.ToBase64String(key)}", Convert.ToBase64String(salt));
    }

    public bool Verify(string password, string hash, string salt)
    {
        if (password is null || string.IsNullOrEmpty(hash) || string.IsNullOrEmpty(salt)) return false;
        var parts = hash.Split('$');
        if (parts.Length != 3 || parts[0] != Scheme ||
            !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var iterations) ||
            iterations is < 10_000 or > 5_000_000)
            return false;
        try
        {
            var expected = Convert.FromBase64String(parts[2]);
            var actual = Derive(password, Convert.FromBase64String(salt), iterations);
            return expected.Length == KeyBytes && CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        catch (FormatException) { return false; }
    }

    private static byte[] Derive(string password, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, KeyBytes);
}
