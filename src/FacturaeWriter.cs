/*
 * Builds an unsigned Facturae 3.2.1 XML document for one invoice in euros, with a single VAT rate
 * taken from Invoice.VatRate. Build goes down the schema in order: the file header with batch
 * totals, seller and buyer through WriteParty, the invoice header and dates, taxes and totals, the
 * lines, and finally one payment installment with the bank account. Add appends in call order, so
 * the order of calls is the element order the schema sees. Every element except the root is
 * created in no namespace, which FacturaeReader's unprefixed paths depend on. Numbers are
 * formatted with the invariant culture, so "." is always the decimal separator.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace FacturaeZen;

/// <summary>Builds a Facturae 3.2.1 document (unsigned).</summary>
internal static class FacturaeWriter
{
    /// <summary>
    /// Only the root element is placed in this namespace.
    /// </summary>
    public const string FacturaeNs = "http://www.facturae.es/Facturae/2014/v3.2.1/Facturae";
    public const string DsNs       = "http://www.w3.org/2000/09/xmldsig#";

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static XmlDocument Build(Invoice inv)
    {
        // With PreserveWhitespace set, saving adds no indentation, so the output text is the tree
        // exactly as built.
        var xml = new XmlDocument { PreserveWhitespace = true };
        xml.AppendChild(xml.CreateXmlDeclaration("1.0", "UTF-8", null));

        // The root is fe:Facturae. The two attributes below declare both the fe and ds prefixes on
        // it.
        var root = xml.CreateElement("fe", "Facturae", FacturaeNs);
        root.SetAttribute("xmlns:ds", DsNs);
        root.SetAttribute("xmlns:fe", FacturaeNs);
        xml.AppendChild(root);

        // The total is formatted once and reused for the batch, the invoice totals and the
        // installment, so all of them carry the same string.
        var total = Amount(inv.Total);

        var fileHeader = Add(root, "FileHeader");
        Add(fileHeader, "SchemaVersion", "3.2.1");
        Add(fileHeader, "Modality", "I");
        Add(fileHeader, "InvoiceIssuerType", "EM");
        var batch = Add(fileHeader, "Batch");
        // The issuer's (seller's) NIF, number and series, concatenated with no separator: Nif
        // "B12345678", number "27" and series "A" give "B1234567827A".
        Add(batch, "BatchIdentifier", inv.Seller.Nif + inv.Number + inv.Series);
        // The file always holds one invoice, so the batch amounts equal that invoice's total.
        Add(batch, "InvoicesCount", "1");
        Add(Add(batch, "TotalInvoicesAmount"), "TotalAmount", total);
        Add(Add(batch, "TotalOutstandingAmount"), "TotalAmount", total);
        Add(Add(batch, "TotalExecutableAmount"), "TotalAmount", total);
        Add(batch, "InvoiceCurrencyCode", "EUR");

        var parties = Add(root, "Parties");
        WriteParty(Add(parties, "SellerParty"), inv.Seller);
        WriteParty(Add(parties, "BuyerParty"), inv.Buyer);

        var invoice = Add(Add(root, "Invoices"), "Invoice");
        var header = Add(invoice, "InvoiceHeader");
        Add(header, "InvoiceNumber", inv.Number);
        // An empty series leaves the element out, and reading the file back then gives "".
        if (inv.Series.Length > 0)
            Add(header, "InvoiceSeriesCode", inv.Series);
        Add(header, "InvoiceDocumentType", "FC");
        Add(header, "InvoiceClass", "OO");

        var issue = Add(invoice, "InvoiceIssueData");
        Add(issue, "IssueDate", Date(inv.IssueDate));
        // The operation date is written only when its calendar day differs from the issue date. On
        // the same day it is omitted, and FacturaeReader then returns null for it.
        if (inv.OperationDate is { } op && op.Date != inv.IssueDate.Date)
            Add(issue, "OperationDate", Date(op));
        Add(issue, "InvoiceCurrencyCode", "EUR");
        Add(issue, "TaxCurrencyCode", "EUR");
        Add(issue, "LanguageName", "es");

        // A single Tax block covers the whole taxable base at Invoice.VatRate.
        var taxesOutputs = Add(invoice, "TaxesOutputs");
        WriteTax(taxesOutputs, inv.TaxableBase, inv.TaxAmount);
        var totals = Add(invoice, "InvoiceTotals");
        Add(totals, "TotalGrossAmount", Amount(inv.TaxableBase));
        // Discounts, surcharges and withholdings are fixed at zero, which is why the gross amount
        // and the amount before taxes are both the taxable base.
        Add(totals, "TotalGeneralDiscounts", "0.00");
        Add(totals, "TotalGeneralSurcharges", "0.00");
        Add(totals, "TotalGrossAmountBeforeTaxes", Amount(inv.TaxableBase));
        Add(totals, "TotalTaxOutputs", Amount(inv.TaxAmount));
        Add(totals, "TotalTaxesWithheld", "0.00");
        Add(totals, "InvoiceTotal", total);
        Add(totals, "TotalOutstandingAmount", total);
        Add(totals, "TotalExecutableAmount", total);

        var items = Add(invoice, "Items");
        foreach (var l in inv.Lines)
        {
            var line = Add(items, "InvoiceLine");
            if (l.FileReference.Length > 0)
                Add(line, "FileReference", l.FileReference);
            Add(line, "ItemDescription", l.Description);
            // Trailing zeros are dropped, up to eight decimals: 2.50 becomes "2.5" and 3 becomes
            // "3".
            Add(line, "Quantity", l.Quantity.ToString("0.########", Inv));
            Add(line, "UnitOfMeasure", "01");
            // The price keeps at least two decimals and up to eight: 12.5 becomes "12.50", and
            // 0.123456 stays "0.123456".
            Add(line, "UnitPriceWithoutTax", l.UnitPrice.ToString("0.00######", Inv));
            // TotalCost and GrossAmount carry the same value because no line-level discounts are
            // written.
            Add(line, "TotalCost", LineAmount(l.TotalCost));
            Add(line, "GrossAmount", LineAmount(l.TotalCost));
            WriteTax(Add(line, "TaxesOutputs"), l.LineBase, l.TaxAmount);
            if (l.AdditionalInfo.Length > 0)
                Add(line, "AdditionalLineItemInformation", l.AdditionalInfo);
        }

        var paymentDetails = Add(invoice, "PaymentDetails");
        var installment = Add(paymentDetails, "Installment");
        // The single installment falls due on the issue date and covers the full total.
        Add(installment, "InstallmentDueDate", Date(inv.IssueDate));
        Add(installment, "InstallmentAmount", total);
        Add(installment, "PaymentMeans", "04");
        var account = Add(installment, "AccountToBeCredited");
        Add(account, "IBAN", inv.Bank.Iban);
        Add(account, "BankCode", inv.Bank.Bic);
        Add(account, "BranchCode", inv.Bank.BranchCode);
        WriteAddress(account, "BranchInSpainAddress", inv.Bank.Address);

        // The first non-empty line file reference serves as the reconciliation reference. For
        // lines with "", "EXP-7" and "EXP-9" it is "EXP-7". FirstOrDefault gives null when there
        // is none, and the ?? turns that into "", so both elements below are skipped.
        var reference = inv.Lines.Select(l => l.FileReference).FirstOrDefault(r => r.Length > 0) ?? "";
        AddIf(installment, "PaymentReconciliationReference", reference);
        AddIf(installment, "DebitReconciliationReference", reference);
        return xml;
    }

    private static void WriteParty(XmlElement parent, Party p)
    {
        // Order matters here: tax identification first, then the administrative centres, then the
        // individual or legal-entity block.
        var tax = Add(parent, "TaxIdentification");          // schema requires this first
        Add(tax, "PersonTypeCode", p.PersonType);
        Add(tax, "ResidenceTypeCode", p.ResidenceType);
        Add(tax, "TaxIdentificationNumber", p.Nif);

        if (p.Centres.Count > 0)
        {
            var centres = Add(parent, "AdministrativeCentres");   // schema order: tax, centres, identity
            // Centres are grouped by role in Centre.XmlOrder, keeping list order within each role.
            // A centre whose Role is not in XmlOrder is not written.
            foreach (var role in Centre.XmlOrder)
                foreach (var c in p.Centres.Where(c => c.Role == role))
                {
                    var e = Add(centres, "AdministrativeCentre");
                    Add(e, "CentreCode", c.Code);
                    Add(e, "RoleTypeCode", c.Role);
                    Add(e, "Name", c.Name);
                    // A centre with no address of its own takes the party's address.
                    WriteAddress(e, "AddressInSpain", c.Address ?? p.Address);
                    Add(e, "CentreDescription", c.Name);
                }
        }

        XmlElement box;
        // IsIndividual picks one block. The fields of the other kind are not written.
        if (p.IsIndividual)
        {
            box = Add(parent, "Individual");
            Add(box, "Name", p.Name);
            Add(box, "FirstSurname", p.FirstSurname);
            AddIf(box, "SecondSurname", p.SecondSurname);
        }
        else
        {
            box = Add(parent, "LegalEntity");
            Add(box, "CorporateName", p.CorporateName);
            AddIf(box, "TradeName", p.TradeName);
        }
        WriteAddress(box, "AddressInSpain", p.Address);
        // ContactDetails appears only for a non-empty contact, and each detail inside it is
        // skipped when empty.
        if (!p.Contact.IsEmpty)
        {
            var contact = Add(box, "ContactDetails");
            AddIf(contact, "WebAddress", p.Contact.Web);
            AddIf(contact, "ElectronicMail", p.Contact.Email);
            AddIf(contact, "ContactPersons", p.Contact.Person);
        }
    }

    /// <summary>
    /// All five children are always written, even when a value is "".
    /// </summary>
    private static void WriteAddress(XmlElement parent, string name, Address a)
    {
        var e = Add(parent, name);
        Add(e, "Address", a.Street);
        Add(e, "PostCode", a.PostCode);
        Add(e, "Town", a.Town);
        Add(e, "Province", a.Province);
        Add(e, "CountryCode", a.CountryCode);
    }

    private static void WriteTax(XmlElement taxesOutputs, decimal taxableBase, decimal taxAmount)
    {
        var tax = Add(taxesOutputs, "Tax");
        Add(tax, "TaxTypeCode", "01");   // IVA
        // The rate is written with two decimals, so 21 becomes "21.00".
        Add(tax, "TaxRate", Invoice.VatRate.ToString("0.00", Inv));
        Add(Add(tax, "TaxableBase"), "TotalAmount", taxableBase.ToString("0.00", Inv));
        Add(Add(tax, "TaxAmount"), "TotalAmount", taxAmount.ToString("0.00", Inv));
    }

    /// <summary>
    /// Custom decimal formats round midpoints away from zero, so 10.005 becomes "10.01". LineAmount
    /// keeps up to eight decimals instead.
    /// </summary>
    private static string Amount(decimal d) => d.ToString("0.00", Inv);
    private static string LineAmount(decimal d) => d.ToString("0.00######", Inv);
    private static string Date(DateTime d) => d.ToString("yyyy-MM-dd", Inv);

    /// <summary>
    /// CreateElement with only a name puts the element in no namespace. Passing null text leaves it
    /// empty, for use as a container.
    /// </summary>
    private static XmlElement Add(XmlElement parent, string name, string text = null)
    {
        var e = parent.OwnerDocument.CreateElement(name);
        if (text != null) e.InnerText = text;
        parent.AppendChild(e);
        return e;
    }

    /// <summary>
    /// An empty string leaves the element out completely.
    /// </summary>
    private static void AddIf(XmlElement parent, string name, string text)
    {
        if (text.Length > 0) Add(parent, name, text);
    }
}
