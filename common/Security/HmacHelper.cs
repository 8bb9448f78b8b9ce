/*
 * Signs endpoint requests: one method makes a random Base64 string, the other an HMAC-SHA256 over
 * name/value pairs that doesn't depend on the order they were added.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Torritix.Pla.P1.Common.Security
{
    public static class HmacHelper
    {
        public static string MakeRandomString()
        {
            // 16 random bytes encode to a 24-character Base64 string, ending in two '=' padding
            // characters.
            byte[] bytes = new byte[16];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(bytes);
            }

            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// The Base64 HMAC-SHA256, keyed by the secret, of the pairs as "key=value" lines in
        /// ordinal key order.
        /// </summary>
        public static string GenerateHmac(string secretKey, NameValueCollection pairs)
        {
            // Ordinal sorting makes the signed text independent of insertion order:
            // {SerialNumber=SN-1, Entropy=abc} is always signed as
            // "Entropy=abc\nSerialNumber=SN-1".
            string text = string.Join("\n", pairs.AllKeys.OrderBy(k => k, StringComparer.Ordinal).Select(k => k + "=" + pairs[k]));

            // A null secret is used as an empty key instead of throwing.
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secretKey ?? string.Empty)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }
    }
}
