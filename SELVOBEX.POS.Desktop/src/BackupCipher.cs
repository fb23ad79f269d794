/*
 * Encrypts backups sent off the machine with the recovery password: AES-256-GCM under a key
 * derived with PBKDF2-SHA256 (200,000 rounds) from the password and a random salt. The output is
 * the "SVBC1" tag, the salt, the nonce, the authentication tag and the cipher text, so a wrong
 * password or a changed byte fails decryption instead of yielding a damaged archive.
 */
using System.Security.Cryptography;
using System.Text;

namespace SELVOBEX.POS.Desktop;

internal static class BackupCipher
{
    private static readonly byte[] Magic = "SVBC1"u8.ToArray();
    private const int SaltSize = 16, NonceSize = 12, TagSize = 16, Rounds = 200_000;

    private static byte[] Key(string password, byte[] salt)
    {
        if (string.IsNullOrEmpty(password)) throw new ArgumentException("كلمة مرور الاسترداد مطلوبة / The recovery password is required");
        return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Rounds, HashAlgorithmName.SHA256, 32);
    }

    internal static byte[] Encrypt(byte[] plain, string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var cipher = new byte[plain.Length];
        var tag = new byte[TagSize];
        using (var aes = new AesGcm(Key(password, salt), TagSize)) aes.Encrypt(nonce, plain, cipher, tag, Magic);
        return [.. Magic, .. salt, .. nonce, .. tag, .. cipher];
    }

    internal static byte[] Decrypt(byte[] bytes, string password)
    {
        var head = Magic.Length + SaltSize + NonceSize + TagSize;
        if (bytes.Length < head || !bytes.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new InvalidDataException("الملف ليس نسخة SELVOBEX مشفرة / Not an encrypted SELVOBEX backup");
        var salt = bytes.AsSpan(Magic.Length, SaltSize).ToArray();
        var nonce = bytes.AsSpan(Magic.Length + SaltSize, NonceSize);
        var tag = bytes.AsSpan(Magic.Length + SaltSize + NonceSize, TagSize);
        var cipher = bytes.AsSpan(head);
        var plain = new byte[cipher.Length];
        try
        {
            using var aes = new AesGcm(Key(password, salt), TagSize);
            aes.Decrypt(nonce, cipher, tag, plain, Magic);
        }
        catch (AuthenticationTagMismatchException)
        {
            throw new CryptographicException("كلمة مرور الاسترداد غير صحيحة أو الملف تالف / Wrong recovery password or damaged file");
        }
        return plain;
    }
}
