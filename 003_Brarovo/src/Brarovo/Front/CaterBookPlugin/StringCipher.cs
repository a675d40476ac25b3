/*
 * Password-based string encryption used for the isolated settings file. Encrypt derives a 32-byte
 * key from the passphrase with Rfc2898DeriveBytes over a random salt. It then encrypts UTF-8 text
 * with Rijndael in CBC mode, with 256-bit blocks and PKCS7 padding, under a random IV. The result
 * is Base64 of salt, IV and ciphertext, and Decrypt splits that layout at the same offsets and
 * reverses the steps.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Brarovo.Front.CaterBookPlugin
{
    public static class StringCipher
    {
        /// <summary>
        /// Key size in bits. GetBytes(Keysize / 8) asks for 32 bytes.
        /// </summary>
        private const int Keysize = 256;

        /// <summary>
        /// Encrypt and Decrypt must share this count and Keysize. Changing either makes existing
        /// saved data undecryptable.
        /// </summary>
        private const int DerivationIterations = 1000;

        public static string Encrypt(this string plainText, string passPhrase)
        {
            var saltStringBytes = Generate256BitsOfRandomEntropy();
            // The IV is 32 bytes because the block size below is 256 bits, not AES's 128.
            var ivStringBytes = Generate256BitsOfRandomEntropy();
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            using (var password = new Rfc2898DeriveBytes(passPhrase, saltStringBytes, DerivationIterations))
            {
                var keyBytes = password.GetBytes(Keysize / 8);
                using (var symmetricKey = new RijndaelManaged())
                {
                    symmetricKey.BlockSize = 256;
                    symmetricKey.Mode = CipherMode.CBC;
                    symmetricKey.Padding = PaddingMode.PKCS7;
                    using (var encryptor = symmetricKey.CreateEncryptor(keyBytes, ivStringBytes))
                    {
                        using (var memoryStream = new MemoryStream())
                        {
                            using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                            {
                                cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                                cryptoStream.FlushFinalBlock();
                                // Read after FlushFinalBlock, which writes the last padded block.
                                // PKCS7 always adds padding, so 10 bytes of text give 32 bytes of
                                // ciphertext and 32 bytes give 64. With salt and IV added, 10
                                // bytes of text become 96 bytes, which is 128 Base64 characters.
                                byte[] cipherTextBytes = saltStringBytes.Concat(ivStringBytes).ToArray().Concat(memoryStream.ToArray()).ToArray();
                                memoryStream.Close();
                                cryptoStream.Close();
                                return Convert.ToBase64String(cipherTextBytes);
                            }
                        }
                    }
                }
            }
        }

        public static string Decrypt(this string cipherText, string passPhrase)
        {
            // Text that is not valid Base64 throws FormatException here.
            byte[] byteCipherText = Convert.FromBase64String(cipherText);
            var saltStringBytes = byteCipherText.Take(32).ToArray();
            var ivStringBytes = byteCipherText.Skip(32).Take(32).ToArray();
            // Everything after the 64 bytes of salt and IV.
            var cipherTextBytes = byteCipherText.Skip(32 * 2).Take(byteCipherText.Length - 64).ToArray();
            using (var password = new Rfc2898DeriveBytes(passPhrase, saltStringBytes, DerivationIterations))
            {
                var keyBytes = password.GetBytes(Keysize / 8);
                using (var symmetricKey = new RijndaelManaged())
                {
                    symmetricKey.BlockSize = 256;
                    symmetricKey.Mode = CipherMode.CBC;
                    symmetricKey.Padding = PaddingMode.PKCS7;
                    // A wrong passphrase produces a different key, which usually fails the padding
                    // check with CryptographicException.
                    using (var decryptor = symmetricKey.CreateDecryptor(keyBytes, ivStringBytes))
                    {
                        using (var memoryStream = new MemoryStream(cipherTextBytes))
                        {
                            using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                            {
                                // The plaintext is never longer than the ciphertext, so this
                                // buffer is large enough. The returned string uses only the count
                                // that Read reports.
                                byte[] plainTextBytes = new byte[cipherTextBytes.Length];
                                int decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
                                memoryStream.Close();
                                cryptoStream.Close();
                                return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
                            }
                        }
                    }
                }
            }
        }

        private static byte[] Generate256BitsOfRandomEntropy()
        {
            var randomBytes = new byte[32]; // 32 Bytes will give us 256 bits.
            using (var rngCsp = new RNGCryptoServiceProvider())
            {
                // Fill the array with cryptographically secure random bytes.
                rngCsp.GetBytes(randomBytes);
            }

            return randomBytes;
        }


    }
}
