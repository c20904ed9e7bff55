// Stands in for FACe's providers web service and public DIR3 directory, for tests and tries on
// this machine. Run: mono FaceStandIn.exe <port>  (listens on 127.0.0.1 only).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;

namespace FaceStandIn;

sealed class Centre
{
    public string codigo { get; set; } = "";
    public string nombre { get; set; } = "";
}

/// <summary>Una relación OG–UT–OC tal como la da el directorio de FACe.</summary>
sealed class Relation
{
    public Centre og { get; set; } = new();
    public Centre ut { get; set; } = new();
    public Centre oc { get; set; } = new();
    public string nif { get; set; } = "";
    public string administracion { get; set; } = "";
    public bool activa { get; set; }
}

sealed class RelationList
{
    public List<Relation> relaciones { get; set; } = new();
}

static class Program
{
    const string FacturaeNs = "http://www.facturae.es/Facturae/2014/v3.2.1/Facturae";
    const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";

    static readonly JavaScriptSerializer Json = new();
    static List<Relation> _relations = new();
    // Registry number by environment|seller NIF|series+number; one sequence for both environments.
    static readonly Dictionary<string, string> Registered = new();
    static int _sequence;

    static void Main(string[] args)
    {
        _relations = Json.Deserialize<RelationList>(File.ReadAllText(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "relaciones.json"))).relaciones;
        var listener = new HttpListener();
        // Plain HTTP on the loopback address, whereas FACe itself is reached over HTTPS.
        listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        listener.Start();
        Console.WriteLine("FACe simulado escuchando en http://127.0.0.1:" + args[0] + "/");
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            try
            {
                string path = context.Request.Url.AbsolutePath;
                if (context.Request.HttpMethod == "GET" && path == "/api/relaciones")
                    Relations(context);
                else if (context.Request.HttpMethod == "POST" && (path == "/facturasspp2" || path == "/pruebas/facturasspp2"))
                    SendInvoice(context, path == "/facturasspp2" ? "real" : "pruebas");
                else
                    Answer(context, 404, "text/plain", "No encontrado");
            }
            catch (Exception e)
            {
                Fault(context, "Mensaje no válido: " + e.Message);
            }
        }
    }

    /// <summary>Relaciones cuyos nombres contienen el texto tal como se escribe (sin quitar acentos).</summary>
    static void Relations(HttpListenerContext context)
    {
        string text = context.Request.QueryString["texto"] ?? "";
        bool Has(string name) => name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
        var found = _relations.Where(r => Has(r.og.nombre) || Has(r.ut.nombre) || Has(r.oc.nombre) || Has(r.administracion)).ToList();
        Answer(context, 200, "application/json; charset=utf-8", Json.Serialize(new RelationList { relaciones = found }));
    }

    static void SendInvoice(HttpListenerContext context, string environment)
    {
        var message = new XmlDocument { PreserveWhitespace = true };
        message.Load(context.Request.InputStream);
        var ns = new XmlNamespaceManager(message.NameTable);
        ns.AddNamespace("soapenv", SoapNs);
        ns.AddNamespace("web", "https://webservice.face.gob.es");
        ns.AddNamespace("wsse", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
        ns.AddNamespace("wsu", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd");
        ns.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
        if (!SignatureValid(message, ns))
        {
            Fault(context, "Firma del mensaje no válida");
            return;
        }

        XmlNode request = message.SelectSingleNode("/soapenv:Envelope/soapenv:Body/web:enviarFactura/request", ns);
        var invoice = new XmlDocument { PreserveWhitespace = true };
        invoice.Load(new MemoryStream(Convert.FromBase64String(request.SelectSingleNode("factura/factura").InnerText)));
        XmlElement root = invoice.DocumentElement;
        if (root.LocalName != "Facturae" || root.NamespaceURI != FacturaeNs || root.SelectSingleNode("ds:Signature", ns) == null)
        {
            Refuse(context, "101", "El fichero no es una factura Facturae 3.2.1 firmada.");
            return;
        }

        string Centre(string role) =>
            root.SelectSingleNode("Parties/BuyerParty/AdministrativeCentres/AdministrativeCentre[RoleTypeCode='" + role + "']/CentreCode")?.InnerText ?? "";
        string og = Centre("02"), ut = Centre("03"), oc = Centre("01");
        if (!_relations.Any(r => r.activa && r.og.codigo == og && r.ut.codigo == ut && r.oc.codigo == oc))
        {
            Refuse(context, "102", "La relación OG " + og + " – UT " + ut + " – OC " + oc + " no existe en FACe o no está activa.");
            return;
        }

        string nif = root.SelectSingleNode("Parties/SellerParty/TaxIdentification/TaxIdentificationNumber")?.InnerText ?? "";
        string series = root.SelectSingleNode("Invoices/Invoice/InvoiceHeader/InvoiceSeriesCode")?.InnerText ?? "";
        string number = root.SelectSingleNode("Invoices/Invoice/InvoiceHeader/InvoiceNumber")?.InnerText ?? "";
        string key = environment + "|" + nif + "|" + series + number;
        if (Registered.TryGetValue(key, out string? earlier))
        {
            Refuse(context, "103", "La factura " + series + number + " ya está registrada en FACe con el número " + earlier + ".");
            return;
        }
        DateTime now = DateTime.Now;
        string registry = now.Year + (++_sequence).ToString("D8");
        Registered[key] = registry;

        string E(string text) => SecurityElement.Escape(text);
        Answer(context, 200, "text/xml; charset=utf-8", Envelope(
            "<web:enviarFacturaResponse xmlns:web=\"https://webservice.face.gob.es\"><return><resultado><codigo>0</codigo>"
            + "<descripcion>Correcto</descripcion><codigoSeguimiento>SEG" + registry + "</codigoSeguimiento></resultado><factura>"
            + "<numeroRegistro>" + registry + "</numeroRegistro><organoGestor>" + E(og) + "</organoGestor>"
            + "<unidadTramitadora>" + E(ut) + "</unidadTramitadora><oficinaContable>" + E(oc) + "</oficinaContable>"
            + "<identificadorEmisor>" + E(nif) + "</identificadorEmisor><numeroFactura>" + E(number) + "</numeroFactura>"
            + "<serieFactura>" + E(series) + "</serieFactura><fechaRecepcion>" + now.ToString("yyyy-MM-dd HH:mm:ss")
            + "</fechaRecepcion></factura></return></web:enviarFacturaResponse>"));
    }

    /// <summary>
    /// WS-Security check: every Reference's exclusive-c14n SHA-512 digest, one of them over the
    /// Body, and the RSA-SHA512 SignatureValue with the BinarySecurityToken's public key.
    /// </summary>
    static bool SignatureValid(XmlDocument message, XmlNamespaceManager ns)
    {
        var token = new X509Certificate2(Convert.FromBase64String(message.SelectSingleNode("//wsse:BinarySecurityToken", ns).InnerText));
        XmlNode signedInfo = message.SelectSingleNode("//wsse:Security/ds:Signature/ds:SignedInfo", ns);
        string bodyId = ((XmlElement)message.SelectSingleNode("/soapenv:Envelope/soapenv:Body", ns)).GetAttribute("Id", ns.LookupNamespace("wsu"));
        bool bodySigned = false;
        using var sha = SHA512.Create();
        foreach (XmlElement reference in signedInfo.SelectNodes("ds:Reference", ns))
        {
            string id = reference.GetAttribute("URI").Substring(1);
            XmlNode target = message.SelectSingleNode("//*[@wsu:Id='" + id + "']", ns);
            if (target == null || Convert.ToBase64String(sha.ComputeHash(Canonical(target))) != reference.SelectSingleNode("ds:DigestValue", ns).InnerText)
                return false;
            bodySigned |= id == bodyId;
        }
        using RSA rsa = token.GetRSAPublicKey();
        return bodySigned && rsa.VerifyData(Canonical(signedInfo), Convert.FromBase64String(signedInfo.SelectSingleNode("../ds:SignatureValue", ns).InnerText),
            HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
    }

    /// <summary>Exclusive c14n of the node, taken out as its own document.</summary>
    static byte[] Canonical(XmlNode node)
    {
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(node.OuterXml);
        var transform = new XmlDsigExcC14NTransform();
        transform.LoadInput(doc);
        using var output = (MemoryStream)transform.GetOutput(typeof(Stream));
        return output.ToArray();
    }

    static void Refuse(HttpListenerContext context, string code, string description)
    {
        Answer(context, 200, "text/xml; charset=utf-8", Envelope(
            "<web:enviarFacturaResponse xmlns:web=\"https://webservice.face.gob.es\"><return><resultado><codigo>" + code
            + "</codigo><descripcion>" + SecurityElement.Escape(description) + "</descripcion></resultado></return></web:enviarFacturaResponse>"));
    }

    static void Fault(HttpListenerContext context, string reason)
    {
        Answer(context, 500, "text/xml; charset=utf-8", Envelope(
            "<soapenv:Fault><faultcode>soapenv:Client</faultcode><faultstring>" + SecurityElement.Escape(reason) + "</faultstring></soapenv:Fault>"));
    }

    static string Envelope(string body) =>
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?><soapenv:Envelope xmlns:soapenv=\"" + SoapNs + "\"><soapenv:Body>" + body + "</soapenv:Body></soapenv:Envelope>";

    static void Answer(HttpListenerContext context, int status, string contentType, string text)
    {
        byte[] data = new UTF8Encoding(false).GetBytes(text);
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType;
        context.Response.ContentLength64 = data.Length;
        context.Response.OutputStream.Write(data, 0, data.Length);
        context.Response.Close();
    }
}
