/*
 * Hash yields a hash and salt pair; Verify needs both stored values.
 */
namespace SELVOBEX.POS.Application.Abstractions;

public interface IPasswordHasher
{
    (string Hash, string Salt) Hash(string password);
    bool Verify(string password, string hash, string salt);
}
