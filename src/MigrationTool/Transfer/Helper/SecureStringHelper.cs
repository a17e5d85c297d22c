using System.Security;

namespace MigrationTool.Transfer.Helper
{
    public static class SecureStringHelper
    {
        /// <summary>
        /// The text as a SecureString, made read-only when readOnly is set; the text is trimmed first when trim is set.
        /// </summary>
        public static SecureString GetSecureStringFromPlaintring(string plainText, bool readOnly, bool trim)
        {
            var secure = new SecureString();
            foreach (char c in trim ? plainText.Trim() : plainText)
                secure.AppendChar(c);
            if (readOnly)
                secure.MakeReadOnly();
            return secure;
        }
    }
}
