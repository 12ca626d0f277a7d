/*
 * Protects locally stored strings with a key derived once from fixed inputs. Encrypt produces
 * Base64 of the IV, the AES-CBC ciphertext and an HMAC-SHA256 tag. Decrypt checks that tag before
 * it decrypts and returns an empty string on any failure. VerifyMasterPin builds on Decrypt to
 * compare a typed PIN against a stored encrypted one. The two setting getters read app settings,
 * and Slice copies sub-ranges for the key halves and the IV.
 */
using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace PrintBridge.Enterprise
{
    public static class CryptoHelper
    {
        private static readonly byte[] Salt = Encoding.ASCII.GetBytes("PrintBridgeEnterprise.POS");
        /// <summary>
        /// Derived once per process with PBKDF2 at 10000 iterations. Of the 64 bytes, bytes 0–31
        /// are the AES-256 key and bytes 32–63 are the HMAC key, so Encrypt and Decrypt must slice
        /// the same way.
        /// </summary>
        private static readonly byte[] Key = new Rfc2898DeriveBytes("PB-Enterprise-Local-Store", Salt, 10000).GetBytes(64);

        // Base64( IV(16) | AES-256-CBC(texto) | HMAC-SHA256(IV|cifrado) )
        public static string Encrypt(string plainText)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Slice(Key, 0, 32);
                // A fresh random IV on each call makes encrypting the same text twice give
                // different output. The IV is stored in front of the ciphertext for Decrypt.
                aes.GenerateIV();
                byte[] data = Encoding.UTF8.GetBytes(plainText ?? string.Empty);
                byte[] cipher;
                using (ICryptoTransform enc = aes.CreateEncryptor()) cipher = enc.TransformFinalBlock(data, 0, data.Length);
                byte[] body = new byte[16 + cipher.Length];
                Buffer.BlockCopy(aes.IV, 0, body, 0, 16);
                Buffer.BlockCopy(cipher, 0, body, 16, cipher.Length);
                byte[] mac;
                // The MAC covers IV plus ciphertext. Example: a 5-byte input pads to 16 bytes of
                // cipher, so the body is 32 bytes, the result is 64 bytes and the Base64 text is
                // 88 characters.
                using (HMACSHA256 hmac = new HMACSHA256(Slice(Key, 32, 32))) mac = hmac.ComputeHash(body);
                byte[] result = new byte[body.Length + mac.Length];
                Buffer.BlockCopy(body, 0, result, 0, body.Length);
                Buffer.BlockCopy(mac, 0, result, body.Length, mac.Length);
                return Convert.ToBase64String(result);
            }
        }

        // Devuelve cadena vacía si el texto no fue producido por Encrypt.
        public static string Decrypt(string encryptedText)
        {
            try
            {
                byte[] all = Convert.FromBase64String((encryptedText ?? string.Empty).Trim());
                // The minimum is IV 16 + one cipher block 16 + tag 32 = 64 bytes, so shorter input
                // cannot be Encrypt output.
                if (all.Length < 16 + 16 + 32) return string.Empty;
                int bodyLength = all.Length - 32;
                byte[] mac;
                using (HMACSHA256 hmac = new HMACSHA256(Slice(Key, 32, 32))) mac = hmac.ComputeHash(all, 0, bodyLength);
                int diff = 0;
                // All 32 bytes are compared by OR-accumulating the differences instead of stopping
                // at the first mismatch, so the loop time does not depend on where the tags
                // differ.
                for (int i = 0; i < 32; i++) diff |= mac[i] ^ all[bodyLength + i];
                if (diff != 0) return string.Empty;
                using (Aes aes = Aes.Create())
                {
                    aes.Key = Slice(Key, 0, 32);
                    aes.IV = Slice(all, 0, 16);
                    using (ICryptoTransform dec = aes.CreateDecryptor())
                        return Encoding.UTF8.GetString(dec.TransformFinalBlock(all, 16, bodyLength - 16));
                }
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Decrypt returns empty for tampered or foreign input, and that is rejected like a missing
        /// PIN. Only the typed PIN is trimmed. XOR-ing the lengths makes different lengths fail
        /// even when one is a prefix of the other, e.g. "12" against "123".
        /// </summary>
        public static bool VerifyMasterPin(string pin, string encryptedPin)
        {
            string stored = Decrypt(encryptedPin);
            if (string.IsNullOrEmpty(pin) || string.IsNullOrEmpty(stored)) return false;
            byte[] a = Encoding.UTF8.GetBytes(pin.Trim()), b = Encoding.UTF8.GetBytes(stored);
            int diff = a.Length ^ b.Length;
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }

        /// <summary>
        /// A missing key yields an empty string rather than null, and the same holds for
        /// GetDefaultApiToken.
        /// </summary>
        public static string GetDefaultServerUrl()
        {
            return ConfigurationManager.AppSettings["ServerUrl"] ?? string.Empty;
        }

        public static string GetDefaultApiToken()
        {
            return ConfigurationManager.AppSettings["ApiToken"] ?? string.Empty;
        }

        private static byte[] Slice(byte[] source, int offset, int count)
        {
            byte[] part = new byte[count];
            Buffer.BlockCopy(source, offset, part, 0, count);
            return part;
        }
    }
}
