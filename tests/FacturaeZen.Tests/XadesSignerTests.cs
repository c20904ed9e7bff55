/*
 * Signs an invoice with the program's --sign and its test certificate, then checks the result with
 * --verify. The untouched file must verify. After the total is edited in the text, the document
 * part must show as changed while the signed XAdES properties still match. XadesSigner.Verify,
 * called directly, must then give the changed-document message.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using Xunit;

namespace FacturaeZen.Tests;

public class XadesSignerTests
{
    /// <summary>An unsigned Facturae file in a new folder, as the signing job takes it.</summary>
    private static string UnsignedInvoice(string folder)
    {
        var invoice = Sample.Invoice("A", "27", Sample.Buyer());
        string path = Path.Combine(folder, "in.xml");
        // Written without a byte order mark.
        File.WriteAllText(path, FacturaeWriter.Build(invoice).OuterXml, new UTF8Encoding(false));
        return path;
    }

    private static string SignedInvoice(string folder)
    {
        string signed = Path.Combine(folder, "out.xsig");
        // --test-cert signs with the program's own test certificate, so no store is needed.
        var (code, output) = ProgramRun.Run(folder, null, "--sign", UnsignedInvoice(folder), signed, "--test-cert");
        Assert.True(code == 0, output);
        Assert.Contains("Firma: válida", output);
        Assert.Contains("XSD: válido", output);
        return signed;
    }

    [Fact]
    public void SignedFileVerifies()
    {
        string folder = ProgramRun.TempFolder();
        var (code, output) = ProgramRun.Run(folder, null, "--verify", SignedInvoice(folder));
        Assert.True(code == 0, output);
        Assert.Contains("Firma: válida", output);
    }

    [Fact]
    public void AmountChangedAfterSigningIsReported()
    {
        string folder = ProgramRun.TempFolder();
        string signed = SignedInvoice(folder);
        string text = File.ReadAllText(signed);
        // Makes sure the text to replace is there, or the edit below would change nothing.
        Assert.Contains("<InvoiceTotal>121.00</InvoiceTotal>", text);
        File.WriteAllText(signed, text.Replace("<InvoiceTotal>121.00</InvoiceTotal>", "<InvoiceTotal>122.00</InvoiceTotal>"),
            new UTF8Encoding(false));

        var (code, output) = ProgramRun.Run(folder, null, "--verify", signed);
        // A failed verification exits with 1.
        Assert.Equal(1, code);
        Assert.Contains("DISTINTO Documento (factura)", output);
        Assert.Contains("OK       Propiedades firmadas (XAdES)", output);

        // PreserveWhitespace keeps the file's whitespace as signed; dropping it would change the
        // canonical bytes and break every digest, hiding which part changed.
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.Load(signed);
        Assert.Equal("El documento ha cambiado después de firmarlo.", XadesSigner.Verify(doc));
    }
}
