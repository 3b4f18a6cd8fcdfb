using IXVEVO.SupportFramework.Common.Utilities;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace IXVEVO.SupportFramework.Common.Security
{
    /// <summary>
    /// Checks the Authenticode signature of a file before the program loads it.
    /// </summary>
    public static class WinTrust
    {
        /// <summary>
        /// True only when the file's signer certificate builds a valid chain and its subject names
        /// the maker's organisation. A missing or unsigned file gives false.
        /// </summary>
        public static bool VerifyHPSignature(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return false;
                }

                X509Certificate2 signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
                using (X509Chain chain = new X509Chain())
                {
                    return chain.Build(signer) && signer.Subject.ToLowerInvariant().Contains("o=hp inc");
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("WinTrust - VerifyHPSignature() - " + path + ": " + ex.Message);
                }
            }
            return false;
        }
    }
}
