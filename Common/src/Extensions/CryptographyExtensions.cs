/*
 * Turns strings into Base64 ciphertext and back with Rijndael in CBC mode. The 32-byte key is
 * derived by PBKDF2 from a fixed password and salt, and the 16-byte IV is fixed, so Encrypt and
 * Decrypt must keep these constants identical to round-trip. Encrypt zero-pads the last block,
 * while Decrypt reads with no padding and strips trailing NULs instead. Both return an empty
 * string for null or whitespace input, and hand back their input unchanged after logging when any
 * step throws.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Common.Shared;

namespace Common.Extensions
{
    public static class CryptographyExtensions
    {
        #region Encrypt

        /// <summary>
        /// Encrypt plain text using Symmetric Algorithm (Encode to Base64 string)
        /// </summary>
        /// <param name="plainText">Text to be encrypted</param>
        /// <returns></returns>
        public static string Encrypt(this string plainText)
        {
            if (plainText.IsNullOrWhiteSpace()) return string.Empty;

            try
            {
                var strBytes = Encoding.UTF8.GetBytes(plainText);
                // The key is derived anew on each call. Changing the password, salt or the 32-byte
                // length here without the matching line in Decrypt breaks decryption of stored
                // values.
                var rgbKey = new Rfc2898DeriveBytes("<ENCODING_PASSWORD>", Encoding.ASCII.GetBytes("<ENCODING_SALT>")).GetBytes(32);
                var rgbIv = Encoding.ASCII.GetBytes("@1B2c3D4e5F6g7H8"); // 16 bytes

                // Zero padding fills out the last 16-byte block, so a 5-byte UTF-8 text becomes 16
                // bytes of ciphertext, or 24 Base64 characters.
                var encryptor = new RijndaelManaged
                {
                    Mode = CipherMode.CBC,
                    Padding = PaddingMode.Zeros
                }.CreateEncryptor(rgbKey, rgbIv);
                using (var memoryStream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(strBytes, 0, strBytes.Length);
                        // Flushing writes the final padded block, and ToArray below must come
                        // after it or that block would be missing.
                        cryptoStream.FlushFinalBlock();

                        var buffer = memoryStream.ToArray();

                        // Close Base64 CryptoStream
                        cryptoStream.Close();

                        // Close MemoryStream
                        memoryStream.Close();

                        // Encode to Base64
                        return Convert.ToBase64String(buffer);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Event("Cannot encrypt", ex, SharedEnums.LogLevel.Error);
                // On failure the plain text itself is returned, so the result is then not Base64
                // ciphertext.
                return plainText;
            }
        }

        #endregion Encrypt

        #region Decrypt

        /// <summary>
        /// Decrypt encrypted text using Symmetric Algorithm (Base64 string)
        /// </summary>
        /// <param name="encryptedText">Text to be decrypted</param>
        /// <returns></returns>
        public static string Decrypt(this string encryptedText)
        {
            if (encryptedText.IsNullOrWhiteSpace()) return string.Empty;

            try
            {
                var strBytes = Convert.FromBase64String(encryptedText);
                var rgbKey = new Rfc2898DeriveBytes("<ENCODING_PASSWORD>", Encoding.ASCII.GetBytes("<ENCODING_SALT>")).GetBytes(32);
                var rgbIv = Encoding.ASCII.GetBytes("@1B2c3D4e5F6g7H8"); // 16 bytes

                // No padding mode is used here because Encrypt's zero padding carries no length
                // marker, so those bytes come through as NULs and are trimmed below.
                var decryptor = new RijndaelManaged
                {
                    Mode = CipherMode.CBC,
                    Padding = PaddingMode.None
                }.CreateDecryptor(rgbKey, rgbIv);
                var memoryStream = new MemoryStream(strBytes);

                var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
                // Ciphertext length bounds the plaintext length, since zero padding only ever adds
                // bytes.
                var buffer = new byte[strBytes.Length];
                var count = cryptoStream.Read(buffer, 0, buffer.Length);
                memoryStream.Flush();
                memoryStream.Dispose();

                // Close MemoryStream
                memoryStream.Close();
                cryptoStream.Close();

                // Trimming NULs undoes Encrypt's zero padding, so a plain text that itself ends in
                // NUL characters loses them.
                return Encoding.UTF8.GetString(buffer, 0, count).TrimEnd("\0".ToCharArray());
            }
            catch (Exception ex)
            {
                Log.Event("Cannot decrypt", ex, SharedEnums.LogLevel.Error);
                // Invalid Base64, for example, throws in FromBase64String, and the input then
                // comes back as is.
                return encryptedText;
            }
        }

        #endregion Decrypt
    }
}
