/*
 * Drives the WinForms windows in this process. EmisorForm is filled from SelfTest's issuer and
 * saved. The saved data is then checked through a new Store and through the labels of MainForm.
 * Clearing the NIF must keep the window open with nothing saved. FaceSendForm must refuse an
 * invoice whose signing certificate is not installed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace FacturaeZen.Tests;

public class FormsTests
{
    /// <summary>
    /// Flattens the control tree in pre-order, each control followed by all its descendants at any
    /// depth, so labels inside panels are found too.
    /// </summary>
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    static void Fill(EmisorForm form, EmisorData e)
    {
        Party p = e.Seller;
        form.NifBox.Text = p.Nif;
        form.CorporateNameBox.Text = p.CorporateName;
        form.StreetBox.Text = p.Address.Street;
        form.PostCodeBox.Text = p.Address.PostCode;
        form.TownBox.Text = p.Address.Town;
        form.ProvinceBox.Text = p.Address.Province;
        form.EmailBox.Text = p.Contact.Email;
        // The IBAN is typed without spaces and the BIC in lower case, so the later asserts show
        // that saving gives back the spaced IBAN and the upper-case BIC.
        form.IbanBox.Text = e.Bank.Iban.Replace(" ", "");
        form.BicBox.Text = e.Bank.Bic.ToLowerInvariant();
        form.BankStreetBox.Text = e.Bank.Address.Street;
        form.BankPostCodeBox.Text = e.Bank.Address.PostCode;
        form.BankTownBox.Text = e.Bank.Address.Town;
        form.BankProvinceBox.Text = e.Bank.Address.Province;
    }

    [Fact]
    public void EmisorSavedThroughTheWindowReachesStoreAndMainForm()
    {
        string folder = ProgramRun.TempFolder();
        EmisorData sample = SelfTest.TestEmisor();
        using (var form = new EmisorForm(new Store(folder), null, welcome: true))
        {
            Fill(form, sample);
            // On failure, the assert message shows the summary of fields to correct.
            Assert.True(form.Save(), form.ValidationSummary);
            Assert.Equal(DialogResult.OK, form.DialogResult);
        }

        Assert.True(File.Exists(Path.Combine(folder, "emisor.json")));
        var store = new Store(folder);
        Assert.True(store.EmisorReady);
        Assert.Equal("B12345674", store.Emisor.Seller.Nif);
        // Fill never sets a person type, so the "J" for NIF B12345674 comes from saving, not from
        // the test.
        Assert.Equal("J", store.Emisor.Seller.PersonType);
        Assert.Equal(sample.Bank.Iban, store.Emisor.Bank.Iban);
        Assert.Equal("CAIXESBBXXX", store.Emisor.Bank.Bic);

        using var main = new MainForm(store) { ConfirmClose = false, Welcome = false };
        // One label must show the company name, NIF and email together.
        Assert.Contains(All(main).OfType<Label>(), l =>
            l.Text.Contains("Ejemplo Software S.L.") && l.Text.Contains("NIF B12345674") && l.Text.Contains("facturas@ejemplo.es"));
    }

    [Fact]
    public void EmptyNifKeepsTheWindowOpen()
    {
        string folder = ProgramRun.TempFolder();
        var store = new Store(folder);
        using var form = new EmisorForm(store, null, welcome: false);
        // Shown, as the summary only counts while it is on screen.
        form.Show();
        Fill(form, SelfTest.TestEmisor());
        // Only the NIF is cleared after a full fill, so it is the one field left to fail.
        form.NifBox.Text = "";

        Assert.False(form.Save());
        Assert.NotEqual(DialogResult.OK, form.DialogResult);
        // The expected text is built from Validation.Required so it follows that message if it
        // changes.
        Assert.Contains("Identificador fiscal (NIF): " + Validation.Required(""), form.ValidationSummary);
        // A refused save leaves the store without an issuer and writes no emisor.json.
        Assert.False(store.EmisorReady);
        Assert.False(File.Exists(Path.Combine(folder, "emisor.json")));
    }

    [Fact]
    public void InvoiceSignedWithAnAbsentCertificateCannotBeSent()
    {
        string folder = ProgramRun.TempFolder();
        // A certificate made just now: it is in no store.
        string path = Sample.Signed(folder, Sample.Invoice("F-", "7", Sample.Buyer()), SignCheck.TestCertificate());

        using var form = new FaceSendForm(new Store(folder), path);
        // The refusal is known already when the window is built, before any send is tried.
        Assert.False(form.CanSend);
        Assert.Contains("no está en este ordenador", form.StatusText);
        // The status names the certificate, here the test certificate's "Facturae Zen PRUEBA".
        Assert.Contains("Facturae Zen PRUEBA", form.StatusText);
    }
}
