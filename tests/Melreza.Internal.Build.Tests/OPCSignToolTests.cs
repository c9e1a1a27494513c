/*
 * Tests OPCSignTool with the certificate from SigningCertificate, which IClassFixture creates once
 * for the whole class and disposes after its last test. The _package field initializer runs per
 * test instance, so each test signs a newly built package. The first test finds the signature part
 * through the origin relationships, checks the XML signature against the certificate, then
 * recomputes SHA-256 of the nuspec and package relationship parts and compares them with the
 * digests in the manifest References. The failure tests check the logged error and that the
 * package bytes are untouched.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Microsoft.Build.Utilities;
using Xunit;

namespace Melreza.Internal.Build.Tests
{
    public class OPCSignToolTests : IClassFixture<SigningCertificate>
    {
        readonly X509Certificate2 _certificate;
        readonly BuildEngine _engine = new BuildEngine();
        readonly string _package = PackageAndWaitTests.BuildPackage();

        public OPCSignToolTests(SigningCertificate signing)
        {
            _certificate = signing.Certificate;
        }

        bool Sign(string package, string thumbprint) =>
            new OPCSignTool { BuildEngine = _engine, PackageFilePath = new TaskItem(package), Sha1Thumbprint = thumbprint }.Execute();

        [Fact]
        public void SignsTheNuSpecAndThePackageRelationshipsWithTheStoreCertificate()
        {
            Assert.True(Sign(_package, _certificate.Thumbprint));

            using (var package = Package.Open(_package, FileMode.Open, FileAccess.Read))
            {
                // Follows the package-level origin relationship, then the origin part's signature
                // relationship; Single fails if either is missing or duplicated.
                var origin = package.GetPart(package.GetRelationshipsByType("http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/origin").Single().TargetUri);
                var signaturePart = package.GetPart(origin.GetRelationshipsByType("http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/signature").Single().TargetUri);
                // Whitespace is kept as written so the signature is checked over the same text
                // that was signed.
                var signature = new XmlDocument { PreserveWhitespace = true };
                signature.Load(signaturePart.GetStream());
                var signedXml = new SignedXml(signature);
                signedXml.LoadXml(signature.DocumentElement);
                // With verifySignatureOnly set to true, only the signature against the
                // certificate's public key is checked, not the certificate chain.
                Assert.True(signedXml.CheckSignature(_certificate, true));

                // Each Reference holds an empty DigestMethod and a DigestValue, so its InnerText
                // is just the base64 digest; the SignedInfo reference to "#idPackageObject" lands
                // under its own key.
                var digests = signature.GetElementsByTagName("Reference", SignedXml.XmlDsigNamespaceUrl).Cast<XmlElement>().ToDictionary(r => r.GetAttribute("URI"), r => r.InnerText);
                // Only these two parts are checked: the nuspec manifest and the package-level
                // relationships.
                foreach (var part in new[] { "/melreza.webstore.client.nuspec", "/_rels/.rels" })
                    using (var stream = package.GetPart(new Uri(part, UriKind.Relative)).GetStream())
                        Assert.Equal(Convert.ToBase64String(SHA256.Create().ComputeHash(stream)), digests[part]);
            }
        }

        [Fact]
        public void AnUnknownThumbprintIsAnErrorAndLeavesThePackageAlone()
        {
            var bytes = File.ReadAllBytes(_package);

            // A thumbprint that no certificate in the store has.
            Assert.False(Sign(_package, "0000000000000000000000000000000000000000"));
            Assert.Contains("could not be found", Assert.Single(_engine.Errors));
            Assert.Equal(bytes, File.ReadAllBytes(_package));
        }

        [Fact]
        public void AMissingPackageIsAnError()
        {
            // Appending ".missing" gives a path that does not exist.
            Assert.False(Sign(_package + ".missing", _certificate.Thumbprint));
            Assert.Contains("Can't find file", Assert.Single(_engine.Errors));
        }
    }
}
