/*
 * Turns a Facturae XML document back into an Invoice, and checks generated documents against
 * schemas embedded in the assembly. Read takes the header, dates, lines and optional bank account
 * from the first invoice. It hands both parties to ReadParty and every address to ReadAddress. All
 * lookups go through Sel and Text, so a missing element gives null or an empty string instead of
 * an exception. Validate re-reads the document's serialized text through a validating reader. Its
 * schema set is built once and cached, and the only external reference it resolves is the XML
 * signature schema, served from an embedded resource.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;

namespace FacturaeZen;

/// <summary>Parses a Facturae document into an Invoice.</summary>
internal static class FacturaeReader
{
    /// <summary>
    /// The invariant culture makes "yyyy-MM-dd" dates and "." decimals parse the same way on any
    /// machine locale. For example, "1234.5" is read as 1234.5 even where the system uses a comma
    /// as the decimal separator.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static Invoice Read(XmlDocument doc)
    {
        // The paths below have no prefix and no namespace manager, so they match only elements in
        // no namespace. That is how FacturaeWriter.Add creates every element below the root.
        var f         = doc.DocumentElement;
        // SelectSingleNode returns the first match, so only the first Invoice in the file is read.
        var inv       = f.Sel("Invoices/Invoice");
        // OperationDate is optional. Text returns "" when it is absent, and the check below turns
        // that into null instead of passing it to ParseExact.
        var opDate    = inv.Text("InvoiceIssueData/OperationDate");
        var i = new Invoice
        {
            Number        = inv.Text("InvoiceHeader/InvoiceNumber"),
            Series        = inv.Text("InvoiceHeader/InvoiceSeriesCode"),
            IssueDate     = DateTime.ParseExact(inv.Text("InvoiceIssueData/IssueDate"), "yyyy-MM-dd", Inv),
            OperationDate = opDate.Length > 0 ? DateTime.ParseExact(opDate, "yyyy-MM-dd", Inv) : null,
            Seller        = ReadParty(f.Sel("Parties/SellerParty")),
            Buyer         = ReadParty(f.Sel("Parties/BuyerParty")),
        };
        // Lines are read in document order. Only the description, quantity, unit price, additional
        // info and file reference come back; totals and tax amounts in the XML are not read. A
        // missing Quantity or price gives "", which decimal.Parse rejects with an exception.
        foreach (XmlElement l in inv.SelectNodes("Items/InvoiceLine"))
            i.Lines.Add(new InvoiceLine
            {
                Description    = l.Text("ItemDescription"),
                Quantity       = decimal.Parse(l.Text("Quantity"), Inv),
                UnitPrice      = decimal.Parse(l.Text("UnitPriceWithoutTax"), Inv),
                AdditionalInfo = l.Text("AdditionalLineItemInformation"),
                FileReference  = l.Text("FileReference"),
            });
        // The pattern binds a only when the account element exists; otherwise Bank keeps whatever
        // Invoice gives it. If BranchInSpainAddress is missing, ReadAddress receives null and
        // returns an address of empty strings.
        if (inv.Sel("PaymentDetails/Installment/AccountToBeCredited") is { } a)
            i.Bank = new BankAccount
            {
                Iban    = a.Text("IBAN"),
                Bic     = a.Text("BankCode"),
                Address = ReadAddress(a.Sel("BranchInSpainAddress")),
            };
        return i;
    }

    public static Party ReadParty(XmlElement e)
    {
        var party = new Party
        {
            PersonType    = e.Text("TaxIdentification/PersonTypeCode"),
            ResidenceType = e.Text("TaxIdentification/ResidenceTypeCode"),
            Nif           = e.Text("TaxIdentification/TaxIdentificationNumber"),
        };
        // LegalEntity is tried first. Fields of the other kind then come out empty: a legal entity
        // gives "" for Name and both surnames.
        var l = e.Sel("LegalEntity") ?? e.Sel("Individual");
        party.CorporateName  = l.Text("CorporateName");
        party.TradeName      = l.Text("TradeName");
        party.Name           = l.Text("Name");
        party.FirstSurname   = l.Text("FirstSurname");
        party.SecondSurname  = l.Text("SecondSurname");
        party.Address        = ReadAddress(l.Sel("AddressInSpain"));
        // A Contact object is created every time, with "" for any detail that is absent.
        party.Contact        = new Contact
        {
            Web    = l.Text("ContactDetails/WebAddress"),
            Email  = l.Text("ContactDetails/ElectronicMail"),
            Person = l.Text("ContactDetails/ContactPersons"),
        };
        // Centres are taken in document order. The writer regroups them by Centre.XmlOrder.
        foreach (XmlElement c in e.SelectNodes("AdministrativeCentres/AdministrativeCentre"))
            party.Centres.Add(new Centre
            {
                Code    = c.Text("CentreCode"),
                Role    = c.Text("RoleTypeCode"),
                Name    = c.Text("Name"),
                Address = ReadAddress(c.Sel("AddressInSpain")),
            });
        return party;
    }

    /// <summary>
    /// Text tolerates a null element, so a missing address element yields an Address whose five
    /// fields are all "".
    /// </summary>
    private static Address ReadAddress(XmlElement e) => new()
    {
        Street      = e.Text("Address"),
        PostCode    = e.Text("PostCode"),
        Town        = e.Text("Town"),
        Province    = e.Text("Province"),
        CountryCode = e.Text("CountryCode"),
    };

    /// <summary>
    /// The as cast returns null both when nothing matches and when the match is not an element,
    /// such as a text node.
    /// </summary>
    private static XmlElement Sel(this XmlElement e, string path) => e.SelectSingleNode(path) as XmlElement;

    /// <summary>
    /// A null element or a missing node both give "". InnerText joins all descendant text, so a
    /// path that hits a container returns its children's text run together.
    /// </summary>
    private static string Text(this XmlElement e, string path) => e?.SelectSingleNode(path)?.InnerText ?? "";
}

/// <summary>Validates generated Facturae documents with schemas embedded in
/// the executable. External schema locations are ignored deliberately.</summary>
internal static class FacturaeSchema
{
    /// <summary>
    /// GetEntity compares incoming URIs against this exact string.
    /// </summary>
    private const string DsSchemaUrl = "http://www.w3.org/TR/xmldsig-core/xmldsig-core-schema.xsd";
    private static System.Xml.Schema.XmlSchemaSet _set;

    /// <summary>
    /// Errors are collected by the handler instead of thrown, so an empty list means the document
    /// passed.
    /// </summary>
    public static System.Collections.Generic.List<string> Validate(XmlDocument doc)
    {
        var errors = new System.Collections.Generic.List<string>();
        var settings = new System.Xml.XmlReaderSettings
        {
            ValidationType = System.Xml.ValidationType.Schema,
            Schemas = Set,
            XmlResolver = null,
        };
        // Line numbers refer to the OuterXml text being re-read, not to any saved file. If
        // Exception is null, the number part is left blank.
        settings.ValidationEventHandler += (_, e) =>
            errors.Add($"Línea {e.Exception?.LineNumber}: {e.Message}");
        // A null XmlResolver keeps the reader from fetching DTDs or other external references
        // named in the document.
        using var r = XmlReader.Create(new StringReader(doc.OuterXml), settings);
        while (r.Read()) { }   // the validation handler collects every problem
        return errors;
    }

    /// <summary>
    /// The set is loaded and compiled on first use and reused on later calls.
    /// </summary>
    private static System.Xml.Schema.XmlSchemaSet Set => _set ?? (_set = Load());

    private static System.Xml.Schema.XmlSchemaSet Load()
    {
        // The resolver must be in place before Add and Compile, so that the Facturae schema's
        // import of the signature schema is served from the embedded resource.
        var set = new System.Xml.Schema.XmlSchemaSet { XmlResolver = new EmbeddedResolver() };
        set.Add(Read("Facturaev3_2_1.xsd"));
        set.Compile();
        return set;
    }

    private static System.Xml.Schema.XmlSchema Read(string name)
    {
        // Resources are looked up under the "FacturaeZen.Schemas." prefix. A missing one fails
        // with InvalidOperationException naming the file.
        var stream = typeof(FacturaeSchema).Assembly
            .GetManifestResourceStream("FacturaeZen.Schemas." + name)
            ?? throw new InvalidOperationException("Esquema no encontrado: " + name);
        var s = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
        using var r = XmlReader.Create(stream, s);
        // With a null event handler, an error in the schema itself throws instead of being
        // collected.
        return System.Xml.Schema.XmlSchema.Read(r, null);
    }

    private sealed class EmbeddedResolver : XmlResolver
    {
        /// <summary>
        /// Any URI other than DsSchemaUrl is refused with an XmlException.
        /// </summary>
        public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
        {
            if (absoluteUri.AbsoluteUri != DsSchemaUrl)
                throw new XmlException("Recurso externo no permitido: " + absoluteUri);
            return typeof(FacturaeSchema).Assembly
                .GetManifestResourceStream("FacturaeZen.Schemas.xmldsig-core-schema.xsd");
        }

        /// <summary>
        /// Credentials are accepted and dropped, since this resolver never makes a network request.
        /// </summary>
        public override System.Net.ICredentials Credentials { set { } }
    }
}
