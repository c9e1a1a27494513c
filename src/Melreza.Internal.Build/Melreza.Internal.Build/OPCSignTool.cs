/*
 * Digitally signs an existing OPC package with a certificate found by SHA-1 thumbprint in the
 * local machine's personal store. Execute looks up the certificate first and opens the package
 * only when one is found. The signature covers every part present at opening, the signature origin
 * and its relationship part, and the package-level relationship part, and the certificate is
 * embedded in the signature part. Any failure makes the task return false.
 */
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System.IO.Packaging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Melreza.Internal.Build
{
    public class OPCSignTool : Task
    {
        [Required]
        public ITaskItem PackageFilePath { get; set; }
        [Required]
        public string Sha1Thumbprint { get; set; }

        public override bool Execute()
        {
            var certificate = GetCertificate();
            if (certificate == null)
                return false;

            try
            {
                SignPackage(certificate);
            }
            catch
            {
                // The exception itself is not logged here; a missing file is logged in SignPackage
                // before it throws.
                return false;
            }

            return true;
        }

        private X509Certificate2 GetCertificate()
        {
            Log.LogMessage("Searching certificate with thumbprint '{0}' in the personal store of the computer account", Sha1Thumbprint);
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);

            try
            {
                store.Open(OpenFlags.ReadOnly);
                // Passing true as validOnly means a certificate that fails validation is not
                // returned, even if its thumbprint matches.
                var certificate = store.Certificates.Find(X509FindType.FindByThumbprint, Sha1Thumbprint, true).Cast<X509Certificate2>().FirstOrDefault();
                if (certificate == null)
                {
                    Log.LogError("Certificate with thumbprint '{0}' could not be found on the personal store of the computer account", Sha1Thumbprint);
                    return null;
                }
                return certificate;
            }
            finally
            {
                // Closing in finally releases the store on both the found and the not-found paths.
                store.Close();
            }

        }

        private void SignPackage(X509Certificate2 certificate)
        {
            var filePath = PackageFilePath.ItemSpec;
            
            if (!File.Exists(filePath))
            {
                Log.LogError("Can't find file '{0}'", filePath);
                throw new FileNotFoundException("The specified file could not be found", filePath);
            }

            Log.LogMessage("Signing '{0}' with '{1}' certificate", filePath, certificate);

            // Opened with only a path, the package is read-write, and disposing it at the end of
            // the using block writes the added signature parts into the file.
            using (var package = Package.Open(filePath))
            {
                var parts = new List<Uri>();
			
		        // Sign all package parts
                foreach (var part in package.GetParts())
                {
                    // The part list is collected before the signature manager is created, so it
                    // holds only the parts that existed when the package was opened.
                    parts.Add(part.Uri);
                }

                // Signature origins (for signing the relationship parts)
                var signatureManager = new PackageDigitalSignatureManager(package);
                signatureManager.CertificateOption = CertificateEmbeddingOption.InSignaturePart;

                parts.Add(PackUriHelper.GetRelationshipPartUri(signatureManager.SignatureOrigin));
                parts.Add(signatureManager.SignatureOrigin);

                // Sign the package-level relationship part
                parts.Add(PackUriHelper.GetRelationshipPartUri(new Uri("/", UriKind.RelativeOrAbsolute)));
                signatureManager.Sign(parts, certificate);
            }
        }    
    }
}
