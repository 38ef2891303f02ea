/*
 * Contract for turning a string into cipher text and back again.
 */
namespace SimsService.Shared.SDK
{
    public interface ICryptoProvider
    {
        string Encrypt(string plainValue);
        string Decrypt(string cipherValue);
    }
}
