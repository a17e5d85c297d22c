// Stand-in for Windows' Authenticode signature check: a file "passes" when its version resource names
// the company "Evritra" (Mono's FileVersionInfo reads a .NET assembly's [AssemblyCompany]).
using System;
using System.Diagnostics;
using System.IO;

namespace Evritra.CertificateValidation
{
    public enum TrustStatus
    {
        PASS,
        FAIL
    }

    public static class FileValidator
    {
        public static TrustStatus GetTrustStatus(string filePath)
        {
            try
            {
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                    return TrustStatus.FAIL;
                return FileVersionInfo.GetVersionInfo(filePath).CompanyName == "Evritra" ? TrustStatus.PASS : TrustStatus.FAIL;
            }
            catch (Exception)
            {
                return TrustStatus.FAIL;
            }
        }
    }
}
