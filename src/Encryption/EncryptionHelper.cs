/*
 * Turns passwords into Base64 text and back with AES under one key that all calls share, derived
 * once when the class is first used. Each public encrypt method hands its text and FIPS flag to
 * Encrypt, which writes a fresh random IV followed by the cipher text. Decrypt reads the first 16
 * bytes back as that IV and decrypts the rest. Null or empty input gives an empty string both
 * ways.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Melretro.SQLsafe.Shared.Encryption
{
    /// <summary>
    /// Reversible encryption of passwords with the library's own key: AES, a random IV before
    /// the cipher text, Base64 text.
    /// </summary>
    public static class EncryptionHelper
    {
        private static readonly byte[] key;

        static EncryptionHelper()
        {
            // SHA-256 yields 32 bytes, so the cipher always runs with a 256-bit key.
            using (SHA256 sha = SHA256.Create())
                key = sha.ComputeHash(Encoding.UTF8.GetBytes("Melretro.SQLsafe.Shared.Encryption"));
        }

        public static string QuickEncrypt(string text) { return Encrypt(text, false); }

        public static string QuickEncrypt(string text, bool fips) { return Encrypt(text, fips); }

        public static string QuickDecrypt(string text) { return Decrypt(text); }

        public static string EncryptBackupPassword(string text, bool fips) { return Encrypt(text, fips); }

        public static string EncryptRestorePassword(string text, bool fips) { return Encrypt(text, fips); }

        public static string EncryptSqlPassword(string text, bool fips) { return Encrypt(text, fips); }

        public static string EncryptWindowsPassword(string text, bool fips) { return Encrypt(text, fips); }

        public static string EncryptTsmClientOwnerPassword(string text, bool fips) { return Encrypt(text, fips); }

        /// <summary>
        /// Creates the cipher: the FIPS-validated AES implementation, or Rijndael with AES's block size.
        /// </summary>
        private static SymmetricAlgorithm CreateAlgorithm(bool fips)
        {
            SymmetricAlgorithm algorithm = fips ? (SymmetricAlgorithm)new AesCryptoServiceProvider() : new RijndaelManaged();
            // A 128-bit block makes Rijndael the same cipher as AES, so text from either choice
            // decrypts with the Rijndael that Decrypt creates. It also fixes the IV at 16 bytes.
            algorithm.BlockSize = 128;
            algorithm.Key = key;
            return algorithm;
        }

        private static string Encrypt(string text, bool fips)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            using (SymmetricAlgorithm algorithm = CreateAlgorithm(fips))
            using (MemoryStream output = new MemoryStream())
            {
                algorithm.GenerateIV();
                // The IV goes in the clear ahead of the cipher text because Decrypt must have it
                // to undo the first block.
                output.Write(algorithm.IV, 0, algorithm.IV.Length);
                // Disposing the CryptoStream flushes the last padded block into output, so ToArray
                // must run after this block. For example, a 5-byte password gives 16 IV bytes plus
                // one 16-byte block: 32 bytes, or 44 Base64 characters.
                using (CryptoStream crypto = new CryptoStream(output, algorithm.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    byte[] plain = Encoding.UTF8.GetBytes(text);
                    crypto.Write(plain, 0, plain.Length);
                }
                return Convert.ToBase64String(output.ToArray());
            }
        }

        private static string Decrypt(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            byte[] data = Convert.FromBase64String(text);
            using (SymmetricAlgorithm algorithm = CreateAlgorithm(false))
            {
                byte[] iv = new byte[16];
                Array.Copy(data, iv, iv.Length);
                algorithm.IV = iv;
                using (ICryptoTransform decryptor = algorithm.CreateDecryptor())
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length));
            }
        }
    }
}
