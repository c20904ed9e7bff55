using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace FacturaeZen;

/// <summary>FACe's answer to a sent invoice: its registry number and reception time.</summary>
internal sealed class FaceReceipt
{
    public string Registry { get; set; } = "";
    public DateTime? Date { get; set; }
}

/// <summary>
/// Envío de facturas firmadas al servicio web de proveedores de FACe (SOAP 1.1 firmado con
/// WS-Security, certificado X.509 y SHA-512).
/// </summary>
internal static class FaceClient
{
    const string RealUrl = "https://webservice.face.gob.es/facturasspp2";
    const string PruebasUrl = "https://se-face-webservice.redsara.es/facturasspp2";
    const string Web = "https://webservice.face.gob.es";
    const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    const string Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
    const string Wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
    const string X509v3 = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3";
    const string Base64Binary = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary";
    const string Ds = "http://www.w3.org/2000/09/xmldsig#";
    const string ExcC14n = "http://www.w3.org/2001/10/xml-exc-c14n#";

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static int Run(string[] args, TextWriter output)
    {
        if (args.Length < 2)
        {
            output.WriteLine("Uso: --face <factura.xsig> [--correo direccion] [--real]");
            return 2;
        }
        // facturas.json keeps full paths, so MarkSent is given one.
        string path = Path.GetFullPath(args[1]);
        string environment = Array.IndexOf(args, "--real") > 0 ? "real" : "pruebas";
        var store = new Store(null);
        int mail = Array.IndexOf(args, "--correo");
        string email = mail > 0 && mail + 1 < args.Length ? args[mail + 1] : store.Emisor.Seller.Contact.Email;

        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.Load(path);
        X509Certificate2? cert = SigningCertificate(doc);
        if (cert == null)
        {
            output.WriteLine("El certificado con el que se firmó la factura no está en este ordenador.");
            return 1;
        }
        FaceReceipt receipt;
        try
        {
            receipt = Send(path, cert, email, environment);
        }
        // WebException is an InvalidOperationException too, so it is caught first.
        catch (Exception e) when (e is WebException || e is IOException)
        {
            output.WriteLine("No se ha podido enviar la factura a FACe: " + e.Message);
            return 1;
        }
        catch (InvalidOperationException e)
        {
            output.WriteLine("FACe no ha aceptado la factura: " + e.Message);
            return 1;
        }
        output.WriteLine("Registro FACe: " + receipt.Registry);
        output.WriteLine("Fecha: " + (receipt.Date ?? DateTime.Now).ToString("dd/MM/yyyy HH:mm", Inv));
        store.MarkSent(path, receipt, environment);
        return 0;
    }

    /// <summary>
    /// Envía la factura firmada al entorno "real" o "pruebas". FACe's refusals and SOAP faults
    /// become InvalidOperationException; network failures stay WebException or IOException.
    /// </summary>
    public static FaceReceipt Send(string xsigPath, X509Certificate2 cert, string email, string environment)
    {
        string url = Address(environment == "real" ? RealUrl : PruebasUrl);
        string body = "<web:enviarFactura><request><correo>" + SecurityElement.Escape(email) + "</correo><factura><factura>"
            + Convert.ToBase64String(File.ReadAllBytes(xsigPath)) + "</factura><nombre>" + SecurityElement.Escape(Path.GetFileName(xsigPath))
            + "</nombre><mime>application/xml</mime></factura></request></web:enviarFactura>";
        byte[] data = new UTF8Encoding(false).GetBytes(BuildSignedEnvelope(cert, body, DateTime.UtcNow, url).OuterXml);

        var request = (HttpWebRequest)WebRequest.Create(url);
        request.Method = "POST";
        request.ContentType = "text/xml; charset=utf-8";
        request.Headers["SOAPAction"] = "\"" + Web + "#enviarFactura\"";
        using (Stream stream = request.GetRequestStream())
            stream.Write(data, 0, data.Length);

        var answer = new XmlDocument();
        try
        {
            using var response = request.GetResponse();
            answer.Load(response.GetResponseStream());
        }
        catch (WebException e) when (e.Response is HttpWebResponse { StatusCode: HttpStatusCode.InternalServerError } failed)
        {
            // A SOAP fault comes with HTTP 500.
            using (failed)
                answer.Load(failed.GetResponseStream());
            throw new InvalidOperationException(answer.SelectSingleNode("//faultstring")?.InnerText ?? e.Message);
        }

        XmlNode result = answer.SelectSingleNode("//return")!;
        if (result.SelectSingleNode("resultado/codigo")?.InnerText != "0")
            throw new InvalidOperationException(result.SelectSingleNode("resultado/descripcion")?.InnerText);
        return new FaceReceipt
        {
            Registry = result.SelectSingleNode("factura/numeroRegistro")?.InnerText ?? "",
            Date = DateTime.TryParseExact(result.SelectSingleNode("factura/fechaRecepcion")?.InnerText, "yyyy-MM-dd HH:mm:ss",
                Inv, DateTimeStyles.None, out DateTime date) ? date : null,
        };
    }

    /// <summary>
    /// FACe's address, or, when FACTURAEZEN_FACE is set, the same path at that base address.
    /// FACe's test host goes under /pruebas so one stand-in serves both environments.
    /// </summary>
    internal static string Address(string official)
    {
        string face = Environment.GetEnvironmentVariable("FACTURAEZEN_FACE");
        if (string.IsNullOrEmpty(face))
            return official;
        var uri = new Uri(official);
        return face.TrimEnd('/') + (official.StartsWith(PruebasUrl) ? "/pruebas" : "") + uri.PathAndQuery;
    }

