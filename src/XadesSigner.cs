/*
 * Builds an enveloped XAdES-EPES signature as the last child of the invoice's root element, and
 * checks such signatures again. Sign first writes the whole ds:Signature tree with empty
 * DigestValue and SignatureValue elements. It then reparses the document text, fills in each
 * reference's digest, signs the canonical SignedInfo on that copy and swaps the finished signature
 * into the caller's document. Check recomputes every reference digest on a reparsed copy. Verify
 * turns the first mismatch into a message, then checks the signature value against the embedded
 * certificate with SignedXml.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace FacturaeZen;

/// <summary>Enveloped XAdES-EPES signature as Facturae's signature policy asks, and its check.</summary>
internal static class XadesSigner
{
    private const string DsNs = "http://www.w3.org/2000/09/xmldsig#";
    private const string XadesNs = "http://uri.etsi.org/01903/v1.3.2#";
    private const string SignedPropertiesType = "http://uri.etsi.org/01903#SignedProperties";
    private const string C14N = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
    private const string Sha256 = "http://www.w3.org/2001/04/xmlenc#sha256";
    private const string RsaSha256 = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
    private const string PolicyUrl = "http://www.facturae.es/politica_de_firma_formato_facturae/politica_de_firma_formato_facturae_v3_1.pdf";
    /// <summary>
    /// Written as the SigPolicyHash DigestValue under a SHA-1 DigestMethod; this value is fixed and
    /// never computed here.
    /// </summary>
    private const string PolicyHash = "Ohixl6upD6av8N7pEvDABhEL6hM=";

    /// <summary>
    /// The names Check gives the three references Sign creates; Verify maps each one to its own
    /// message.
    /// </summary>
    private const string DocumentName = "Documento (factura)";
    private const string PropertiesName = "Propiedades firmadas (XAdES)";
    private const string KeyInfoName = "Certificado (KeyInfo)";

    /// <summary>
    /// Changes doc by appending the signature to its root element. signingTime is written with its
    /// own offset (such as +01:00) and is not converted to UTC.
    /// </summary>
    public static void Sign(XmlDocument doc, X509Certificate2 cert, DateTimeOffset signingTime)
    {
        // Comes before the first element is created, so a certificate without an RSA private key
        // leaves doc unchanged.
        var key = cert.GetRSAPrivateKey()
            ?? throw new CryptographicException("El certificado no tiene una clave privada RSA con la que firmar.");
        var pub = cert.GetRSAPublicKey().ExportParameters(false);
        // A fresh Guid per signature keeps every Id under it unique, which ById relies on because
        // it returns the first element with a given Id.
        string id = "Signature-" + Guid.NewGuid().ToString("D");

        var sig = Ds(doc.DocumentElement, "Signature", null, ("Id", id));
        var info = Ds(sig, "SignedInfo", null, ("Id", id + "-SignedInfo"));
        Ds(info, "CanonicalizationMethod", null, ("Algorithm", C14N));
        Ds(info, "SignatureMethod", null, ("Algorithm", RsaSha256));
        // The empty URI covers the whole document; the enveloped-signature transform leaves this
        // signature out, which Digest does by removing it.
        Reference(info, "", true, ("Id", id + "-Reference-Document"));
        Reference(info, "#" + id + "-SignedProperties", false, ("Type", SignedPropertiesType));
        Reference(info, "#" + id + "-KeyInfo", false);
        // Empty for now so the structure is complete; the value is set only on the copy.
        Ds(sig, "SignatureValue", "", ("Id", id + "-SignatureValue"));

        var keyInfo = Ds(sig, "KeyInfo", null, ("Id", id + "-KeyInfo"));
        // KeyInfo, holding the certificate and its RSA key value, is itself signed through the
        // third reference.
        Ds(Ds(keyInfo, "X509Data"), "X509Certificate", Convert.ToBase64String(cert.RawData));
        var rsaValue = Ds(Ds(keyInfo, "KeyValue"), "RSAKeyValue");
        Ds(rsaValue, "Modulus", Convert.ToBase64String(pub.Modulus));
        Ds(rsaValue, "Exponent", Convert.ToBase64String(pub.Exponent));

        var qualifying = Xades(Ds(sig, "Object"), "QualifyingProperties", null, ("Target", "#" + id));
        qualifying.SetAttribute("xmlns:xades", XadesNs);
        var signed = Xades(qualifying, "SignedProperties", null, ("Id", id + "-SignedProperties"));
        var signatureProps = Xades(signed, "SignedSignatureProperties");
        Xades(signatureProps, "SigningTime", signingTime.ToString("yyyy-MM-dd'T'HH:mm:sszzz"));
        var certRef = Xades(Xades(signatureProps, "SigningCertificate"), "Cert");
        var certDigest = Xades(certRef, "CertDigest");
        Ds(certDigest, "DigestMethod", null, ("Algorithm", Sha256));
        // The SigningCertificate digest is SHA-256 over the certificate's DER bytes, the same
        // bytes written into X509Certificate.
        using (var sha = SHA256.Create())
            Ds(certDigest, "DigestValue", Convert.ToBase64String(sha.ComputeHash(cert.RawData)));
        var issuerSerial = Xades(certRef, "IssuerSerial");
        // Serial bytes {0x80} would read as -128 without the appended zero below and read as 128
        // with it.
        Ds(issuerSerial, "X509IssuerName", cert.IssuerName.Name);
        // GetSerialNumber is little-endian; the appended zero keeps the number positive.
        Ds(issuerSerial, "X509SerialNumber", new BigInteger(cert.GetSerialNumber().Concat(new byte[] { 0 }).ToArray()).ToString());
        var policy = Xades(Xades(signatureProps, "SignaturePolicyIdentifier"), "SignaturePolicyId");
        var policyId = Xades(policy, "SigPolicyId");
        Xades(policyId, "Identifier", PolicyUrl);
        Xades(policyId, "Description", "Política de firma electrónica para facturación electrónica con formato Facturae");
        var policyHash = Xades(policy, "SigPolicyHash");
        Ds(policyHash, "DigestMethod", null, ("Algorithm", DsNs + "sha1"));
        Ds(policyHash, "DigestValue", PolicyHash);
        Xades(Xades(Xades(signatureProps, "SignerRole"), "ClaimedRoles"), "ClaimedRole", "emisor");
        // Points at the document reference by its Id and declares the signed data as text/xml.
        var format = Xades(Xades(signed, "SignedDataObjectProperties"), "DataObjectFormat", null,
            ("ObjectReference", "#" + id + "-Reference-Document"));
        Xades(format, "Description", "Factura electrónica");
        Xades(format, "MimeType", "text/xml");

        // Digests and the signature are computed on the saved text read back, so they are exactly
        // what a reader of the file will canonicalize.
        var copy = Reparse(doc);
        var copySig = FindSignature(copy);
        // The order of the references does not matter, since none of their targets holds a
        // DigestValue; all of them must be filled before SignedInfo is signed next.
        foreach (XmlElement reference in References(copySig))
            reference["DigestValue", DsNs].InnerText = Convert.ToBase64String(Digest(copy, reference));
        // SignedInfo is canonicalized from the copy after the digests are in, so the signature
        // covers them.
        byte[] value = key.SignData(FaceClient.Canonical(copySig["SignedInfo", DsNs], false), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        copySig["SignatureValue", DsNs].InnerText = Convert.ToBase64String(value);
        // The finished signature replaces the placeholder, so doc gains one complete Signature and
        // the rest of it is untouched.
        doc.DocumentElement.ReplaceChild(doc.ImportNode(copySig, true), sig);
    }

    /// <summary>
    /// Returns null when the signature holds; otherwise it returns a Spanish message for the first
    /// problem found.
    /// </summary>
    public static string? Verify(XmlDocument doc)
    {
        var copy = Reparse(doc);
        var sig = FindSignature(copy);
        if (sig == null) return "La factura no está firmada.";
        try
        {
            // Digests are checked before the signature value, so a changed document gets a
            // specific message rather than a generic signature failure.
            foreach (var (name, ok) in Check(copy))
                if (!ok)
                    return name == DocumentName ? "El documento ha cambiado después de firmarlo."
                        : name == PropertiesName ? "Las propiedades de la firma han cambiado después de firmarla."
                        : name == KeyInfoName ? "El certificado de la firma ha cambiado después de firmarla."
                        : "Ha cambiado una parte firmada: " + name;
            // Only the first certificate in X509Data is used; the key value elements are not
            // consulted.
            var certText = sig.SelectSingleNode("ds:KeyInfo/ds:X509Data/ds:X509Certificate", Ns(copy));
            if (certText == null) return "La firma no incluye el certificado.";
            var cert = new X509Certificate2(Convert.FromBase64String(certText.InnerText));
            var signedXml = new SignedXml(copy);
            // CheckSignature validates the references again and verifies SignatureValue with the
            // certificate's public key.
            signedXml.LoadXml(sig);
            return signedXml.CheckSignature(cert.GetRSAPublicKey()) ? null : "La firma no corresponde al certificado.";
        }
        catch (Exception e) when (e is CryptographicException || e is FormatException)
        {
            return "La firma no se puede leer: " + e.Message;
        }
    }

    /// <summary>
    /// Returns an empty list when there is no signature, so callers must test for the signature
    /// themselves. Each entry pairs a name with whether the recomputed digest equals the stored,
    /// trimmed DigestValue.
    /// </summary>
    public static List<(string Name, bool Ok)> Check(XmlDocument doc)
    {
        var result = new List<(string Name, bool Ok)>();
        var copy = Reparse(doc);
        var sig = FindSignature(copy);
        if (sig == null) return result;
        foreach (XmlElement reference in References(sig))
        {
            string uri = reference.GetAttribute("URI");
            // The URI is taken as a fragment by dropping its first character; an empty URI means
            // the whole document.
            var target = uri.Length > 0 ? ById(copy, uri.Substring(1)) : null;
            string name = uri.Length == 0 ? DocumentName
                : reference.GetAttribute("Type") == SignedPropertiesType ? PropertiesName
                : target is { LocalName: "KeyInfo", NamespaceURI: DsNs } ? KeyInfoName
                : uri;
            // A null digest, from an unknown target or algorithm, counts as a mismatch.
            byte[] digest = Digest(copy, reference);
            result.Add((name, digest != null &&
                Convert.ToBase64String(digest) == reference["DigestValue", DsNs]?.InnerText.Trim()));
        }
        return result;
    }

    /// <summary>The reference's digest: the document without this signature, or the element
    /// with that Id, canonicalized (C14N 1.0). Null when the target or algorithm is unknown.</summary>
    private static byte[] Digest(XmlDocument doc, XmlElement reference)
    {
        string uri = reference.GetAttribute("URI");
        byte[] data;
        // For the whole document, a deep clone has its last root-level Signature removed, which
        // applies the enveloped-signature transform by hand; no other listed transform is applied.
        if (uri.Length == 0)
        {
            var unsigned = (XmlDocument)doc.CloneNode(true);
            unsigned.DocumentElement.RemoveChild(FindSignature(unsigned));
            data = FaceClient.Canonical(unsigned, false);
        }
        else
        {
            // Only same-document fragments are resolved; any other URI gives null.
            var target = uri.StartsWith("#") ? ById(doc, uri.Substring(1)) : null;
            if (target == null) return null;
            data = FaceClient.Canonical(target, false);
        }
        using HashAlgorithm hash = reference["DigestMethod", DsNs]?.GetAttribute("Algorithm") switch
        {
            Sha256 => SHA256.Create(),
            "http://www.w3.org/2001/04/xmlenc#sha512" => SHA512.Create(),
            DsNs + "sha1" => SHA1.Create(),
            _ => null,
        };
        // An unknown algorithm leaves hash null; using accepts null, and the method then returns
        // null.
        return hash?.ComputeHash(data);
    }

    /// <summary>
    /// Reloading OuterXml with whitespace preserved gives a copy detached from the caller's
    /// document whose nodes match what a reader of the saved text parses.
    /// </summary>
    private static XmlDocument Reparse(XmlDocument doc)
    {
        var copy = new XmlDocument { PreserveWhitespace = true };
        copy.LoadXml(doc.OuterXml);
        return copy;
    }

    /// <summary>
    /// Only direct children of the root are searched, and the last Signature wins when there are
    /// several.
    /// </summary>
    private static XmlElement FindSignature(XmlDocument doc) =>
        doc.DocumentElement?.ChildNodes.OfType<XmlElement>().LastOrDefault(e => e.LocalName == "Signature" && e.NamespaceURI == DsNs);

    private static IEnumerable<XmlElement> References(XmlElement sig) =>
        sig.SelectNodes("ds:SignedInfo/ds:Reference", Ns(sig.OwnerDocument)).Cast<XmlElement>();

    /// <summary>
    /// Scans every element with an Id attribute; with duplicate Ids, the first in document order is
    /// returned.
    /// </summary>
    private static XmlElement ById(XmlDocument doc, string id) =>
        doc.SelectNodes("//*[@Id]").Cast<XmlElement>().FirstOrDefault(e => e.GetAttribute("Id") == id);

    private static XmlNamespaceManager Ns(XmlDocument doc)
    {
        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("ds", DsNs);
        return ns;
    }

    /// <summary>A reference with an empty DigestValue, filled in once the document is complete.</summary>
    private static void Reference(XmlElement info, string uri, bool enveloped, params (string, string)[] attributes)
    {
        var reference = Ds(info, "Reference", null, attributes);
        reference.SetAttribute("URI", uri);
        // Only the document reference carries a transform; the Id-based references are digested as
        // they stand.
        if (enveloped)
            Ds(Ds(reference, "Transforms"), "Transform", null, ("Algorithm", DsNs + "enveloped-signature"));
        Ds(reference, "DigestMethod", null, ("Algorithm", Sha256));
        Ds(reference, "DigestValue", "");
    }

    private static XmlElement Ds(XmlElement parent, string name, string text = null, params (string, string)[] attributes) =>
        Add(parent, "ds", DsNs, name, text, attributes);

    private static XmlElement Xades(XmlElement parent, string name, string text = null, params (string, string)[] attributes) =>
        Add(parent, "xades", XadesNs, name, text, attributes);

    /// <summary>
    /// Creating with prefix and namespace keeps the ds: and xades: prefixes in the output; text,
    /// when given, is set before the element is attached.
    /// </summary>
    private static XmlElement Add(XmlElement parent, string prefix, string ns, string name, string text, (string, string)[] attributes)
    {
        var e = parent.OwnerDocument.CreateElement(prefix, name, ns);
        foreach (var (attribute, value) in attributes) e.SetAttribute(attribute, value);
        if (text != null) e.InnerText = text;
        parent.AppendChild(e);
        return e;
    }
}
