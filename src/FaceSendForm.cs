/*
 * Shows one Facturae file and sends it to FACe's test or real environment, then records the
 * returned registry in the Store. The constructor parses the file and looks up the certificate
 * that signed it. It also looks for an earlier real registration of the same path. From these it
 * sets the status text, whether Enviar is enabled and whether Real can be chosen. SendAsync
 * validates the notice email and runs FaceClient.Send on a worker thread. Back on the UI thread,
 * it marks the invoice as sent and reports the result or the kind of failure.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;

namespace FacturaeZen;

/// <summary>
/// Sends one signed invoice to FACe with the certificate that signed it, and records FACe's
/// registry in the store.
/// </summary>
sealed class FaceSendForm : Form
{
    readonly Store _store;
    /// <summary>
    /// The file as given; it is used to load the invoice, to match earlier records in the store and
    /// to send.
    /// </summary>
    readonly string _path;
    readonly FormKit _kit = new();
    readonly Panel _page;
    readonly Label _summary = FormKit.CreateSummary();
    readonly RadioButton _test, _real;
    readonly TextBox _email;
    /// <summary>
    /// The single feedback line, rewritten by SetStatus for read errors, certificate problems,
    /// progress and the send result.
    /// </summary>
    readonly Label _status = new()
    {
        AutoSize = true, MaximumSize = new Size(640, 0), Padding = new Padding(10, 6, 10, 6),
        Margin = new Padding(0, 16, 0, 4),
    };
    readonly Button _send = new() { Text = "Enviar", AutoSize = true, Padding = new Padding(12, 2, 12, 2) };
    readonly Button _close = new() { Text = "Cerrar", AutoSize = true, Padding = new Padding(12, 2, 12, 2), DialogResult = DialogResult.Cancel };
    // Null when the invoice cannot be read or its certificate is not on this computer.
    readonly X509Certificate2? _cert;

    public FaceSendForm(Store store, string path)
    {
        _store = store;
        _path = path;
        Text = "Facturae Zen – Enviar a FACe";
        Icon = FormKit.AppIcon;
        Font = FormKit.NormalFont;
        BackColor = Color.White;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(780, 600);
        MinimumSize = new Size(700, 400);
        ShowInTaskbar = false;
        MinimizeBox = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        SuspendLayout();

        _kit.Section("Factura", path);
        // Whitespace is kept so the loaded text is exactly the file's, and both the summary and
        // the signing certificate are read from it.
        var doc = new XmlDocument { PreserveWhitespace = true };
        Invoice? invoice = null;
        string? readError = null;
        // Any of the listed exceptions, from loading or from FacturaeReader, leaves invoice null
        // and its message in readError; other exceptions are not caught.
        try
        {
            doc.Load(path);
            invoice = FacturaeReader.Read(doc);
        }
        catch (Exception e) when (e is XmlException or FormatException or NullReferenceException
                      or IOException or UnauthorizedAccessException)
        {
            readError = "No se pudo leer la factura (no parece un archivo Facturae): " + e.Message;
        }
        if (invoice != null)
        {
            Party buyer = invoice.Buyer;
            // These summary rows appear only when the invoice could be read.
            _kit.Info("Número", invoice.FullNumber);
            _kit.Info("Fecha", invoice.IssueDate.ToString("dd/MM/yyyy"));
            _kit.Info("Receptor", Store.DisplayName(buyer) + "  ·  NIF " + buyer.Nif);
            // One line for each of the buyer's DIR3 centres: role name, code and name.
            _kit.Info("Centros DIR3", string.Join("\n",
                buyer.Centres.Select(c => $"{Centre.RoleName(c.Role)}: {c.Code} – {c.Name}")));
            _kit.Info("Total", Amounts.Money(invoice.Total));
        }

        _kit.Section("Envío", "Pruebe primero en el entorno de pruebas: lo que se envía al real queda registrado.");
        // Pruebas is checked by default, so a send reaches the real FACe only after Real has been
        // picked.
        _test = new RadioButton { Text = "Pruebas (entorno de pruebas de FACe)", AutoSize = true, Checked = true };
        _real = new RadioButton { Text = "Real", AutoSize = true, Margin = new Padding(16, 3, 3, 3) };
        var environment = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        environment.Controls.AddRange(new Control[] { _test, _real });
        _kit.Field("Entorno", environment);
        // Prefilled with the emisor's contact email; an edited value is used for this send only
        // and is never written back to the store.
        _email = _kit.Text("Correo para los avisos *", store.Emisor.Seller.Contact.Email, 60, FormKit.InputWidth);
        _kit.Note(new Label
        {
            AutoSize = true, ForeColor = Color.DimGray, Font = FormKit.SmallFont, MaximumSize = new Size(400, 0),
            Text = "FACe escribe a este correo cuando cambia el estado de la factura.",
        });
        _kit.Span(_status);

        // With an unreadable file _cert is never assigned, so it stays null and CanSend is false.
        if (invoice == null)
            SetStatus(readError!, FormKit.ErrorColor);
        else
        {
            // The certificate is looked up from the signature in doc. When it is null,
            // SignerSubject below tells an unsigned file apart from a certificate missing from
            // this computer.
            try { _cert = FaceClient.SigningCertificate(doc); }
            // Mono throws when its certificate store folder does not exist yet: nothing is there.
            catch (CryptographicException) { _cert = null; }
            // Matches by file path, ignoring case, and only records sent to the real environment;
            // earlier test sends never block anything.
            IssuedInvoice? real = store.Invoices.LastOrDefault(i =>
                string.Equals(i.File, path, StringComparison.OrdinalIgnoreCase) && i.FaceEnvironment == "real");
            if (_cert == null)
                SetStatus(SignerSubject(doc) is { } subject
                    ? $"El certificado con el que se firmó la factura ({subject}) no está en este ordenador: " +
                      "no se puede enviar desde aquí."
                    : "La factura no está firmada: no se puede enviar.", FormKit.ErrorColor);
            else if (real != null)
            {
                // Sending it to the real FACe again would register it twice.
                _real.Enabled = false;
                // Pruebas is still checked from its default, so only a test send remains possible.
                SetStatus($"Ya está registrada en FACe con el número {real.FaceRegistry} el {real.FaceDate}. " +
                    "Solo se puede volver a enviar al entorno de pruebas.", Color.Black, FormKit.NoticeBack);
            }
            else
                SetStatus("Se enviará con el certificado con el que se firmó: " + _cert.GetNameInfo(X509NameType.SimpleName, false), Color.DimGray);
        }
        // Enviar is enabled whenever the certificate was found, even after a real registration,
        // because the test environment stays available.
        _send.Enabled = CanSend;

        _page = _kit.CreatePage(_summary);
        // An async lambda on a WinForms event resumes on the UI thread after its await, so
        // SendAsync can update controls once the worker finishes.
        _send.Click += async (_, _) => await SendAsync();
        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true,
            Padding = new Padding(16, 8, 16, 8), BackColor = Color.FromArgb(245, 245, 245),
        };
        // RightToLeft: Cerrar, added first, ends up rightmost.
        footer.Controls.AddRange(new Control[] { _close, _send });
        // The page before the footer: docking lays out the last-added control first.
        Controls.Add(_page);
        Controls.Add(footer);
        // Enter sends only when sending is possible; otherwise it closes.
        AcceptButton = CanSend ? _send : _close;
        CancelButton = _close;
        ResumeLayout(performLayout: true);
    }

    /// <summary>The subject's name in the signature's certificate, or null when there is none.</summary>
    static string? SignerSubject(XmlDocument doc)
    {
        // A malformed signature can make reading the certificate fail. That counts as no subject,
        // which the caller reports as an unsigned invoice.
        try { return FaceClient.SignerCertificate(doc)?.GetNameInfo(X509NameType.SimpleName, false); }
        catch (Exception e) when (e is FormatException or CryptographicException) { return null; }
    }

    /// <summary>
    /// Every call sets all three properties, so a status never keeps the colours of the one before;
    /// the background falls back to white.
    /// </summary>
    void SetStatus(string text, Color color, Color? back = null)
    {
        _status.Text = text;
        _status.ForeColor = color;
        _status.BackColor = back ?? Color.White;
    }

    /// <summary>The Enviar action.</summary>
    internal async Task SendAsync()
    {
        // Guards direct calls too: without a certificate nothing happens.
        if (!CanSend) return;
        // Only the email is checked here; the file, certificate and environment were settled in
        // the constructor.
        var checks = new List<(Control, string?)> { (_email, Validation.Required(_email.Text) ?? Validation.Email(_email.Text)) };
        if (!_kit.Validate(_summary, _page, checks)) return;
        // Read on the UI thread, because the worker must not touch controls.
        string path = _path, email = _email.Text.Trim(), environment = _real.Checked ? "real" : "pruebas";
        // Cannot be null here, because CanSend was checked above.
        X509Certificate2 cert = _cert!;
        // Both buttons stay off during the send, so it cannot start twice and the dialog cannot be
        // closed midway; the finally block turns them back on.
        _send.Enabled = _close.Enabled = false;
        SetStatus("Enviando a FACe…", Color.DimGray);
        Cursor = Cursors.WaitCursor;
        bool sent = false;
        try
        {
            FaceReceipt receipt = await Task.Run(() => FaceClient.Send(path, cert, email, environment));
            // Recorded only once FACe answers with a receipt; a real send recorded here is what
            // later disables Real for this file.
            _store.MarkSent(path, receipt, environment);
            sent = true;
            // When the receipt carries no date, the local time of this moment is shown instead.
            SetStatus($"Registrada en FACe ({environment}): número {receipt.Registry}, " +
                (receipt.Date ?? DateTime.Now).ToString("dd/MM/yyyy HH:mm") + ".", FormKit.TitleColor, FormKit.NoticeBack);
        }
        // First: WebException is an InvalidOperationException too.
        catch (Exception e) when (e is WebException or IOException)
        {
            SetStatus("No se pudo conectar con FACe. Compruebe la conexión a Internet e inténtelo de nuevo. (" +
                e.Message + ")", FormKit.ErrorColor);
        }
        catch (InvalidOperationException e)
        {
            // Every InvalidOperationException that is not a WebException lands here and is shown
            // as a refusal by FACe.
            SetStatus("FACe no ha aceptado la factura: " + e.Message, FormKit.ErrorColor);
        }
        catch (CryptographicException e)
        {
            SetStatus("No se pudo usar el certificado: " + e.Message, FormKit.ErrorColor);
        }
        finally
        {
            Cursor = Cursors.Default;
            // Once registered there is nothing left to send from here.
            _send.Enabled = !sent;
            // Cerrar is always re-enabled, whatever happened.
            _close.Enabled = true;
        }
    }

    // Exposed for tests.
    internal bool CanSend => _cert != null;
    internal string StatusText => _status.Text;
}