    /// <summary>El certificado del almacén con el que se firmó la factura; null si no está.</summary>
    internal static X509Certificate2? SigningCertificate(XmlDocument doc) =>
        SignerCertificate(doc) is { } signer ? Certificates.FindByThumbprint(signer.Thumbprint) : null;

    /// <summary>El certificado que lleva la firma de la factura; null si no está firmada.</summary>
    internal static X509Certificate2? SignerCertificate(XmlDocument doc)
    {
        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("ds", Ds);
        XmlNode? node = doc.SelectSingleNode("//ds:KeyInfo//ds:X509Certificate", ns);
        return node == null ? null : new X509Certificate2(Convert.FromBase64String(node.InnerText));
    }

    /// <summary>
    /// SOAP envelope with bodyXml (an element with the web: prefix) in its Body, signed with
    /// WS-Security: binary token, timestamp, and an RSA-SHA512 signature over both the
    /// timestamp and the body. url is not written into the message.
    /// </summary>
    public static XmlDocument BuildSignedEnvelope(X509Certificate2 cert, string bodyXml, DateTime created, string url)
    {
        string Reference(string id) =>
            "<ds:Reference URI=\"#" + id + "\"><ds:Transforms><ds:Transform Algorithm=\"" + ExcC14n + "\"/></ds:Transforms>"
            + "<ds:DigestMethod Algorithm=\"http://www.w3.org/2001/04/xmlenc#sha512\"/><ds:DigestValue/></ds:Reference>";

        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(
            "<soapenv:Envelope xmlns:soapenv=\"" + Soap + "\" xmlns:web=\"" + Web + "\"><soapenv:Header>"
            + "<wsse:Security soapenv:mustUnderstand=\"1\" xmlns:wsse=\"" + Wsse + "\" xmlns:wsu=\"" + Wsu + "\">"
            + "<wsse:BinarySecurityToken EncodingType=\"" + Base64Binary + "\" ValueType=\"" + X509v3 + "\" wsu:Id=\"X509-1\">"
            + Convert.ToBase64String(cert.RawData) + "</wsse:BinarySecurityToken>"
            + "<wsu:Timestamp wsu:Id=\"TS-1\"><wsu:Created>" + created.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", Inv) + "</wsu:Created>"
            + "<wsu:Expires>" + created.AddMinutes(5).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", Inv) + "</wsu:Expires></wsu:Timestamp>"
            + "<ds:Signature xmlns:ds=\"" + Ds + "\"><ds:SignedInfo><ds:CanonicalizationMethod Algorithm=\"" + ExcC14n + "\"/>"
            + "<ds:SignatureMethod Algorithm=\"http://www.w3.org/2001/04/xmldsig-more#rsa-sha512\"/>"
            + Reference("TS-1") + Reference("Body-1") + "</ds:SignedInfo><ds:SignatureValue/>"
            + "<ds:KeyInfo><wsse:SecurityTokenReference><wsse:Reference URI=\"#X509-1\" ValueType=\"" + X509v3 + "\"/>"
            + "</wsse:SecurityTokenReference></ds:KeyInfo></ds:Signature></wsse:Security></soapenv:Header>"
            + "<soapenv:Body xmlns:wsu=\"" + Wsu + "\" wsu:Id=\"Body-1\">" + bodyXml + "</soapenv:Body></soapenv:Envelope>");

        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("ds", Ds);
        ns.AddNamespace("wsu", Wsu);
        foreach (XmlElement reference in doc.SelectNodes("//ds:Reference", ns))
            reference["DigestValue", Ds].InnerText = Digest(doc.SelectSingleNode("//*[@wsu:Id='" + reference.GetAttribute("URI").Substring(1) + "']", ns));
        using RSA rsa = cert.GetRSAPrivateKey();
        byte[] signature = rsa.SignData(Canonical(doc.SelectSingleNode("//ds:SignedInfo", ns), true), HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
        doc.SelectSingleNode("//ds:SignatureValue", ns).InnerText = Convert.ToBase64String(signature);
        return doc;
    }

    /// <summary>Base64 SHA-512 of the node's exclusive canonical form.</summary>
    public static string Digest(XmlNode node)
    {
        using var sha = SHA512.Create();
        return Convert.ToBase64String(sha.ComputeHash(Canonical(node, true)));
    }

    /// <summary>Canonical bytes of the node and its subtree, exclusive or inclusive c14n.</summary>
    public static byte[] Canonical(XmlNode node, bool exclusive)
    {
        // The node becomes its own document: its text declares every prefix it uses, and the
        // ancestors' declarations are added for inclusive c14n.
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(node.OuterXml);
        for (XmlNode? parent = node.ParentNode; parent is XmlElement element; parent = parent.ParentNode)
            foreach (XmlAttribute a in element.Attributes)
                if (a.NamespaceURI == "http://www.w3.org/2000/xmlns/" && !doc.DocumentElement.HasAttribute(a.Name))
                    doc.DocumentElement.SetAttribute(a.Name, a.Value);
        Transform transform = exclusive ? new XmlDsigExcC14NTransform() : new XmlDsigC14NTransform();
        transform.LoadInput(doc);
        using var output = (MemoryStream)transform.GetOutput(typeof(Stream));
        return output.ToArray();
    }
}
