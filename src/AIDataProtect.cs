/*
 * Encrypts strings with Windows DPAPI, bound to the current user plus a fixed entropy value, and
 * marks each result with a "dpapi:" prefix followed by Base64 so that Unprotect can tell encrypted
 * values from plain ones. Both methods turn null or empty input into an empty string.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace GarsaLor
{
    internal static class AIDataProtect
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("AlredexTools.AIAgent.v1");

        public static string Protect(string plain)
        {
            if (string.IsNullOrEmpty(plain)) return "";
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(plain);
                byte[] enc = ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
                return "dpapi:" + Convert.ToBase64String(enc);
            }
            catch { return plain; }
        }

        public static string Unprotect(string stored)
        {
            if (string.IsNullOrEmpty(stored)) return "";
            if (!stored.StartsWith("dpapi:")) return stored; // legacy plaintext
            try
            {
                byte[] enc = Convert.FromBase64String(stored.Substring("dpapi:".Length));
                // Decryption needs the same entropy and the same Windows user as Protect. Bad
                // Base64 after the prefix, or a failed decryption, throws and yields "".
                byte[] dec = ProtectedData.Unprotect(enc, Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(dec);
            }
            catch { return ""; }
        }
    }
}
