/*
 * Builds a one-day self-signed certificate with openssl in a temp folder, trusts it with cert-sync
 * and loads it from a PFX. Its private key is copied into a persistent machine-key container named
 * after the SHA-256 of tbs.der, and a copy of the certificate without its key is added to
 * LocalMachine\My. Dispose undoes these steps: it removes the certificate from My and Root,
 * deletes the trust file and clears the key container. Every external command must exit with 0, or
 * the constructor throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Melreza.Internal.Build.Tests
{
    /// <summary>
    /// Puts a self-signed certificate with its private key into Mono's machine store (LocalMachine\My), trusted,
    /// as the README does, and takes it out again.
    /// </summary>
    public class SigningCertificate : IDisposable
    {
        readonly string _folder = BuildEngine.TempFolder();
        readonly string _trusted;
        readonly CspParameters _keyContainer;

        public X509Certificate2 Certificate { get; }

        public SigningCertificate()
        {
            // -nodes leaves the key unencrypted, and the GUID in the subject keeps the certificate
            // unique, so removal affects only this one.
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=Melreza.Internal.Build.Tests." + Guid.NewGuid().ToString("N") + " -keyout key.pem -out cert.pem");
            // The empty export password matches the "" passed when the PFX is loaded below.
            Run("openssl", "pkcs12 -export -in cert.pem -inkey key.pem -out cert.pfx -passout pass: -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
            // Writes a nested DER element of the certificate to tbs.der, whose hash names the key
            // container.
            Run("openssl", "asn1parse -in cert.pem -strparse 4 -noout -out tbs.der");
            Run("cert-sync", "--quiet cert.pem");
            // The trust file name is the subject hash plus ".0", computed here so Dispose can
            // delete it.
            _trusted = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ".mono", "new-certs", "Trust",
                                    Run("openssl", "x509 -in cert.pem -noout -subject_hash").Trim() + ".0");
            // Exportable is needed so ExportParameters(true) below can read the private key.
            Certificate = new X509Certificate2(Path.Combine(_folder, "cert.pfx"), "", X509KeyStorageFlags.Exportable);

            var tbsHash = SHA256.Create().ComputeHash(File.ReadAllBytes(Path.Combine(_folder, "tbs.der")));
            // The container name is the hash as uppercase hex without dashes, kept in the machine
            // key store.
            _keyContainer = new CspParameters { KeyContainerName = BitConverter.ToString(tbsHash).Replace("-", ""), Flags = CspProviderFlags.UseMachineKeyStore };
            using (var key = new RSACryptoServiceProvider(_keyContainer))
            {
                key.ImportParameters(((RSA)Certificate.PrivateKey).ExportParameters(true));
                // Keeps the key in the container after this provider is disposed.
                key.PersistKeyInCsp = true;
            }
            // Built from RawData, the stored copy carries only the public certificate; the private
            // key stays in the container.
            Store(StoreName.My, store => store.Add(new X509Certificate2(Certificate.RawData)));
        }

        public void Dispose()
        {
            Store(StoreName.My, store => store.Remove(Certificate));
            Store(StoreName.Root, store => store.Remove(Certificate));
            File.Delete(_trusted);
            // Opening the same container with PersistKeyInCsp false and calling Clear deletes the
            // key from it.
            using (var key = new RSACryptoServiceProvider(_keyContainer) { PersistKeyInCsp = false })
                key.Clear();
        }

        /// <summary>
        /// Opens the LocalMachine store read-write, applies the action and closes it, so the caller
        /// needs write access to the machine store.
        /// </summary>
        static void Store(StoreName name, Action<X509Store> action)
        {
            var store = new X509Store(name, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            action(store);
            store.Close();
        }

        string Run(string command, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(command, arguments) { WorkingDirectory = _folder, UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Standard output is read to the end before WaitForExit, so a full pipe cannot
                // block the process; the text is returned for the subject hash.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException(command + " " + arguments + " failed");
                return output;
            }
        }
    }
}
