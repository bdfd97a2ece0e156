using System.Security.Cryptography;

namespace Cymevex.Norravan.Plugins.Optimizely
{
	/// <summary>
	/// To do cryptography using this you will need to set CryptoKey and execute things in server context
	/// </summary>
	public interface ICryptographyService
    {
        byte[] PasswordKeyByteArray { get; set; }
        string CryptoKey { get; set; }

        bool IsEncrypted(string cipherText);

        byte[] Encrypt(byte[] clearData, byte[] key, byte[] iv);
        string Encrypt(string clearText);

        string Decrypt(string clearText);
        byte[] Decrypt(byte[] cipherData, byte[] key, byte[] iv);
        bool TryDecrypt(string cipherText, out string result);
    }
}
