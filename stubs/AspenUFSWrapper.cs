// Stand-in for the host program's AspenUFSWrapper; only the signature check that
// OdfParser.LoadResourceDll makes is here.
using System;
using System.Security.Cryptography.X509Certificates;

namespace AspenTech.AspenUFS
{
    public class AspenUFSWrapper
    {
        // True only when the file carries an Authenticode signature whose signer certificate's
        // subject names Aspen; false for an unsigned or unreadable file.
        public bool VerifyFileIsAspenSigned(string path)
        {
            try
            {
                X509Certificate signer = X509Certificate.CreateFromSignedFile(path);
                return signer.Subject.IndexOf("Aspen", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
