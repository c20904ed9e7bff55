/*
 * Builds one full invoice with FacturaeWriter: a person as seller, a public buyer with four DIR3
 * centres, a bank account and two lines, one of them negative. FacturaeSchema.Validate must return
 * no errors for it. The test then breaks fresh copies four ways: a missing element, one out of
 * order, a code outside its list and an amount with a comma decimal. Each must give an error
 * naming the element in quotes.
 */
using System;
using System.Linq;
using System.Xml;
using Xunit;

namespace FacturaeZen.Tests;

/// <summary>The embedded Facturae 3.2.1 schema accepts what FacturaeWriter writes and refuses
/// broken documents, naming the element at fault.</summary>
public class SchemaTests
{
    /// <summary>
    /// Every address in the sample is in Madrid; only the street changes.
    /// </summary>
    private static Address Madrid(string street) =>
        new Address { Street = street, PostCode = "28013", Town = "Madrid", Province = "Madrid" };

    private static XmlDocument GoodDocument() => FacturaeWriter.Build(new Invoice
    {
        Series = "FAC-2026-", Number = "7", IssueDate = new DateTime(2026, 4, 30), OperationDate = new DateTime(2026, 4, 24),
        Seller = new Party
        {
            PersonType = "F", Nif = "12345678Z", Name = "Juan", FirstSurname = "García", Address = Madrid("Calle Mayor 1"),
            Contact = new Contact { Email = "facturas@ejemplo.es", Person = "Juan" },
        },
        Buyer = new Party
        {
            Nif = "P9999999G", CorporateName = "AYUNTAMIENTO DE VILLAEJEMPLO", Address = Madrid("Calle Uno 1"),
            Centres =
            {
                new Centre { Role = "01", Code = "GE0000164", Name = "OFICINA CONTABLE" },
                new Centre { Role = "02", Code = "L01999991", Name = "ORGANO GESTOR" },
                new Centre { Role = "03", Code = "GE0000163", Name = "UNIDAD TRAMITADORA" },
                new Centre { Role = "04", Code = "GE0000165", Name = "ORGANO PROPONENTE" },
            },
        },
        Bank = new BankAccount { Iban = "ES91 2100 0418 4502 0005 1332", Bic = "CAIXESBBXXX", Address = Madrid("Gran Vía 10") },
        Lines =
        {
            new InvoiceLine { Description = "Servicio", Quantity = 1m, UnitPrice = 9437.55m, FileReference = "EXP-12", AdditionalInfo = "Abril" },
            new InvoiceLine { Description = "Gastos fijos", Quantity = 1m, UnitPrice = -3000m },
        },
    });

    [Fact]
    public void GoodInvoiceIsValid()
    {
        Assert.Empty(FacturaeSchema.Validate(GoodDocument()));
    }

    [Fact]
    public void BrokenDocumentsAreRefusedNamingTheElement()
    {
        // Each case breaks a fresh document and names the element the error must mention.
        var cases = new (string Element, Action<XmlElement> Break)[]
        {
            ("InvoiceClass", f => Remove(f, "Invoices/Invoice/InvoiceHeader/InvoiceClass")),
            ("Modality", f => { var m = Node(f, "FileHeader/Modality"); m.ParentNode.PrependChild(m); }),
            ("UnitOfMeasure", f => Node(f, "Invoices/Invoice/Items/InvoiceLine/UnitOfMeasure").InnerText = "99"),
            ("InvoiceTotal", f => Node(f, "Invoices/Invoice/InvoiceTotals/InvoiceTotal").InnerText = "7.789,44"),
        };
        foreach (var (element, breakIt) in cases)
        {
            // Each case starts from a new document so one break cannot hide or cause another's
            // error.
            var doc = GoodDocument();
            breakIt(doc.DocumentElement);
            var errors = FacturaeSchema.Validate(doc);
            // The quotes make the match exact, so 'InvoiceTotal' is not found inside
            // 'InvoiceTotals'. A failure shows "accepted" or the errors given.
            Assert.True(errors.Any(e => e.Contains("'" + element + "'")),
                element + ": " + (errors.Count == 0 ? "accepted" : string.Join(" | ", errors)));
        }
    }

    /// <summary>
    /// The path is relative to the root Facturae element. A missing node throws with the path, so a
    /// wrong path shows as such and not as a schema result.
    /// </summary>
    private static XmlNode Node(XmlElement root, string path) =>
        root.SelectSingleNode(path) ?? throw new InvalidOperationException("No " + path);

    private static void Remove(XmlElement root, string path)
    {
        var n = Node(root, path);
        n.ParentNode.RemoveChild(n);
    }
}
