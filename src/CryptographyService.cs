/*
 * Encrypts and decrypts strings with AES. Key and IV are both derived through Rfc2898DeriveBytes
 * from CryptoKey and PasswordKeyByteArray, so text encrypted under one pair decrypts only under
 * the same pair. Results are Base64 behind a fixed marker prefix. The prefix lets Encrypt pass
 * already encrypted values through, and Decrypt returns any value it cannot decrypt unchanged.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Cymevex.Norravan.Plugins.Optimizely.Interfaces;
using EPiServer.ServiceLocation;


namespace Cymevex.Norravan.Plugins.Optimizely
{
    [ServiceConfiguration(typeof(ICryptographyService))]
    public class CryptographyService : ICryptographyService
    {
        public byte[] PasswordKeyByteArray { get; set; }
        public string CryptoKey { get; set; }

        /// <summary>
        /// IsEncrypted checks only this prefix, never the content after it.
        /// </summary>
        private readonly string startsWith = "!=!enc!=!";

        public CryptographyService()
        {
            CryptoKey = "CRYPTO_KEY_PLACEHOLDER";
            PasswordKeyByteArray = System.Text.Encoding.UTF8.GetBytes("PASSWORD_SALT_PLACEHOLDER");
        }

        public byte[] Encrypt(byte[] clearData, byte[] key, byte[] iv)
        {
            MemoryStream ms = new MemoryStream();
            Aes aes = Aes.Create();
            aes.Key = key;
            aes.IV = iv;
            CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write);
            cs.Write(clearData, 0, clearData.Length);
            // Closing the CryptoStream writes the final padded block into ms, which ToArray still
            // reads after the close; reading before the close would lose that block.
            cs.Close();
            return ms.ToArray();
        }

        public string Encrypt(string clearText)
        {
            // Null, empty and already prefixed input is returned as is, so encrypting twice does
            // not nest.
            if (string.IsNullOrEmpty(clearText) || this.IsEncrypted(clearText))
            {
                return clearText; // Nothing to do
            }
            // The text is encoded as UTF-16 bytes, and TryDecrypt decodes with the same encoding.
            byte[] clearBytes = System.Text.Encoding.Unicode.GetBytes(clearText);
            Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(CryptoKey, PasswordKeyByteArray);
            // The two GetBytes calls read consecutive bytes of one derived stream: the first 32
            // form the AES-256 key and the next 16 the IV. TryDecrypt repeats this order on a new
            // instance, so it gets the same values.
            string encryptedData = Convert.ToBase64String(Encrypt(clearBytes, pdb.GetBytes(32), pdb.GetBytes(16)));
            encryptedData = this.AddStartsWith(encryptedData);
            return encryptedData;
        }

        public string Decrypt(string cipherText)
        {
            if (TryDecrypt(cipherText, out string decryptedText))
            {
                return decryptedText;
            }
            // When decryption fails, including on null or empty input, the input comes back
            // unchanged, so plain and encrypted values can be read alike.
            return cipherText;
        }

        public byte[] Decrypt(byte[] cipherData, byte[] key, byte[] iv)
        {
            MemoryStream ms = new MemoryStream();
            Aes aes = Aes.Create();
            aes.Key = key;
            aes.IV = iv;
            CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write);
            cs.Write(cipherData, 0, cipherData.Length);
            cs.Close();
            return ms.ToArray();
        }

        /// <summary>
        /// Tries to decrypt the cipher text. Should null input be detected or another issue occur the method returns false
        /// </summary>
        /// <param name="cipherText">Encrypted string input</param>
        /// <param name="result">Decrypted output</param>
        /// <returns>True if decrypting was succesful, false if not</returns>
        public bool TryDecrypt(string cipherText, out string result)
        {
            if (string.IsNullOrEmpty(cipherText))
            {
                result = cipherText;
                return false;
            }

            // The prefix is optional here: unprefixed Base64 is also tried as ciphertext.
            if (this.IsEncrypted(cipherText))
            {
                cipherText = this.RemoveStartsWith(cipherText);
            }
            try
            {
                byte[] cipherBytes = Convert.FromBase64String(cipherText);
                Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(CryptoKey, PasswordKeyByteArray);
                // A wrong key or altered data makes decryption throw, usually on the padding
                // check; bad Base64 also throws. Both are caught below.
                byte[] decryptedData = Decrypt(cipherBytes, pdb.GetBytes(32), pdb.GetBytes(16));
                result = System.Text.Encoding.Unicode.GetString(decryptedData);
                return true;
            }
            catch (Exception)
            {
                result = null;
                return false;
            }
        }

        /// <summary>
        /// Determines whether the specified string is encrypted.
        /// </summary>
        /// <param name="cipherText">The cipher text.</param>
        /// <returns><c>true</c> if the specified cipher text is encrypted; otherwise, <c>false</c>.</returns>
        public bool IsEncrypted(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
            {
                return false;
            }
            return cipherText.StartsWith(this.startsWith, StringComparison.InvariantCulture);
        }

        /// <summary>
        /// Adds the encrypted start string prefix.
        /// </summary>
        private string AddStartsWith(string cipherText)
        {
            return this.startsWith + cipherText;
        }

        /// <summary>
        /// Removes the start string prefix.
        /// </summary>
        private string RemoveStartsWith(string cipherText)
        {
            // Assumes the prefix is present; it is called only after IsEncrypted returned true.
            return cipherText.Substring(this.startsWith.Length);
        }
    }
}
