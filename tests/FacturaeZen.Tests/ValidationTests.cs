/*
 * Checks the Validation rules directly and through MainForm. A window with a wrong NIF and a wrong
 * IBAN refuses to sign and lists both. Once they are corrected it signs, storing the NIF and
 * writing the IBAN in their tidied forms. The NIF, required-field, BIC, IBAN, DIR3 and
 * invoice-number checks give null when valid and a message otherwise.
 */
using System;
using System.IO;
using Xunit;

namespace FacturaeZen.Tests;

public class ValidationTests
{
    [Fact]
    public void WrongFieldsAreMarkedInTheMainWindowAndGoodOnesSign()
    {
        string folder = ProgramRun.TempFolder();
        var store = new Store(folder);
        store.SaveEmisor(SelfTest.TestEmisor());
        store.SaveClient(Sample.Buyer());
        using var form = new MainForm(store) { ConfirmClose = false, Welcome = false };
        form.Show();
        form.NumberBox.Text = "F-1";
        form.ClientList.SelectedIndex = 0;
        form.Lines[0].Description.Text = "Servicio";
        form.Lines[0].Price.Text = "100";
        // Ends in H where P9999999 takes G, the letter used in the corrected value below.
        form.ReceptorNif.Text = "P9999999H";
        // Last digit 3 where the valid account ends in 2, as set below.
        form.Iban.Text = "ES91 2100 0418 4502 0005 1333";

        // A null path means nothing was signed or written.
        Assert.Null(form.SignAndSave(SignCheck.TestCertificate(), folder, false));
        Assert.Contains("Identificador fiscal (NIF): " + Validation.Nif("P9999999H"), form.ValidationSummary);
        Assert.Contains("Código IBAN: " + Validation.Iban("ES9121000418450200051333"), form.ValidationSummary);
        Assert.Contains("Hay 2 campos que corregir", form.ValidationSummary);

        // Lower case and hyphens are accepted; the client is stored as "P9999999G".
        form.ReceptorNif.Text = "p-9999999-g";
        form.Iban.Text = "es9121000418450200051332";
        string? path = form.SignAndSave(SignCheck.TestCertificate(), folder, false);
        Assert.True(path != null, form.LastError ?? form.ValidationSummary);
        Assert.Equal("P9999999G", new Store(folder).Clients[0].Nif);
        // The IBAN typed in lower case without spaces is written in upper case, in groups of four.
        Assert.Contains("<IBAN>ES91 2100 0418 4502 0005 1332</IBAN>", File.ReadAllText(path));
        // The batch is named by the issuer, the seller, not by the buyer.
        Assert.Contains("<BatchIdentifier>" + SelfTest.TestEmisor().Seller.Nif, File.ReadAllText(path));
    }

    [Fact]
    public void NifKindsAndTheirControl()
    {
        // NIE with K, L or M: the letter is the DNI one of the seven digits.
        Assert.Null(Validation.Nif("K1234567L"));
        // A, B, E and H take a control digit; P, Q, R, S, N and W a letter; others either.
        Assert.NotNull(Validation.Nif("B1234567D"));
        // P takes a letter, so a control digit fails.
        Assert.NotNull(Validation.Nif("P99999997"));
        // C is in the group that takes either form, so both endings are accepted.
        Assert.Null(Validation.Nif("C1234567D"));
        Assert.Null(Validation.Nif("C12345674"));
        // A wrong control and a missing digit give different messages.
        Assert.NotEqual(Validation.Nif("B12345675"), Validation.Nif("B1234567"));
    }

    [Fact]
    public void RequiredCodesAndTheIbanCountry()
    {
        // Only spaces count as empty.
        Assert.Equal("Este campo es obligatorio.", Validation.Required("  "));
        Assert.Equal(Validation.Required(""), Validation.PostCode(" "));
        Assert.Equal(Validation.Required(""), Validation.Bic(""));
        Assert.Null(Validation.Bic("caixesbb"));
        // A German IBAN is refused.
        Assert.NotNull(Validation.Iban("DE89370400440532013000"));
        Assert.Equal("", Validation.FormatIban(""));
        // Ten characters, one more than codes such as GE0000163.
        Assert.NotNull(Validation.Dir3("GE00001634"));
    }

    [Fact]
    public void InvoiceNumberSplitsOffTheTrailingDigits()
    {
        // Input is trimmed and only the trailing digits become the number, so "A2026B7" splits
        // into "A2026B" and "7", digits inside the series included.
        Assert.Null(Validation.InvoiceNumber(" A2026B7 ", out string series, out string number));
        Assert.Equal(("A2026B", "7"), (series, number));
        // Empty input gives the required message and leaves both outputs empty.
        Assert.Equal(Validation.Required(""), Validation.InvoiceNumber("", out series, out number));
        Assert.Equal(("", ""), (series, number));
    }
}
