/*
 * Encrypts and decrypts strings with Rijndael in CBC mode and sends the ciphertext as Base64. The
 * 32-byte key comes from Rfc2898DeriveBytes over a fixed password and an 8-character salt, and the
 * IV comes from a constant string. Encrypt pads the last block with zero bytes. Decrypt removes no
 * padding and strips trailing NUL characters instead, so a round trip returns the text unless the
 * text itself ends in NULs.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System;

namespace Zaldalor.Utils
{
    public static class CipherUtils
    {
        readonly static string passwdHash = "<PASSWORD>";
        readonly static string saltKey1 = "<SALT_KEY>";
        readonly static string viKey = "PLACEHOLDER_IV16";

        public static string Encrypt(string plainText)
        {
            return Encrypt(plainText, saltKey1);
        }

        public static string Encrypt(string plainText, string saltKey)
        {
            // Forces the salt to exactly 8 characters, which meets the minimum salt size of
            // Rfc2898DeriveBytes: "abc" gains five spaces, and a longer salt is cut to its first
            // 8. Decrypt applies the same rule so both derive the same key.
            saltKey = saltKey.PadRight(8).Substring(0, 8);
            byte[] plainTextBytes = CharsetUtils.Change(plainText, Encoding.UTF8);
            byte[] keyBytes = new Rfc2898DeriveBytes(passwdHash, CharsetUtils.Change(saltKey, Encoding.ASCII)).GetBytes(32);
            // Zero padding fills the last 16-byte block with 0x00 bytes: 20 bytes of text become
            // 32 bytes of ciphertext, and text already a multiple of 16 gets no extra block.
            var symmetricKey = new RijndaelManaged() { Mode = CipherMode.CBC, Padding = PaddingMode.Zeros };

            using (var encryptor = symmetricKey.CreateEncryptor(keyBytes
                                , CharsetUtils.Change(viKey, Encoding.ASCII)))
            {
                using (var msEncrypt = new MemoryStream())
                {
                    using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        csEncrypt.Write(plainTextBytes, 0, plainTextBytes.Length);
                        csEncrypt.FlushFinalBlock();
                        // Read after FlushFinalBlock so the padded last block is included.
                        byte[] cipherTextBytes = msEncrypt.ToArray();
                        csEncrypt.Close();
                        msEncrypt.Close();

                        return Convert.ToBase64String(cipherTextBytes);
                    }
                }
            }
        }

        public static string Decrypt(string encryptedText)
        {
            return Decrypt(encryptedText, saltKey1);
        }

        public static string Decrypt(string encryptedText, string saltKey)
        {
            saltKey = saltKey.PadRight(8).Substring(0, 8);
            byte[] cipherTextBytes = Convert.FromBase64String(encryptedText);
            byte[] keyBytes = new Rfc2898DeriveBytes(passwdHash, CharsetUtils.Change(saltKey, Encoding.ASCII)).GetBytes(32);
            // No padding is removed here; the zero bytes added by Encrypt come back and are
            // trimmed after decoding.
            var symmetricKey = new RijndaelManaged() { Mode = CipherMode.CBC, Padding = PaddingMode.None };

            using (var decryptor = symmetricKey.CreateDecryptor(keyBytes, CharsetUtils.Change(viKey, Encoding.ASCII)))
            {
                using (var msDecrypt = new MemoryStream(cipherTextBytes))
                {
                    using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        // Plaintext is never longer than the ciphertext, so a buffer of that size
                        // holds all of it.
                        byte[] plainTextBytes = new byte[cipherTextBytes.Length];
                        int decryptedByteCount = 0, n;
                        // Read can return fewer bytes than asked for, so reading repeats until it
                        // returns zero.
                        while ((n = csDecrypt.Read(plainTextBytes, decryptedByteCount, plainTextBytes.Length - decryptedByteCount)) > 0)
                            decryptedByteCount += n;
                        msDecrypt.Close();
                        csDecrypt.Close();

                        // Trims the zero padding; a plaintext that really ended in NUL characters
                        // loses them too.
                        return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount).TrimEnd("\0".ToCharArray());
                    }
                }
            }
        }
    }
}
