/*
 * Drives the application's forms off screen with example data, saves PNG captures of them and, in
 * Run, checks each step's result, printing one OK or FALLO line per check and returning 0 or 1.
 * Both entry points build a Store in a new folder under the temp path, fill it with an emisor and
 * clients, then type values into MainForm's controls and call SignAndSave as a user would. In Run
 * the same MainForm and store carry state from one invoice to the next, so the register, the
 * proposed number and the remembered bank account build up in order, and reordering steps changes
 * what later checks see. Show and Capture place each form far off screen before drawing it to a
 * bitmap. The temp data folder is deleted in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace FacturaeZen
{
/// <summary>
/// Capturas de pantalla y comprobaciones con datos de ejemplo, sin ningún dato real de una empresa ni de un organismo.
/// </summary>
static class Screens
{
    /// <summary>
    /// Runs the whole sequence of captures and checks. folder receives the PNGs and a copy of one
    /// signed file; oldInvoices may be null or a folder whose .xsig files are only opened;
    /// ticketBaiPdf, when given, adds an import step. Returns 0 when every check passed, otherwise
    /// 1.
    /// </summary>
    public static int Run(string folder, string oldInvoices, TextWriter output, string ticketBaiPdf = null)
    {
        // Visual styles are turned on before any form is created, so the captures show themed
        // controls.
        Application.EnableVisualStyles();
        // The capture folder is created if missing, and files saved into it replace any existing
        // files with the same names.
        Directory.CreateDirectory(folder);
        // Una carpeta aparte, para no tocar los datos del usuario.
        string data = Path.Combine(Path.GetTempPath(), "FacturaeZen-screens-" + Guid.NewGuid().ToString("N"));
        // Counts failed checks. The delegate below increments it through the closure, and the
        // final message and return code read it.
        int failed = 0;
        Action<string, bool> check = delegate(string name, bool ok)
        {
            // Each result is one line: "OK" or "FALLO" padded to the same width, then the check's
            // name.
            output.WriteLine((ok ? "OK     " : "FALLO  ") + name);
            if (!ok) failed++;
        };
        try
        {
            // 0. La ventana primera: los datos del emisor.
            Store store = new Store(data);
            // The third argument true opens the emisor window in its first-run form, while the
            // store still has no emisor.
            using (EmisorForm emisorForm = new EmisorForm(store, null, true))
                Capture(emisorForm, 1900, Path.Combine(folder, "0-bienvenida-emisor.png"), output);

            // ConfirmClose and Welcome are turned off so no dialog blocks the run while the form
            // is shown and disposed.
            using (MainForm bienvenida = new MainForm(store) { ConfirmClose = false, Welcome = false })
            {
                Capture(bienvenida, 1400, Path.Combine(folder, "0-primera-vez.png"), output);
                check("Primera vez: número vacío", bienvenida.NumberBox.Text == "");
                // With no emisor saved yet, the check expects signing to return null and leave
                // this exact message in LastError.
                check("Primera vez: sin emisor no se firma", bienvenida.SignAndSave(SignCheck.TestCertificate(), data, false) == null
                    && bienvenida.LastError == "Faltan los datos del emisor.");
            }

            // From here on the store holds an emisor and two clients, which every form created
            // later reads.
            store.SaveEmisor(SelfTest.TestEmisor()); // ejemplo inventado
            store.SaveClient(Villaejemplo());
            store.SaveClient(Universidad());

            using (EmisorForm ef = new EmisorForm(store, null, false))
                Capture(ef, 1900, Path.Combine(folder, "1-emisor.png"), output);

            // This one MainForm is reused for all the following invoices and disposed in the
            // finally block, because each step relies on what the previous one left in it.
            MainForm form = new MainForm(store) { ConfirmClose = false, Welcome = false };
            try
            {
                Capture(form, 900, Path.Combine(folder, "2-principal-vacia.png"), output);

                // Errores: línea con cantidad sin número y precio con punto, y un centro que no existe.
                LineEditor first = form.Lines[0];
                first.Quantity.Text = "abc";
                first.Price.Text = "1.500";
                form.CentreCode("02").Text = "E0486";
                // The check only requires that nothing is signed; the capture after it shows how
                // the form marks the three faults.
                check("Formulario vacío no se firma", form.SignAndSave(SignCheck.TestCertificate(), data, false) == null);
                Capture(form, 2700, Path.Combine(folder, "3-errores.png"), output);

                // Lo corregido, y una factura completa.
                form.NumberBox.Text = "FAC-2026-90";
                // FindIndex returns -1 if no client has that NIF, which clears the selection, so
                // the next check fails instead of the run throwing.
                form.ClientList.SelectedIndex = store.Clients.FindIndex(c => c.Nif == "P9999999G"); // Villaejemplo
                // Selecting a client must fill the receptor NIF and the centres from the stored
                // Party; GE0000164 is the role 01 centre defined in Villaejemplo.
                check("Cliente Villaejemplo cargado", form.ReceptorNif.Text == "P9999999G" && form.CentreCode("01").Text == "GE0000164");
                first.Description.Text = "200 licencias de software de ejemplo con fecha de activación: 01/09/2026";
                first.Quantity.Text = "1";
                // Comma decimal: 12548,51 is the only line's price, and with quantity 1 it is the
                // whole taxable base.
                first.Price.Text = "12548,51";
                first.FileReference.Text = "EXP-2026/0001234567";
                Capture(form, 2700, Path.Combine(folder, "4-telrelio-rellenada.png"), output);
                string saved = Path.Combine(data, "facturas");
                // The checks expect the full path of the signed file on success, or null with the
                // reason in LastError.
                string result = form.SignAndSave(SignCheck.TestCertificate(), saved, false);
                check("Firmada y guardada: " + (result ?? form.LastError), result != null);

                if (result != null)
                {
                    // PreserveWhitespace keeps the loaded XML as it was signed, since reformatting
                    // whitespace could change the digests that Verify recomputes.
                    XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
                    doc.Load(result);
                    check("Archivo FAC-2026-90.xsig", Path.GetFileName(result) == "FAC-2026-90.xsig");
                    check("Firma válida", XadesSigner.Verify(doc) == null);
                    check("XSD válido", FacturaeSchema.Validate(doc).Count == 0);
                    // 12548,51 plus 21 % is 12548.51 × 1.21 = 15183.6971, written with a point and
                    // two decimals as 15183.70.
                    check("Total 15183.70 (12548,51 + 21 %)", doc.SelectSingleNode("//InvoiceTotals/InvoiceTotal")?.InnerText == "15183.70");
                    check("Emisor de los datos guardados", doc.SelectSingleNode("//SellerParty//CorporateName")?.InnerText
                        == "Ejemplo Software S.L.");
                    // Branch 0418 must come from the bank data of the emisor saved earlier,
                    // because nothing typed into this form sets it.
                    check("Banco del emisor (oficina 0418)", doc.SelectSingleNode("//AccountToBeCredited/BranchCode")?.InnerText == "0418");
                    // Villaejemplo's role 03 centre has its own street, so the XML must carry that
                    // address rather than the client's.
                    check("Dirección propia del centro conservada",
                        doc.SelectSingleNode("//AdministrativeCentre[RoleTypeCode='03']/AddressInSpain/Address")?.InnerText == "CALLE DEL CENTRO 7");
                    check("Factura registrada", store.Invoices.Count == 1 && store.Invoices[0].FullNumber == "FAC-2026-90");
                    // After a successful save the form is expected to propose the next number, 90
                    // becoming 91, to clear the receptor and to leave one empty line.
                    check("Siguiente número propuesto FAC-2026-91", form.NumberBox.Text == "FAC-2026-91");
                    check("Formulario vaciado para la siguiente", form.ReceptorNif.Text == "" && form.Lines.Count == 1);

                    // Una copia para enseñar, firmada con el certificado de prueba.
                    File.Copy(result, Path.Combine(folder, "FAC-2026-90-PRUEBA-certificado-de-prueba.xsig"), true);
                }

                // El mismo número a propósito, con órgano proponente (04) y dos líneas.
                form.NumberBox.Text = "FAC-2026-90";
                // The number FAC-2026-90 is reused so the check confirms that a repeated number is
                // accepted; the university client is the one with a role 04 centre.
                form.ClientList.SelectedIndex = store.Clients.FindIndex(c => c.Nif == "Q9999998I"); // Universidad
                check("Universidad con órgano proponente", form.CentreCode("04").Text == "9999");
                form.Lines[0].Description.Text = "Soporte anual";
                form.Lines[0].Price.Text = "1000";
                // AddLine returns the new LineEditor, which the checks expect to appear in
                // form.Lines.
                LineEditor second = form.AddLine();
                second.Description.Text = "Formación";
                second.Quantity.Text = "2,5";
                second.Price.Text = "80";
                Capture(form, 3200, Path.Combine(folder, "5-numero-usado-veldevik-dos-lineas.png"), output);
                string repeated = form.SignAndSave(SignCheck.TestCertificate(), saved, false);
                check("Número repetido permitido: " + (repeated ?? form.LastError), repeated != null);
                if (repeated != null)
                {
                    XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
                    doc.Load(repeated);
                    check("Órgano proponente en el XML", doc.SelectSingleNode("//AdministrativeCentre[RoleTypeCode='04']/CentreCode")?.InnerText == "9999");
                    // Base: 1000 × 1 plus 2,5 × 80, that is 1000 + 200 = 1200; with 21 % the total
                    // is 1452.00.
                    check("Dos líneas, total 1452.00 (1200 + 21 %)", doc.SelectNodes("//InvoiceLine").Count == 2
                        && doc.SelectSingleNode("//InvoiceTotals/InvoiceTotal")?.InnerText == "1452.00");
                    check("Firma y XSD válidos", XadesSigner.Verify(doc) == null && FacturaeSchema.Validate(doc).Count == 0);
                }
                string original = Path.Combine(saved, "FAC-2026-90.xsig");
                string olderFolder = Path.Combine(saved, "Sustituidas");
                // Superseded files are counted before the invoice is reopened, so the check after
                // re-signing sees only the file that step adds.
                int olderBefore = Directory.Exists(olderFolder) ? Directory.GetFiles(olderFolder).Length : 0;

                // Se reabre la factura firmada y se modifica.
                List<string> lost = form.LoadSignedInvoice(original, false);
                // The checks treat the returned list as the data that could not be carried into
                // the form: empty means nothing was lost, and null means the file could not be
                // opened.
                check("Factura firmada reabierta sin pérdidas", lost != null && lost.Count == 0);
                check("Número y cliente recuperados", form.NumberBox.Text == "FAC-2026-90" && form.ReceptorNif.Text == "Q9999998I" && form.Lines.Count == 2);
                Capture(form, 3300, Path.Combine(folder, "6-modificando-factura-firmada.png"), output);
                form.Lines[0].Price.Text = "2000";
                string signedAgain = form.SignAndSave(SignCheck.TestCertificate(), saved, false);
                // Re-signing a reopened invoice must write back to the same path it was opened
                // from.
                check("Firmada de nuevo: " + (signedAgain ?? form.LastError), signedAgain == original);
                check("Versión anterior en «Sustituidas»", Directory.GetFiles(olderFolder).Length == olderBefore + 1);
                // The register must still hold exactly one entry for that number and file, so
                // re-signing is expected to update the entry rather than add another.
                check("Registro sin duplicados", store.Invoices.Count(i => i.FullNumber == "FAC-2026-90" && i.File == original) == 1);
                XmlDocument modified = new XmlDocument { PreserveWhitespace = true };
                modified.Load(original);
                // New base: 2000 + 2,5 × 80 = 2200, and 2200 × 1.21 = 2662.00.
                check("Nuevo total 2662.00 ((2000 + 200) + 21 %)", modified.SelectSingleNode("//InvoiceTotals/InvoiceTotal")?.InnerText == "2662.00");
                check("Firma y XSD válidos tras modificar", XadesSigner.Verify(modified) == null && FacturaeSchema.Validate(modified).Count == 0);

                // Cuenta distinta: se factura a quien ya se le había facturado, con una cuenta nueva.
                form.ClientList.SelectedIndex = store.Clients.FindIndex(c => c.Nif == "P9999999G");
                form.Lines[0].Description.Text = "Prueba cuenta";
                form.Lines[0].Price.Text = "100";
                // Entering an IBAN that differs from the emisor's usual one is expected to show
                // RememberBank; ticking it asks the save to keep the new account.
                form.Iban.Text = "ES79 2100 0813 6101 2345 6789";
                check("Aviso de cuenta distinta y casilla visible", form.RememberBank.Visible);
                form.RememberBank.Checked = true;
                string otherAccount = form.SignAndSave(SignCheck.TestCertificate(), saved, false);
                check("Firmada con otra cuenta: " + (otherAccount ?? form.LastError), otherAccount != null);
                if (otherAccount != null)
                {
                    XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
                    doc.Load(otherAccount);
                    check("IBAN de la factura = el editado", doc.SelectSingleNode("//AccountToBeCredited/IBAN")?.InnerText == "ES79 2100 0813 6101 2345 6789");
                }
                // A fresh Store over the same folder rereads the saved data, which proves the new
                // account was written to disk and not only kept in memory.
                check("Guardada como cuenta habitual", new Store(data).Emisor.Bank.Iban == "ES79 2100 0813 6101 2345 6789");
                // The next blank form should start with the new account and hide the box again,
                // since the account no longer differs.
                check("Formulario siguiente con la cuenta habitual nueva", form.Iban.Text == "ES79 2100 0813 6101 2345 6789" && !form.RememberBank.Visible);

                // Ayuntamiento con DIR3: el nombre largo se recorta a 40.
                form.ClientList.SelectedIndex = -1;
                // The client is deselected and the form cleared first, so LoadClient and ApplyDir3
                // work on an empty form with nothing left from the previous invoice.
                form.ClearForTest();
                form.LoadClient(new Party { Nif = "P9999997A", CorporateName = "AYUNTAMIENTO DE OTROPUEBLO",
                    Address = new Address { Street = "PLAZA DE ESPAÑA 1", PostCode = "50290", Town = "OTROPUEBLO", Province = "ZARAGOZA" } });
                form.ApplyDir3(new Dir3Relation { OgCode = "L01999997", OgName = "Ayuntamiento de Otropueblo",
                    UtCode = "L01999998", UtName = "Intervención",
                    OcCode = "L01999999", OcName = "Oficina Contable del Ayuntamiento de Otropueblo con nombre largo", Nif = "P9999997A" });
                // The check expects the unit code in role 03, and the role 01 name cut to exactly
                // 40 characters because the given office name is longer.
                check("DIR3 aplicados (nombre recortado a 40)", form.CentreCode("03").Text == "L01999998" && form.CentreName("01").Text.Length == 40);
                form.Lines[0].Description.Text = "Proyecto";
                form.Lines[0].Price.Text = "9437,55";
                // Una línea negativa: base 9437,55 - 3000 = 6437,55 más 21 % = 7789,44.
                LineEditor negativeLine = form.AddLine();
                negativeLine.Description.Text = "Gastos fijos";
                negativeLine.Price.Text = "-3000";
                form.OperationDate.Checked = true;
                // Ticking the picker and setting a date six days before the invoice date is what
                // should make OperationDate appear in the XML.
                form.OperationDate.Value = form.DateBox.Value.AddDays(-6);
                form.NumberBox.Text = "FAC-2026-95";
                form.BankIban.Text = SelfTest.TestEmisor().Bank.Iban;
                Capture(form, 3300, Path.Combine(folder, "7-linea-negativa-fecha-operacion.png"), output);
                string withNegativeLine = form.SignAndSave(SignCheck.TestCertificate(), saved, false);
                // ValidationSummary is the last fallback text when neither a path nor LastError is
                // available.
                check("Firmada con línea negativa: " + (withNegativeLine ?? form.LastError ?? form.ValidationSummary), withNegativeLine != null);
                if (withNegativeLine != null)
                {
                    XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
                    doc.Load(withNegativeLine);
                    // No withholding is entered, so no TaxesWithheld element may appear. The total
                    // is 6437,55 × 1.21 = 7789.4355, rounded to 7789.44.
                    check("Sin retención, total 7789.44", doc.SelectSingleNode("//TaxesWithheld") == null
                        && doc.SelectSingleNode("//InvoiceTotals/InvoiceTotal")?.InnerText == "7789.44");
                    check("Fecha de operación en el XML", doc.SelectSingleNode("//OperationDate") != null);
                    check("Firma y XSD válidos con línea negativa", XadesSigner.Verify(doc) == null && FacturaeSchema.Validate(doc).Count == 0);

                    // La ventana para enviarla a FACe: sin el certificado de la firma no se envía.
                    using (FaceSendForm send = new FaceSendForm(store, withNegativeLine))
                    {
                        // The send window is opened on the signed file, and the check expects it
                        // to refuse to send and say why in its status text.
                        Capture(send, 600, Path.Combine(folder, "9-enviar-a-face.png"), output);
                        check("Enviar a FACe: sin el certificado de la firma no se envía", !send.CanSend
                            && send.StatusText.Contains("no está en este ordenador"));
                    }

                    // Reabrirla conserva la fecha y todo; sin pérdidas.
                    List<string> restored = form.LoadSignedInvoice(withNegativeLine, false);
                    // Reopening must restore the operation date, which shows as the date picker
                    // being ticked again.
                    check("Reabierta sin pérdidas, con fecha de operación", restored != null && restored.Count == 0 && form.OperationDate.Checked);
                }

                // Una TicketBAI de prueba: se importa, se asigna un DIR3 al receptor después y se firma.
                if (ticketBaiPdf != null)
                {
                    // Read is called directly only to take the seller for this store's emisor; the
                    // import into the form happens separately below.
                    TicketBaiImport.Result imported = TicketBaiImport.Read(ticketBaiPdf);
                    // A separate store in a ticketbai subfolder keeps the seller from the PDF from
                    // replacing the emisor of the main run.
                    Store tbStore = new Store(Path.Combine(data, "ticketbai"));
                    tbStore.SaveEmisor(new EmisorData { Seller = imported.Invoice.Seller, Bank = SelfTest.TestEmisor().Bank });
                    using (MainForm tb = new MainForm(tbStore) { ConfirmClose = false, Welcome = false })
                    {
                        // Show, not Capture: the form must be on screen before the import, and the
                        // capture comes after the DIR3 step.
                        Show(tb, 900);
                        // On failure this returns null and leaves the cause in LastError.
                        TicketBaiImport.Result loaded = tb.ImportTicketBai(ticketBaiPdf, false);
                        check("TicketBAI importada: " + (loaded == null ? tb.LastError : Path.GetFileName(ticketBaiPdf)), loaded != null);
                        if (loaded != null)
                        {
                            // El DIR3, después: un organismo inventado.
                            tb.ApplyDir3(new Dir3Relation { OgCode = "L01999991", OgName = "Prueba OG", UtCode = "L01999992", UtName = "Prueba UT", OcCode = "L01999993", OcName = "Prueba OC" });
                            Capture(tb, 3300, Path.Combine(folder, "8-importada-ticketbai.png"), output);
                            string factura = tb.SignAndSave(SignCheck.TestCertificate(), Path.Combine(data, "ticketbai-facturas"), false);
                            check("TicketBAI firmada: " + (factura ?? tb.LastError ?? tb.ValidationSummary), factura != null);
                            if (factura != null)
                            {
                                XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
                                doc.Load(factura);
                                // PdfTotal is formatted with the invariant culture and two
                                // decimals, so 1234.5 becomes "1234.50" and compares directly with
                                // the point-decimal total in the XML.
                                check(string.Format("Mismo total que el PDF ({0:0.00})", loaded.PdfTotal), doc.SelectSingleNode("//InvoiceTotals/InvoiceTotal")?.InnerText
                                    == loaded.PdfTotal.ToString("0.00", CultureInfo.InvariantCulture));
                                // The checks expect the signed file to be named after the invoice
                                // number, so the name without extension must match the number read
                                // from the PDF.
                                check("Mismo número que en TicketBAI", Path.GetFileNameWithoutExtension(factura) == loaded.Invoice.FullNumber);
                                check("Firma y XSD válidos", XadesSigner.Verify(doc) == null && FacturaeSchema.Validate(doc).Count == 0);
                            }
                        }
                    }
                }

                // With oldInvoices null the loop runs over an empty array; otherwise it opens each
                // .xsig directly in that folder, not in its subfolders.
                foreach (string file in oldInvoices == null ? new string[0] : Directory.GetFiles(oldInvoices, "*.xsig"))
                {
                    string name = Path.GetFileName(file);
                    // The write time is read before opening, so the check afterwards can tell
                    // whether merely reopening touched the file.
                    DateTime before = File.GetLastWriteTimeUtc(file);
                    List<string> restoredOld = form.LoadSignedInvoice(file, false);
                    // A non-empty list still passes; its items are only printed as data the form
                    // did not use.
                    check(name + ": se abre" + (restoredOld != null && restoredOld.Count > 0
                        ? " (avisa de datos no usados: " + string.Join(", ", restoredOld) + ")" : ""), restoredOld != null);
                    check(name + ": archivo original sin tocar", File.GetLastWriteTimeUtc(file) == before);
                }
            }
            finally
            {
                if (form != null) form.Dispose();
            }
        }
        finally
        {
            // Removes the temp data folder recursively, together with every invoice signed during
            // the run.
            Directory.Delete(data, true);
        }
        output.WriteLine(failed == 0 ? "Todo correcto" : string.Format("{0} fallos", failed));
        // 0 for no failures and 1 otherwise, suitable as a process exit code.
        return failed == 0 ? 0 : 1;
    }

    /// <summary>
    /// Las capturas de la presentación, con datos de ejemplo, en una carpeta temporal que se borra al terminar.
    /// </summary>
    public static int Presentation(string folder, TextWriter output)
    {
        Application.EnableVisualStyles();
        Directory.CreateDirectory(folder);
        string data = Path.Combine(Path.GetTempPath(), "FacturaeZen-capturas-" + Guid.NewGuid().ToString("N"));
        try
        {
            Store store = new Store(data);
            using (EmisorForm bienvenida = new EmisorForm(store, null, true))
                Capture(bienvenida, 1460, Path.Combine(folder, "1-bienvenida.png"), output);

            // The same emisor and first client as in Run, so the form opens already filled with
            // the seller and client data.
            store.SaveEmisor(SelfTest.TestEmisor());
            store.SaveClient(Villaejemplo());
            // One issued invoice is put in the register with the current year in its series,
            // written as the year followed by "-", and number 006.
            store.AddInvoice(new IssuedInvoice { FullNumber = string.Format("{0}-006", DateTime.Today.Year),
                Series = string.Format("{0}-", DateTime.Today.Year), Number = "006", Date = DateTime.Today.ToString("yyyy-MM-dd") });

            MainForm form = new MainForm(store) { ConfirmClose = false, Welcome = false };
            try
            {
                Show(form, 900);
                // Index 0 is Villaejemplo because it is the only client saved in this store.
                form.ClientList.SelectedIndex = 0; // Villaejemplo
                form.Lines[0].Description.Text = "Mantenimiento anual de la aplicación de gestión municipal";
                form.Lines[0].Price.Text = "1250";
                form.Lines[0].FileReference.Text = "EXP-2026/0042";
                LineEditor second = form.AddLine();
                second.Description.Text = "Formación al personal (horas)";
                second.Quantity.Text = "6";
                second.Price.Text = "45";
                Capture(form, 3300, Path.Combine(folder, "2-factura.png"), output);

                // Los errores: el formulario vacío y una línea con el precio mal escrito.
                form.ClearForTest();
                // ClearForTest empties the form, and a single line with a point in its price gives
                // the errors this capture should show.
                form.Lines[0].Description.Text = "Servicio";
                form.Lines[0].Price.Text = "1.500";
                // The return value is ignored: the call only makes the form show its error marks
                // for the capture that follows.
                form.SignAndSave(SignCheck.TestCertificate(), data, false);
                Capture(form, 3300, Path.Combine(folder, "3-errores.png"), output);

                // Returns 0 whenever no exception is thrown, because nothing in this method is
                // checked.
                return 0;
            }
            finally
            {
                if (form != null) form.Dispose();
            }
        }
        finally
        {
            // Existence is tested first so that a failure before the folder was created does not
            // throw again inside the finally block.
            if (Directory.Exists(data)) Directory.Delete(data, true);
        }
    }

    /// <summary>
    /// Builds the municipal client with centres in roles 02, 03 and 01. Only the role 03 centre has
    /// its own address, which Run then looks for in the XML.
    /// </summary>
    static Party Villaejemplo()
    {
        return new Party
        {
            Nif = "P9999999G", CorporateName = "AYUNTAMIENTO DE VILLAEJEMPLO",
            Address = new Address { Street = "PLAZA MAYOR 1", PostCode = "28046", Town = "MADRID", Province = "MADRID" },
            Centres =
            {
                new Centre { Role = "02", Code = "L01999991", Name = "AYUNTAMIENTO DE VILLAEJEMPLO" },
                new Centre { Role = "03", Code = "GE0000163", Name = "U.T. CONTRATACION", Address = new Address { Street = "CALLE DEL CENTRO 7", PostCode = "28046", Town = "MADRID", Province = "MADRID" } },
                new Centre { Role = "01", Code = "GE0000164", Name = "AYUNTAMIENTO DE VILLAEJEMPLO" }
            }
        };
    }
    /// <summary>
    /// Builds the university client with four centres, each named by its own code, including role
    /// 04 with code 9999, which Run expects to reach both the form and the XML.
    /// </summary>
    static Party Universidad()
    {
        return new Party
        {
            Nif = "Q9999998I", CorporateName = "UNIVERSIDAD DE EJEMPLO",
            Address = new Address { Street = "Campus s/n", PostCode = "48999", Town = "Villaejemplo", Province = "Bizkaia" },
            Centres =
            {
                new Centre { Role = "02", Code = "U09999001", Name = "U09999001" },
                new Centre { Role = "03", Code = "U09999215", Name = "U09999215" },
                new Centre { Role = "01", Code = "U09999279", Name = "U09999279" },
                new Centre { Role = "04", Code = "9999", Name = "9999" }
            }
        };
    }

    /// <summary>
    /// Shows a form outside the visible desktop and off the taskbar, so it is laid out and painted
    /// without appearing to the user.
    /// </summary>
    static void Show(Form f, int height)
    {
        f.StartPosition = FormStartPosition.Manual;
        f.ShowInTaskbar = false;
        // -30000 on both axes puts the window outside any normal screen area.
        f.Location = new Point(-30000, -30000);
        f.Height = height;
        f.Show();
        // DoEvents handles the pending layout and paint messages before the caller reads or types
        // into controls.
        Application.DoEvents();
    }

    /// <summary>
    /// Saves a PNG of the form at the given height, showing it first if needed. The height is set
    /// again every time because Run captures the same form at several heights.
    /// </summary>
    static void Capture(Form f, int height, string path, TextWriter output)
    {
        if (!f.Visible) Show(f, height);
        f.Height = height;
        Application.DoEvents();
        MainForm main = f as MainForm;
        // For a MainForm taller than 1000 pixels only its Content control is drawn; shorter forms
        // and other forms are drawn whole. For example, the main form at 900 is captured whole,
        // while at 2700 only main.Content is captured.
        Control target = main != null && height > 1000 ? main.Content : f;
        using (Bitmap bitmap = new Bitmap(target.Width, target.Height))
        {
            // DrawToBitmap has the control paint itself into the bitmap, which works while the
            // window sits off screen, where copying pixels from the screen would not.
            target.DrawToBitmap(bitmap, new Rectangle(Point.Empty, target.Size));
            bitmap.Save(path);
            output.WriteLine("Imagen: " + Path.GetFileName(path));
        }
    }
}
}
