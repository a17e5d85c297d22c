using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace MigrationTool.Transfer.Helper
{
    public static class SecureStringHelper
    {
        /// <summary>
        /// The text as a SecureString, made read-only when readOnly is set; the text is trimmed first when trim is set.
        /// </summary>
        public static SecureString GetSecureStringFromPlainString(string plainText, bool readOnly, bool trim)
        {
            var secure = new SecureString();
            foreach (char c in trim ? plainText.Trim() : plainText)
                secure.AppendChar(c);
            if (readOnly)
                secure.MakeReadOnly();
            return secure;
        }

        public static string NewChallenge()
        {
            var bytes = new byte[16];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(bytes);
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// HMAC-SHA256 of the challenge keyed with the secret: proves the secret without sending it.
        /// </summary>
        public static string Proof(SecureString secret, string challenge)
        {
            if (secret == null)
                return string.Empty;
            IntPtr text = Marshal.SecureStringToGlobalAllocUnicode(secret);
            byte[] key = null;
            try
            {
                key = Encoding.UTF8.GetBytes(Marshal.PtrToStringUni(text));
                using (var hmac = new HMACSHA256(key))
                    return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(challenge)));
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(text);
                if (key != null)
                    Array.Clear(key, 0, key.Length);
            }
        }

        public static bool ProofMatches(SecureString secret, string challenge, string proof)
        {
            return secret != null && Proof(secret, challenge) == proof;
        }
    }
}
