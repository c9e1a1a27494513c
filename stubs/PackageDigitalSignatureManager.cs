// Stand-in for WindowsBase's PackageDigitalSignatureManager, whose Mono version throws NotImplementedException and which no
// package serves. Compiled into Melreza.Internal.Build when not on Windows, with only the members that OPCSignTool calls.
// Sign writes an XML signature (SignedXml) made with the certificate's private key, with the certificate embedded, over a
// manifest of the SHA-256 digests of the listed parts, into a signature part that the origin part relates to.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Linq;

namespace System.IO.Packaging
{
    public class PackageDigitalSignatureManager
    {
        const string OriginRelationshipType = "http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/origin";
        const string SignatureRelationshipType = "http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/signature";

        readonly Package _package;

        public PackageDigitalSignatureManager(Package package)
        {
            _package = package;
        }

        /// <summary>
        /// Stored but never read: Sign always embeds the certificate in the signature's KeyInfo,
        /// unlike WindowsBase, which honours this option.
        /// </summary>
        public CertificateEmbeddingOption CertificateOption { get; set; }

        public Uri SignatureOrigin { get; } = new Uri("/package/services/digital-signature/origin.psdsor", UriKind.Relative);

        /// <summary>
        /// Returns nothing here, unlike WindowsBase, whose Sign returns the PackageDigitalSignature
        /// it made.
        /// </summary>
        public void Sign(IEnumerable<Uri> parts, X509Certificate2 certificate)
        {
            // The origin and the relationships to it and from it come first, so that every listed part exists
            if (!_package.PartExists(SignatureOrigin))
            {
                _package.CreatePart(SignatureOrigin, "application/vnd.openxmlformats-package.digital-signature-origin");
                _package.CreateRelationship(SignatureOrigin, TargetMode.Internal, OriginRelationshipType);
            }
            var signatureUri = new Uri("/package/services/digital-signature/xml-signature/" + Guid.NewGuid().ToString("N") + ".psdsxs", UriKind.Relative);
            _package.GetPart(SignatureOrigin).CreateRelationship(signatureUri, TargetMode.Internal, SignatureRelationshipType);

            XNamespace ds = SignedXml.XmlDsigNamespaceUrl;
            var manifest = new XElement(ds + "Manifest", parts.Distinct().Select(uri =>
                new XElement(ds + "Reference", new XAttribute("URI", uri),
                    new XElement(ds + "DigestMethod", new XAttribute("Algorithm", SignedXml.XmlDsigSHA256Url)),
                    new XElement(ds + "DigestValue", Digest(_package.GetPart(uri))))));
            var document = new XmlDocument();
            document.Load(manifest.CreateReader());

            var signedXml = new SignedXml(document) { SigningKey = certificate.PrivateKey };
            signedXml.AddObject(new DataObject("idPackageObject", null, null, document.DocumentElement));
            signedXml.AddReference(new Reference("#idPackageObject"));
            signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
            signedXml.ComputeSignature();

            var signaturePart = _package.CreatePart(signatureUri, "application/vnd.openxmlformats-package.digital-signature-xmlsignature+xml");
            using (var writer = new StreamWriter(signaturePart.GetStream()))
                writer.Write(signedXml.GetXml().OuterXml);
        }

        static string Digest(PackagePart part)
        {
            using (var stream = part.GetStream())
            using (var sha256 = SHA256.Create())
                return Convert.ToBase64String(sha256.ComputeHash(stream));
        }
    }
}
