// Working replacement for the package signatures of .NET Framework's WindowsBase (PackageDigitalSignatureManager,
// PackageDigitalSignature, VerifyResult), which the served System.IO.Packaging package does not hold.
// A signature is an XML signature (System.Security.Cryptography.Xml, RSA with SHA-256) in a signature part that the
// package root reaches through the signature origin part, as in the OPC layout. It holds the signer's certificate and
// a manifest with the SHA-256 digest of each signed part. A relationships part is digested over its relationships
// less the digital signature ones, so that adding a signature changes no signed part.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace System.IO.Packaging
{
    public enum VerifyResult
    {
        Success,
        InvalidSignature,
        ReferenceNotFound
    }

    public class PackageDigitalSignatureManager
    {
        private const string SignatureRelationshipTypes = "http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/";
        private readonly Package _package;

        public PackageDigitalSignatureManager(Package package)
        {
            _package = package;
        }

        public bool IsSigned
        {
            get { return Signatures.Count > 0; }
        }

        public ReadOnlyCollection<PackageDigitalSignature> Signatures
        {
            get
            {
                List<PackageDigitalSignature> signatures = new List<PackageDigitalSignature>();
                foreach (PackagePart origin in OriginParts())
                    foreach (PackageRelationship relationship in origin.GetRelationshipsByType(SignatureRelationshipTypes + "signature"))
                        signatures.Add(new PackageDigitalSignature(_package, _package.GetPart(PackUriHelper.ResolvePartUri(origin.Uri, relationship.TargetUri))));
                return signatures.AsReadOnly();
            }
        }

        public void Sign(IEnumerable<Uri> parts, X509Certificate2 certificate)
        {
            PackagePart origin = OriginParts().FirstOrDefault();
            if (origin == null)
            {
                origin = _package.CreatePart(new Uri("/package/services/digital-signature/origin.psdsor", UriKind.Relative), "application/vnd.openxmlformats-package.digital-signature-origin");
                _package.CreateRelationship(origin.Uri, TargetMode.Internal, SignatureRelationshipTypes + "origin");
            }

            XmlDocument document = new XmlDocument { PreserveWhitespace = true };
            XmlElement manifest = document.CreateElement("Manifest", SignedXml.XmlDsigNamespaceUrl);
            foreach (Uri part in parts)
            {
                Reference partReference = new Reference(part.ToString()) { DigestMethod = SignedXml.XmlDsigSHA256Url, DigestValue = Digest(_package, part) };
                manifest.AppendChild(document.ImportNode(partReference.GetXml(), true));
            }

            SignedXml signedXml = new SignedXml(document) { SigningKey = certificate.GetRSAPrivateKey() };
            signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
            signedXml.AddObject(new DataObject("idPackageObject", null, null, manifest));
            signedXml.AddReference(new Reference("#idPackageObject") { DigestMethod = SignedXml.XmlDsigSHA256Url });
            signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
            signedXml.ComputeSignature();
            document.AppendChild(document.ImportNode(signedXml.GetXml(), true));

            PackagePart signaturePart = _package.CreatePart(new Uri("/package/services/digital-signature/xml-signature/" + Guid.NewGuid().ToString("N") + ".psdsxs", UriKind.Relative), "application/vnd.openxmlformats-package.digital-signature-xmlsignature+xml");
            using (Stream stream = signaturePart.GetStream(FileMode.Create))
                document.Save(stream);
            origin.CreateRelationship(signaturePart.Uri, TargetMode.Internal, SignatureRelationshipTypes + "signature");
        }

        public void RemoveAllSignatures()
        {
            foreach (PackagePart origin in OriginParts().ToList())
            {
                foreach (PackageRelationship relationship in origin.GetRelationshipsByType(SignatureRelationshipTypes + "signature").ToList())
                    _package.DeletePart(PackUriHelper.ResolvePartUri(origin.Uri, relationship.TargetUri));
                _package.DeletePart(origin.Uri);
            }
            foreach (PackageRelationship relationship in _package.GetRelationshipsByType(SignatureRelationshipTypes + "origin").ToList())
                _package.DeleteRelationship(relationship.Id);
        }

        public static X509ChainStatusFlags VerifyCertificate(X509Certificate2 certificate)
        {
            X509ChainStatusFlags flags = X509ChainStatusFlags.NoError;
            using (X509Chain chain = new X509Chain())
            {
                // Revocation only from what is cached here: this machine has no network to fetch lists from.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.Offline;
                chain.Build(certificate);
                foreach (X509ChainStatus status in chain.ChainStatus)
                    flags |= status.Status;
            }
            return flags;
        }

        internal static byte[] Digest(Package package, Uri part)
        {
            if (!PackUriHelper.IsRelationshipPartUri(part))
                using (Stream stream = package.GetPart(part).GetStream(FileMode.Open, FileAccess.Read))
                    return SHA256.HashData(stream);

            Uri source = PackUriHelper.GetSourcePartUriFromRelationshipPartUri(part);
            PackageRelationshipCollection relationships = source.OriginalString == "/" ? package.GetRelationships() : package.GetPart(source).GetRelationships();
            StringBuilder text = new StringBuilder();
            foreach (PackageRelationship relationship in relationships.Where(r => !r.RelationshipType.StartsWith(SignatureRelationshipTypes)).OrderBy(r => r.Id, StringComparer.Ordinal))
                text.Append(relationship.Id + " " + relationship.RelationshipType + " " + relationship.TargetUri + " " + relationship.TargetMode + "\n");
            return SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString()));
        }

        private IEnumerable<PackagePart> OriginParts()
        {
            return _package.GetRelationshipsByType(SignatureRelationshipTypes + "origin").Select(r => _package.GetPart(PackUriHelper.ResolvePartUri(new Uri("/", UriKind.Relative), r.TargetUri)));
        }
    }

    public class PackageDigitalSignature
    {
        private readonly Package _package;
        private readonly SignedXml _signedXml;
        private readonly List<Reference> _partReferences = new List<Reference>();

        internal PackageDigitalSignature(Package package, PackagePart signaturePart)
        {
            _package = package;
            XmlDocument document = new XmlDocument { PreserveWhitespace = true };
            using (Stream stream = signaturePart.GetStream(FileMode.Open, FileAccess.Read))
                document.Load(stream);
            _signedXml = new SignedXml(document);
            _signedXml.LoadXml(document.DocumentElement);

            Signer = _signedXml.KeyInfo.OfType<KeyInfoX509Data>().Select(data => (X509Certificate2)data.Certificates[0]).First();
            foreach (XmlElement element in ((XmlElement)((DataObject)_signedXml.Signature.ObjectList[0]).Data[0]).GetElementsByTagName("Reference", SignedXml.XmlDsigNamespaceUrl))
            {
                Reference partReference = new Reference();
                partReference.LoadXml(element);
                _partReferences.Add(partReference);
            }
        }

        public X509Certificate2 Signer { get; }

        public ReadOnlyCollection<Uri> SignedParts
        {
            get { return _partReferences.Select(r => new Uri(r.Uri, UriKind.Relative)).ToList().AsReadOnly(); }
        }

        public VerifyResult Verify()
        {
            if (!_signedXml.CheckSignature(Signer, true))
                return VerifyResult.InvalidSignature;
            foreach (Reference partReference in _partReferences)
            {
                Uri part = new Uri(partReference.Uri, UriKind.Relative);
                if (!_package.PartExists(part))
                    return VerifyResult.ReferenceNotFound;
                if (!partReference.DigestValue.AsSpan().SequenceEqual(PackageDigitalSignatureManager.Digest(_package, part)))
                    return VerifyResult.InvalidSignature;
            }
            return VerifyResult.Success;
        }
    }
}
