/*
 * Turns text into a cipher string and back again.
 */
namespace Draderel.Domain.Interfaces;

public interface IEncryptionService
{
    string Encrypt(string plainText);
    string Decrypt(string cipherText);
}
