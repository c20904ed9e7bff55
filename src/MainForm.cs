/*
 * Builds the main window where one Facturae 3.2.1 invoice is written, signed and saved, and runs
 * every step from the first keystroke to the written .xsig file. The constructor lays out the
 * sections through a FormKit, wires control events to handlers, and then fills the emisor summary,
 * client list and file settings from the Store. Typed values are read back into Invoice, Party and
 * BankAccount objects. SignAndSave validates them, builds the XML, checks it against the schema,
 * signs it, verifies the signature, writes the file and records it in the Store. The same form is
 * reused afterwards: ResetForNextInvoice empties it, while OpenSigned and ImportTicketBai fill it
 * through FillForm and mark it with SetEditing or SetImported, which set the title, the banner and
 * the dirty check.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace FacturaeZen;

sealed partial class MainForm : Form
{
    /// <summary>
    /// Source and sink of everything persistent: emisor data, saved clients, issued invoices,
    /// settings and the proposed next number.
    /// </summary>
    readonly Store _store;
    /// <summary>
    /// Collects every section, field and row built in the constructor; its rows are what validation
    /// can point at.
    /// </summary>
    readonly FormKit _kit = new(nested: false);
    /// <summary>
    /// The scrollable body created from _kit once all sections exist; validation and
    /// ResetForNextInvoice scroll it back to the top.
    /// </summary>
    readonly Panel _page;
    /// <summary>
    /// Validation summary shown at the top of the page; ValidationSummary exposes its text only
    /// while it is visible.
    /// </summary>
    readonly Label _summary = FormKit.CreateSummary();

    /// <summary>
    /// Set through _kit.Text in the constructor; readonly fields like this can only be assigned
    /// there, so every control is built before layout resumes.
    /// </summary>
    readonly TextBox _number;
    readonly DateTimePicker _date;
    readonly DateTimePicker _operationDate;
    /// <summary>
    /// Shown only while there are no stored invoices and the form is neither editing nor imported
    /// (see UpdateNumberNotice), because then there is no number to propose from.
    /// </summary>
    readonly Label _firstNumberNote = new()
    {
        AutoSize = true,
        ForeColor = Color.DimGray,
        Font = FormKit.SmallFont,
        MaximumSize = new Size(520, 0),
        Margin = new Padding(0, 0, 0, 6),
        Text = "Primera factura: escriba el número con el formato que prefiera " +
            "(por ejemplo 2026-001, F-1 o 1). A partir de ahí se propondrá el " +
            "siguiente; si el número lleva el año, vuelve a empezar en 1 cada año.",
    };
    /// <summary>
    /// Holds the warnings built in UpdateNumberNotice and is hidden when there are none.
    /// </summary>
    readonly Label _numberNotice = new()
    {
        AutoSize = true,
        Visible = false,
        BackColor = FormKit.NoticeBack,
        Padding = new Padding(8, 4, 8, 4),
        MaximumSize = new Size(520, 0),
        Margin = new Padding(0, 0, 0, 6),
    };
    /// <summary>
    /// The last number the Store proposed. ProposeNumber compares the box with it to tell an
    /// untouched proposal from a number the user typed.
    /// </summary>
    string _proposedNumber;
    // Set while this is an invoice signed in a previous session and being
    // corrected: the file it was opened from, and the number it had then.
    // A new invoice — the normal case — leaves this empty.
    (string Path, string FullNumber)? _editing;
    /// <summary>
    /// Shared by the correction mode and the TicketBAI import mode: SetEditing and SetImported each
    /// write their own text into it.
    /// </summary>
    readonly Label _editBanner = new()
    {
        AutoSize = true,
        Visible = false,
        BackColor = FormKit.NoticeBack,
        Padding = new Padding(10, 6, 10, 6),
        MaximumSize = new Size(700, 0),
        Margin = new Padding(0, 0, 0, 4),
    };
    /// <summary>
    /// Its text is rewritten by SetEditing and SetImported; clicking it asks before discarding and
    /// then resets the form.
    /// </summary>
    readonly LinkLabel _cancelEdit = new()
    {
        Text = "Dejarla sin cambios y empezar una factura nueva",
        AutoSize = true,
        Visible = false,
        Margin = new Padding(0, 0, 0, 8),
    };

    // The emisor's cuenta de abono. Each invoice may use another account;
    // these fields hold the one on the current invoice and are saved with it.
    readonly TextBox _iban, _bic,
        _bankStreet, _bankPostCode, _bankTown, _bankProvince;

    // Client list.
    readonly ComboBox _clients;
    /// <summary>
    /// Shown in place of an empty, disabled client list; RefreshClients toggles both.
    /// </summary>
    readonly Label _noClients;

    // Receptor.
    readonly RadioButton _juridica, _fisica;
    /// <summary>
    /// Name fields for both entity types exist side by side; UpdateEntityType shows one group and
    /// hides the other, and BuildReceptor reads only the group matching the radio button.
    /// </summary>
    readonly TextBox _nif, _corporateName, _tradeName, _name,
        _firstSurname, _secondSurname, _street, _postCode, _town, _province;
    /// <summary>
    /// One entry per DIR3 role from Centre.XmlOrder. The row panel is the control validation marks,
    /// and the two boxes hold code and name.
    /// </summary>
    readonly Dictionary<string, (FlowLayoutPanel Row, TextBox Code, TextBox Name)> _centres = new();
    /// <summary>
    /// The saved client last loaded into the receptor fields, or null after ClearReceptor.
    /// BuildReceptor uses it to keep the address of a DIR3 centre whose code was not changed.
    /// </summary>
    Party? _loadedClient;

    // Emisor summary.
    readonly Label _emisorSummary = Summary();
    /// <summary>
    /// Its text switches between filling in and editing, depending on whether the Store already has
    /// emisor data.
    /// </summary>
    readonly Button _editEmisor = new() { AutoSize = true, Padding = new Padding(8, 2, 8, 2) };
    /// <summary>
    /// Visible only while the form's account differs from the habitual one; SignAndSave saves the
    /// account as habitual only when this is checked.
    /// </summary>
    readonly CheckBox _rememberBank = new()
    {
        Text = "Guardar como cuenta habitual (para las próximas facturas)",
        AutoSize = true,
    };
    /// <summary>
    /// Shown, together with _useHabitualBank and _rememberBank, whenever BankDiffers is true.
    /// </summary>
    readonly Label _bankNotice = new()
    {
        AutoSize = true,
        Visible = false,
        BackColor = FormKit.NoticeBack,
        Padding = new Padding(8, 4, 8, 4),
        Margin = new Padding(0, 0, 0, 2),
    };
    /// <summary>
    /// Reloads the emisor's habitual account into the six bank boxes, which hides the notice again
    /// through UpdateBankNotice.
    /// </summary>
    readonly LinkLabel _useHabitualBank = new()
    {
        Text = "Usar la cuenta habitual",
        AutoSize = true,
        Visible = false,
        Margin = new Padding(0, 0, 0, 8),
    };

    // Line items.
    readonly FlowLayoutPanel _lines = new()
    {
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoSize = true,
        Margin = Padding.Empty,
    };
    /// <summary>
    /// Read-only totals refreshed by UpdateTotals; they show a dash while any line cannot be read.
    /// </summary>
    readonly Label _totalBase = Amount();
    readonly Label _totalTax = Amount();
    readonly Label _totalInvoice = Amount(big: true);

    // File output.
    readonly Label _footerTotal = new()
    {
        AutoSize = true,
        Font = new Font("Segoe UI Semibold", 12f),
        Padding = new Padding(0, 8, 0, 0),
    };
    /// <summary>
    /// The signing certificate chosen so far. It is looked up by stored thumbprint when the window
    /// is shown and replaced by ChooseCertificate.
    /// </summary>
    X509Certificate2? _cert;
    readonly Label _certificate = new()
    {
        AutoSize = true,
        Padding = new Padding(0, 4, 0, 4),
        MaximumSize = new Size(520, 0),
    };
    readonly Label _folder = new()
    {
        AutoSize = true,
        Padding = new Padding(0, 4, 0, 4),
        MaximumSize = new Size(520, 0),
    };

    // Whether the emisor dialog may open by itself on load when there is
    // no emisor data yet.
    internal bool Welcome { get; set; } = true;
    /// <summary>
    /// When false, closing the window skips the discard question.
    /// </summary>
    internal bool ConfirmClose { get; set; } = true;

    // A form field is "dirty" only when the user has actually entered
    // something. Browsing a .xsig to read or forward it must not count.
    bool _imported;  // The form holds data read from ANOTHER program's PDF.

    /// <summary>
    /// True as soon as the form is a correction or an import, or the receptor NIF has text, or any
    /// line is not empty. Other receptor fields and the bank boxes do not count on their own.
    /// </summary>
    bool IsDirty =>
        _editing != null || _imported || _nif.Text.Trim().Length > 0 ||
        Lines.Any(l => !l.IsEmpty);

    /// <summary>
    /// The order inside matters: the font and scaling are set first, all sections are added with
    /// layout suspended, and data is read from the Store only after layout resumes.
    /// </summary>
    public MainForm(Store store)
    {
        _store = store;
        Text = "Facturae Zen – Nueva factura";
        Icon = FormKit.AppIcon;
        // Font and AutoScaleMode are set before any control is built.
        Font = FormKit.NormalFont;
        BackColor = Color.White;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(940, 900);
        MinimumSize = new Size(760, 500);
        AutoScaleMode = AutoScaleMode.Dpi;
        // Layout is suspended while hundreds of controls are added and resumed once, with a full
        // layout, after the body and footer are in place.
        SuspendLayout();

        _kit.Section("Factura", "Los campos con * son obligatorios.");
        _kit.Span(_editBanner);
        _kit.Span(_cancelEdit);
        // ConfirmDiscard returns true without asking when nothing is dirty, so a clean form is
        // reset straight away.
        _cancelEdit.LinkClicked += (_, _) => { if (ConfirmDiscard()) ResetForNextInvoice(); };
        var open = new Button
        {
            Text = "Abrir una factura firmada para modificarla…",
            AutoSize = true,
            Padding = new Padding(8, 2, 8, 2),
            Margin = new Padding(0, 0, 0, 10),
        };
        open.Click += (_, _) => OpenSigned();
        var importTicketBai = new Button
        {
            Text = "Importar una factura TicketBAI (PDF)…",
            AutoSize = true,
            Padding = new Padding(8, 2, 8, 2),
            Margin = new Padding(12, 0, 0, 10),
        };
        importTicketBai.Click += (_, _) => ImportTicketBai();
        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        var sendToFace = new Button
        {
            Text = "Enviar una factura a FACe…",
            AutoSize = true,
            Padding = new Padding(8, 2, 8, 2),
            Margin = new Padding(12, 0, 0, 10),
        };
        sendToFace.Click += (_, _) => ChooseAndSendToFace();
        buttons.Controls.AddRange(new Control[] { open, importTicketBai, sendToFace });
        _kit.Span(buttons);
        // The first proposal uses today's date, which is also the date picker's starting value, so
        // the number and the date agree from the start.
        _proposedNumber = store.ProposedNumber(DateTime.Today);
        _number = _kit.Text("Número de factura *", _proposedNumber, 40, 220, "p. ej. 2026-001");
        _kit.Note(_firstNumberNote);
        _kit.Note(_numberNotice);
        _date = new DateTimePicker
        {
            Format = DateTimePickerFormat.Custom,
            CustomFormat = "dd/MM/yyyy",
            Width = 140,
        };
        _kit.Field("Fecha de factura *", _date);
        // Operation date: usually the same as the invoice date.
        _operationDate = new DateTimePicker
        {
            Format = DateTimePickerFormat.Custom,
            CustomFormat = "dd/MM/yyyy",
            Width = 160,
            ShowCheckBox = true,
            Checked = false,
        };
        _kit.Field("Fecha de operación", _operationDate);
        _kit.Note(new Label
        {
            AutoSize = true,
            ForeColor = Color.DimGray,
            Font = FormKit.SmallFont,
            Margin = new Padding(0, 0, 0, 6),
            Text = "Solo si el servicio o la entrega fue en otra fecha " +
                "(marque la casilla).",
        });
        // Every keystroke in the number box rechecks for a duplicate number and for a year
        // mismatch.
        _number.TextChanged += (_, _) => UpdateNumberNotice();
        // A new date may belong to another year's series, so a fresh number is proposed before the
        // notice is rebuilt against both values.
        _date.ValueChanged += (_, _) => { ProposeNumber(); UpdateNumberNotice(); };

        _kit.Section("Emisor de factura",
            null);
        _editEmisor.Click += (_, _) => EditEmisor();
        _kit.Span(_emisorSummary);
        _kit.Span(_editEmisor);

        _kit.Section("Receptor de factura", null);
        _clients = new ComboBox
        {
            Width = FormKit.InputWidth,
            DropDownStyle = ComboBoxStyle.DropDown,
            AutoCompleteMode = AutoCompleteMode.SuggestAppend,
            AutoCompleteSource = AutoCompleteSource.ListItems,
        };
        // The combo's items are built in the same order as _store.Clients (see RefreshClients), so
        // the selected index is also the client's index. Typed text that matches no item leaves
        // the index at -1 and loads nothing.
        _clients.SelectedIndexChanged += (_, _) =>
        {
            if (_clients.SelectedIndex >= 0 && _clients.SelectedIndex < _store.Clients.Count)
                LoadClient(_store.Clients[_clients.SelectedIndex]);
        };
        _kit.Field("Cliente anterior", _clients);
        _noClients = new()
        {
            AutoSize = true,
            ForeColor = Color.DimGray,
            Font = FormKit.SmallFont,
            MaximumSize = new Size(520, 0),
            Text = "Todavía no hay clientes guardados: cada receptor se guarda al firmar " +
                "su factura. Si tiene facturas .xsig de otra aplicación, puede importar " +
                "sus clientes.",
        };
        _kit.Note(_noClients);
        var importClients = new LinkLabel
        {
            Text = "Importar clientes de facturas antiguas (.xsig)…",
            AutoSize = true,
            Margin = new Padding(0, 2, 0, 2),
        };
        importClients.LinkClicked += (_, _) => ImportClients();
        _kit.Note(importClients);
        var addClient = new LinkLabel
        {
            Text = "Nuevo cliente (vaciar los datos del receptor)",
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 8),
        };
        addClient.LinkClicked += (_, _) => ClearReceptor();
        _kit.Note(addClient);

        // Persona jurídica starts checked, which matches the initial UpdateEntityType call further
        // down.
        _juridica = new RadioButton { Text = "Persona jurídica", AutoSize = true, Checked = true };
        _fisica = new RadioButton { Text = "Persona física", AutoSize = true, Margin = new Padding(16, 3, 3, 3) };
        var type = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        type.Controls.AddRange(new Control[] { _juridica, _fisica });
        _kit.Field("Tipo de entidad", type);
        // A single handler on _juridica covers both buttons, because checking either one changes
        // its Checked state.
        _juridica.CheckedChanged += (_, _) => UpdateEntityType();
        _kit.Info("Tipo de residencia", "Residente");

        _nif = _kit.Text("Identificador fiscal (NIF) *", "", 30, 200);
        _corporateName = _kit.Text("Razón social *", "", 80, FormKit.InputWidth);
        _tradeName = _kit.Text("Nombre comercial", "", 40, FormKit.InputWidth);
        _name = _kit.Text("Nombre *", "", 40, FormKit.InputWidth);
        _firstSurname = _kit.Text("Primer apellido *", "", 40, FormKit.InputWidth);
        _secondSurname = _kit.Text("Segundo apellido", "", 40, FormKit.InputWidth);
        _street = _kit.Text("Dirección *", "", 80, FormKit.InputWidth);
        _postCode = _kit.Text("Código postal *", "", 5, 90);
        _town = _kit.Text("Población *", "", 50, FormKit.InputWidth);
        _province = _kit.Text("Provincia *", "", 20, 220);
        _kit.Info("País", "España");

        _kit.Span(new Label
        {
            Text = "Centros DIR3 (código y nombre, como figuran en FACe)",
            AutoSize = true,
            Font = FormKit.BoldFont,
            Margin = new Padding(0, 12, 0, 4),
        });
        var lookup = new Button
        {
            Text = "Buscar códigos DIR3 en FACe por el nombre del cliente…",
            AutoSize = true,
            Padding = new Padding(8, 2, 8, 2),
            Margin = new Padding(0, 0, 0, 8),
        };
        lookup.Click += (_, _) => SearchDir3();
        _kit.Span(lookup);
        // The rows are added in Centre.XmlOrder, the same order BuildReceptor and ValidateForm
        // walk.
        foreach (string role in Centre.XmlOrder) AddCentreRow(role);
        // Hides the persona física name rows to match the default radio button before the form is
        // first shown.
        UpdateEntityType();

        _kit.Section("Detalle de factura", "IVA 21 % en todas las líneas.");
        _kit.Span(_lines);
        var addLine = new Button
        {
            Text = "+ Añadir línea",
            AutoSize = true,
            Padding = new Padding(8, 2, 8, 2),
            Margin = new Padding(0, 0, 0, 12),
        };
        addLine.Click += (_, _) => AddLine();
        _kit.Span(addLine);
        _kit.Field("Base imponible", _totalBase);
        _kit.Field("IVA 21 %", _totalTax);
        _kit.Field("Total factura", _totalInvoice);

        // An invoice starts with one empty line; RenumberLines keeps it from being removed while
        // it is the only one.
        AddLine();

        _kit.Section("Datos de pago – Cuenta de abono",
            "Cuenta donde se paga esta factura (transferencia). " +
            "Vencimiento: la fecha de la factura.");
        _kit.Span(_bankNotice);
        _kit.Span(_useHabitualBank);
        // Reads _store.Emisor.Bank at click time, so a habitual account changed in the emisor
        // dialog is the one loaded.
        _useHabitualBank.LinkClicked += (_, _) => LoadBank(_store.Emisor.Bank);
        _iban = _kit.Text("Código IBAN *", "", 42, 320);
        _bic = _kit.Text("Código SWIFT (BIC) *", "", 11, 160);
        _bankStreet = _kit.Text("Dirección del banco *", "", 80, FormKit.InputWidth);
        _bankPostCode = _kit.Text("Código postal del banco *", "", 5, 90);
        _bankTown = _kit.Text("Población del banco *", "", 50, FormKit.InputWidth);
        _bankProvince = _kit.Text("Provincia del banco *", "", 20, 220);
        _kit.Info("País", "España");
        _kit.Note(_rememberBank);
        foreach (var box in new[] { _iban, _bic, _bankStreet, _bankPostCode, _bankTown, _bankProvince })
            box.TextChanged += (_, _) => UpdateBankNotice();
        // Runs after the TextChanged handlers are attached, so the bank notice is evaluated here
        // as well.
        LoadBank(store.Emisor.Bank);

        _kit.Section("Firma y archivo", null);
        // Wrapped in a lambda because ChooseCertificate returns a bool and WithButton takes an
        // Action.
        _kit.Field("Certificado de firma", WithButton(_certificate, "Elegir…", () => ChooseCertificate()));
        _kit.Field("Carpeta de facturas", WithButton(_folder, "Cambiar…", ChooseFolder));
        _kit.Span(new Label
        {
            AutoSize = true,
            ForeColor = Color.DimGray,
            Font = FormKit.SmallFont,
            Margin = new Padding(0, 28, 0, 0),
            Text = $"Facturae Zen {Program.Version}  ·  " +
                "© Marta Ruiz – martaruiz.example - estudio.example  ·  " +
                "Se ofrece tal cual, sin garantía (ver LICENCIA.txt).",
        });

        // Built only after the last section, so the page contains every row added above.
        _page = _kit.CreatePage(_summary);

        var signButton = new Button
        {
            Text = "Firmar y guardar",
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 11f),
            Padding = new Padding(16, 4, 16, 4),
        };
        // Passes no certificate and no folder, so SignAndSave falls back to _cert and the
        // configured folder and may ask for both.
        signButton.Click += (_, _) => SignAndSave(null, null, true);

        // Footer: the running total on the left, the sign button on the right.
        var footer = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            ColumnCount = 2,
            Padding = new Padding(24, 8, 16, 8),
            BackColor = Color.FromArgb(245, 245, 245),
        };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footer.Controls.Add(_footerTotal, 0, 0);
        footer.Controls.Add(signButton, 1, 0);
        // Add the body BEFORE the footer: docking starts from the last control
        // added, so the footer takes its place first and the body fills the rest.
        Controls.Add(_page);
        Controls.Add(footer);
        // Store-backed content is filled in after layout resumes: emisor summary, client list,
        // file settings and the first number notice.
        ResumeLayout(performLayout: true);
        RefreshEmisor();
        RefreshClients();
        RefreshFileSettings();
        UpdateNumberNotice();

        // Cancelling the event keeps the window open when the user declines to discard an unsigned
        // invoice.
        FormClosing += (_, e) => { if (ConfirmClose && !ConfirmDiscard()) e.Cancel = true; };

        // Work that can show dialogs is deferred until the window is visible, so any message box
        // has a shown owner.
        Shown += (_, _) =>
        {
            // The certificate is found by the thumbprint saved by ChooseCertificate;
            // RefreshFileSettings then shows its name or that one will be chosen when signing.
            _cert = Certificates.FindByThumbprint(_store.Settings.CertificateThumbprint);
            RefreshFileSettings();
            // Store problems are reported first, and the handler returns so the welcome emisor
            // dialog does not open on top of a damaged store.
            if (_store.Problems.Count > 0)
            {
                MessageBox.Show(this, string.Join("\n\n", _store.Problems),
                    "Facturae Zen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Only a brand-new install writes its emisor data here: once it
            // exists it is edited from the emisor form.
            if (!_store.EmisorReady && Welcome) EditEmisor(welcome: true);
        };
    }

    /// <summary>
    /// The Store proposes a number for the chosen date, but the box is overwritten only if it still
    /// holds the previous proposal. For example, if the box shows the proposal "2026-004" and the
    /// date moves to another year, the new proposal replaces it; if the user typed "F-9", that text
    /// stays.
    /// </summary>
    void ProposeNumber()
    {
        // Kept as the new baseline even when the box was not changed, so the next comparison is
        // against the latest proposal.
        string proposed = _store.ProposedNumber(_date.Value);
        if (_number.Text.Trim() == _proposedNumber) _number.Text = proposed;
        _proposedNumber = proposed;
    }

    // Shows, as the user types, two things that otherwise only surface as an
    // error after filling in the whole form: a number already used, and a
    // series whose year does not match the invoice date.
    void UpdateNumberNotice()
    {
        var notes = new List<string>();
        // Trimmed once and compared case-insensitively with stored numbers, so "f-1 " and "F-1"
        // count as the same number.
        string full = _number.Text.Trim();

        // This invoice's own number is not a conflict when correcting it.
        IssuedInvoice? used = _store.Invoices.LastOrDefault(i =>
            string.Equals(i.FullNumber, full, StringComparison.OrdinalIgnoreCase));
        // True when the form is correcting an invoice and the box still holds that invoice's
        // original number.
        bool isOwn = _editing is { } e && string.Equals(e.FullNumber, full, StringComparison.OrdinalIgnoreCase);
        if (used is not null && !isOwn)
        {
            // Stored dates use yyyy-MM-dd and are shown as dd/MM/yyyy; a stored value that does
            // not parse is shown as it is.
            string when = DateTime.TryParseExact(used.Date, "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out DateTime d)
                ? d.ToString("dd/MM/yyyy") : used.Date;
            // Only a warning: signing is not blocked by a repeated number.
            notes.Add($"Este número ya se usó (factura del {when}, {used.BuyerName}). " +
                "Se puede firmar igualmente.");
        }

        // The first four digits starting with 19 or 20 anywhere in the number are taken as its
        // year. "2026-001" with an invoice date in 2025 gives "La serie es de 2026 pero la fecha
        // es de 2025", while "F-1" has no match and gives no note.
        System.Text.RegularExpressions.Match year = System.Text.RegularExpressions.Regex.Match(full, @"(19|20)\d\d");
        if (year.Success && year.Value != _date.Value.Year.ToString())
            notes.Add($"La serie es de {year.Value} pero la fecha es de {_date.Value.Year}.");

        // The label shows one note per line and is hidden when the list is empty.
        _numberNotice.Text = string.Join("\n", notes);
        _numberNotice.Visible = notes.Count > 0;
        // The explanation only matters when there is nothing to propose from.
        _firstNumberNote.Visible = _store.Invoices.Count == 0 && _editing == null && !_imported;
    }

    /// <summary>
    /// The prefill data fills the emisor dialog, for example from an import; welcome tells it the
    /// call comes from first start.
    /// </summary>
    void EditEmisor(EmisorData? prefill = null, bool welcome = false)
    {
        // If the cuenta de abono on the current invoice is still the emisor's
        // habitual one, it should follow the change: make it up-to-date again
        // rather than leaving a stale copy in the form.
        bool wasHabitual = !BankDiffers();
        // Disposed when the method returns; the Store is passed so the dialog saves the emisor
        // itself.
        using var form = new EmisorForm(_store, prefill, welcome);
        if (form.ShowDialog(this) != DialogResult.OK) return;
        if (wasHabitual) LoadBank(_store.Emisor.Bank);
        RefreshEmisor();
        // The emisor data may change the Store's proposal, so the number and its notice are
        // refreshed after the summary.
        ProposeNumber();
        UpdateNumberNotice();
    }

    // The emisor summary: name, tax data and contact, read-only.
    static readonly Color SummaryBack = Color.FromArgb(243, 246, 250);
    /// <summary>
    /// Built for the field initializer of _emisorSummary; RefreshEmisor switches its background
    /// between this colour and the notice colour.
    /// </summary>
    static Label Summary() => new()
    {
        AutoSize = true,
        BackColor = SummaryBack,
        Padding = new Padding(12, 8, 12, 8),
        Margin = new Padding(0, 0, 0, 8),
        MinimumSize = new Size(630, 0),
    };

    /// <summary>
    /// Rebuilds the read-only emisor block from the Store: a notice when there is no emisor data
    /// yet, otherwise name, NIF and type, address and contact.
    /// </summary>
    void RefreshEmisor()
    {
        // Once the emisor's data exists, the button offers editing it, not filling it in.
        _editEmisor.Text = _store.EmisorReady ? "Editar datos del emisor…" : "Escribir los datos del emisor…";

        if (!_store.EmisorReady)
        {
            _emisorSummary.BackColor = FormKit.NoticeBack;
            _emisorSummary.Text = "Todavía no hay datos del emisor (su empresa o actividad). Son necesarios para firmar.";
            return;
        }
        _emisorSummary.BackColor = SummaryBack;

        // For a persona jurídica, the trade name is added in parentheses only when it is non-empty
        // and differs from the corporate name; for a persona física it is not shown.
        Party p = _store.Emisor.Seller;
        Address a = p.Address;
        var lines = new List<string>
        {
            Store.DisplayName(p) + (p.IsIndividual || p.TradeName.Length == 0 || p.TradeName == p.CorporateName ? ""
                : " (" + p.TradeName + ")"),
            $"NIF {p.Nif}  ·  {(p.IsIndividual ? "Persona física" : "Persona jurídica")}, residente",
            a.Street,
            $"{a.PostCode} {a.Town} ({a.Province}), España",
        };
        // Empty contact fields are dropped before joining, and the contact line is left out
        // altogether when all three are empty.
        string contact = string.Join("  ·  ",
            new[] { p.Contact.Web, p.Contact.Email, p.Contact.Person }.Where(s => s.Length > 0));
        if (contact.Length > 0) lines.Add(contact);
        _emisorSummary.Text = string.Join("\n", lines);
    }

    // ---- clients -------------------------------------------------------

    // Reads the .xsig invoices one asks for and adds their buyers to the
    // list (see ClientImport).
    void ImportClients()
    {
        // Several files can be selected at once; both .xsig and plain .xml are accepted.
        using var pick = new OpenFileDialog
        {
            Title = "Elija las facturas antiguas (Ctrl+A para elegir todas las de la carpeta)",
            Filter = "Facturas Facturae (*.xsig;*.xml)|*.xsig;*.xml",
            Multiselect = true,
        };
        if (pick.ShowDialog(this) != DialogResult.OK) return;

        // The wait cursor is put back in finally, so an exception from the import does not leave
        // it showing.
        Cursor = Cursors.WaitCursor;
        ClientImport.Result result;
        // The false argument goes to ClientImport.Import as passed; the combo is rebuilt
        // afterwards from the Store.
        try { result = ClientImport.Import(pick.FileNames, _store, false); }
        finally { Cursor = Cursors.Default; }
        RefreshClients();

        // Information icon when at least one client was added, warning icon when none was.
        MessageBox.Show(this, ImportReport(result), "Importar clientes",
            MessageBoxButtons.OK,
            result.Added.Count > 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);

        // Offered only when there is no emisor data yet and the import found an emisor in the
        // files; the data goes into the dialog for review and nothing is saved unless the dialog
        // is confirmed.
        if (!_store.EmisorReady && result.LatestEmisor != null &&
            MessageBox.Show(this,
                "Todavía no hay datos del emisor.\n\n" +
                "¿Rellenarlos con los de la factura más reciente (" +
                $"{Store.DisplayName(result.LatestEmisor.Seller)}, " +
                $"{result.LatestEmisor.Seller.Nif})? " +
                "Podrá revisarlos antes de guardar.",
                "Facturae Zen", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            EditEmisor(result.LatestEmisor);
        }
    }

    /// <summary>The message shown after importing clients.</summary>
    internal static string ImportReport(ClientImport.Result r)
    {
        var summary = new List<string> { r.Added.Count switch
        {
            0 => "No se ha añadido ningún cliente nuevo.",
            1 => "Se ha añadido 1 cliente:",
            _ => $"Se han añadido {r.Added.Count} clientes:",
        }};
        if (r.Added.Count > 0)
            summary.Add(BulletList(r.Added.Select(p => Store.DisplayName(p) + " — " + p.Nif)));
        if (r.Existing.Count > 0)
            summary.Add($"\nYa estaban en la lista (no se han cambiado): {r.Existing.Count}");
        if (r.Skipped.Count > 0)
            summary.Add("\nNo añadidos:\n" + BulletList(r.Skipped));
        // Unreadable files are capped at five, since a folder of foreign files could produce a
        // long list.
        if (r.Unreadable.Count > 0)
            summary.Add("\nArchivos que no se pudieron leer:\n" + BulletList(r.Unreadable, 5));
        return string.Join("\n", summary);
    }

    // Each DIR3 row keeps its two textboxes so a saved client can be loaded
    // back into them; the row panel is what validation points at.
    void AddCentreRow(string role)
    {
        // Every other role is required; CentreError applies the same split.
        bool required = role != Centre.OrganoProponente;   // the órgano proponente is optional
        var code = new TextBox
        {
            Width = 120,
            MaxLength = 10,
            CharacterCasing = CharacterCasing.Upper,
            Margin = new Padding(0, 0, 8, 0),
        };
        var label = new TextBox { Width = 272, MaxLength = 40, Margin = Padding.Empty };
        FormKit.Cue(code, "Código DIR3");
        // The grey hint in the name box differs for the optional role, so the user can tell which
        // centres are needed.
        FormKit.Cue(label, required ? "Nombre" : "Nombre (solo si el cliente lo pide)");
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        row.Controls.AddRange(new Control[] { code, label });
        // Required rows get the asterisk that the section note says marks mandatory fields.
        _kit.Field(Centre.RoleName(role) + (required ? " *" : ""), row);
        _centres[role] = (row, code, label);
    }

    /// <summary>
    /// Shows either the company fields or the name and surnames fields, based on the
    /// physical-person button. It is called whenever the radio buttons change and once at
    /// construction.
    /// </summary>
    void UpdateEntityType()
    {
        bool fisica = _fisica.Checked;
        foreach (TextBox b in new[] { _corporateName, _tradeName }) _kit.Row(b).Visible = !fisica;
        foreach (TextBox b in new[] { _name, _firstSurname, _secondSurname }) _kit.Row(b).Visible = fisica;
    }

    /// <summary>
    /// The items are rebuilt from _store.Clients in the same order, which the SelectedIndexChanged
    /// handler relies on to map an index back to a Party.
    /// </summary>
    void RefreshClients()
    {
        _clients.Items.Clear();
        foreach (Party c in _store.Clients)
            _clients.Items.Add(Store.DisplayName(c) + " — " + c.Nif);
        _clients.Enabled = _store.Clients.Count > 0;
        _noClients.Visible = _store.Clients.Count == 0;
    }

    /// <summary>
    /// Copies every receptor field from a Party, including the radio buttons, and remembers it in
    /// _loadedClient. Each DIR3 row gets the client's centre for that role, or is blanked when the
    /// client has none.
    /// </summary>
    internal void LoadClient(Party c)
    {
        _loadedClient = c;
        // Both buttons are set explicitly; their CheckedChanged event then calls UpdateEntityType
        // to show the matching name fields.
        _juridica.Checked = !c.IsIndividual;
        _fisica.Checked = c.IsIndividual;
        _nif.Text = c.Nif;
        _corporateName.Text = c.CorporateName;
        _tradeName.Text = c.TradeName;
        _name.Text = c.Name;
        _firstSurname.Text = c.FirstSurname;
        _secondSurname.Text = c.SecondSurname;
        _street.Text = c.Address.Street;
        _postCode.Text = c.Address.PostCode;
        _town.Text = c.Address.Town;
        _province.Text = c.Address.Province;
        // Every role row is written, so the codes of a previously loaded client do not linger in
        // roles the new one lacks.
        foreach ((string role, (_, TextBox code, TextBox name)) in _centres.Select(kv => (kv.Key, kv.Value)))
        {
            Centre? centre = c.Centres.FirstOrDefault(x => x.Role == role);
            code.Text = centre?.Code ?? "";
            name.Text = centre?.Name ?? "";
        }
    }

    /// <summary>
    /// Deselects the combo, then writes a default Party into all receptor fields through
    /// LoadClient. _loadedClient is cleared afterwards, because LoadClient had just set it to that
    /// empty Party.
    /// </summary>
    void ClearReceptor()
    {
        _clients.SelectedIndex = -1;
        _clients.Text = "";
        LoadClient(new Party());
        _loadedClient = null;
    }

    // Everything the user can type as the receptor, in the shape that goes
    // into the xml.
    Party BuildReceptor()
    {
        bool fisica = _fisica.Checked;
        var p = new Party
        {
            PersonType = fisica ? "F" : "J",
            ResidenceType = "R",
            Nif = Validation.NormalizeNif(_nif.Text),
            CorporateName = fisica ? "" : Trimmed(_corporateName),
            TradeName = fisica ? "" : Trimmed(_tradeName),
            Name = fisica ? Trimmed(_name) : "",
            FirstSurname = fisica ? Trimmed(_firstSurname) : "",
            SecondSurname = fisica ? Trimmed(_secondSurname) : "",
            Address = new Address
            {
                Street = Trimmed(_street),
                PostCode = Trimmed(_postCode),
                Town = Trimmed(_town),
                Province = Trimmed(_province),
            },
        };
        foreach (string role in Centre.XmlOrder)
        {
            (_, TextBox code, TextBox name) = _centres[role];
            // A role with no code is left out of the centre list entirely, whatever its name box
            // holds.
            if (Trimmed(code).Length == 0) continue;
            // A DIR3 entry in the client's list may carry an address; keep it.
            Centre? old = _loadedClient?.Centres.FirstOrDefault(c => c.Role == role && c.Code == Trimmed(code));
            p.Centres.Add(new Centre
            {
                Role = role,
                Code = Trimmed(code),
                Name = Trimmed(name),
                Address = old?.Address,
            });
        }
        return p;
    }

    // ---- lines ---------------------------------------------------------

    // Returns the new line so an import (or a test) can fill it in.
    internal LineEditor AddLine()
    {
        var line = new LineEditor();
        line.Changed += UpdateTotals;
        line.RemoveRequested += RemoveLine;
        _lines.Controls.Add(line);
        RenumberLines();
        UpdateTotals();
        return line;
    }

    /// <summary>
    /// Removes and disposes the editor, then renumbers so indexes stay 1..n and the last remaining
    /// line cannot be removed.
    /// </summary>
    void RemoveLine(LineEditor line)
    {
        _lines.Controls.Remove(line);
        line.Dispose();
        RenumberLines();
        UpdateTotals();
    }

    /// <summary>
    /// Builds a fresh list on every call, so callers can remove controls from _lines while looping
    /// over it, as ResetForNextInvoice and FillForm do.
    /// </summary>
    internal IReadOnlyList<LineEditor> Lines => _lines.Controls.OfType<LineEditor>().ToList();

    /// <summary>
    /// Writes 1-based positions in display order; with three lines they become 1, 2 and 3, and all
    /// three can be removed.
    /// </summary>
    void RenumberLines()
    {
        IReadOnlyList<LineEditor> all = Lines;
        for (int i = 0; i < all.Count; i++)
        {
            all[i].Index = i + 1;
            all[i].CanRemove = all.Count > 1;   // an invoice needs at least one line
        }
    }

    /// <summary>
    /// Totals are computed by the Invoice class from the parsed lines rather than summed here, so
    /// the form shows the same amounts the XML will carry.
    /// </summary>
    void UpdateTotals()
    {
        var lines = Lines.Select(l => l.TryGetLine()).ToList();
        // One unreadable line (for example a price still being typed) blanks every total with a
        // dash instead of showing a partial sum.
        if (lines.Count == 0 || lines.Any(l => l is null))
        {
            _totalBase.Text = _totalTax.Text = _totalInvoice.Text = "—";
            _footerTotal.Text = "Total factura: —";
            return;
        }
        var invoice = new Invoice { Lines = lines.Select(l => l!).ToList() };
        _totalBase.Text = Amounts.Money(invoice.TaxableBase);
        _totalTax.Text = Amounts.Money(invoice.TaxAmount);
        _totalInvoice.Text = Amounts.Money(invoice.Total);
        _footerTotal.Text = "Total factura: " + Amounts.Money(invoice.Total);
    }

    // ---- files ---------------------------------------------------------

    string OutputFolder => _store.InvoiceFolder;

    /// <summary>
    /// Shows the certificate's simple name and expiry date, or says one will be chosen at signing,
    /// plus the current output folder.
    /// </summary>
    void RefreshFileSettings()
    {
        _certificate.Text = _cert is null
            ? "Se elegirá al firmar."
            : $"{_cert.GetNameInfo(X509NameType.SimpleName, false)}\n" +
              $"Válido hasta el {_cert.NotAfter:dd/MM/yyyy}";
        _folder.Text = OutputFolder;
    }

    // Returns false when there is nothing to sign with.
    bool ChooseCertificate()
    {
        // Checked first so the user gets a clear message instead of an empty picker.
        if (Certificates.Usable().Count == 0)
        {
            MessageBox.Show(this, "No hay ningún certificado válido con clave privada " +
                "en Windows (almacén «Personal»).", "Facturae Zen",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // Returns null when the picker is cancelled; the previous certificate then stays in place.
        X509Certificate2? cert = Certificates.Pick(Handle);
        if (cert is null) return false;
        _cert = cert;
        // The thumbprint is saved so the Shown handler can find the same certificate on the next
        // start.
        _store.Settings.CertificateThumbprint = cert.Thumbprint;
        _store.SaveSettings();
        RefreshFileSettings();
        return true;
    }

    /// <summary>
    /// Starts the dialog at the current folder and persists the new choice in the settings at once.
    /// </summary>
    void ChooseFolder()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Carpeta donde se guardan las facturas firmadas (.xsig)",
            SelectedPath = OutputFolder,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _store.Settings.OutputFolder = dialog.SelectedPath;
        _store.SaveSettings();
        RefreshFileSettings();
    }

    // ---- save ----------------------------------------------------------

    internal bool ValidateForm()
    {
        var checks = new List<(Control, string?)>
        {
            (_number, Validation.InvoiceNumber(_number.Text, out _, out _)),
            (_nif, Validation.Required(_nif.Text) ?? Validation.Nif(_nif.Text)),
            (_corporateName, Validation.Required(_corporateName.Text)),
            (_name, Validation.Required(_name.Text)),
            (_firstSurname, Validation.Required(_firstSurname.Text)),
            (_street, Validation.Required(_street.Text)),
            (_postCode, Validation.PostCode(_postCode.Text)),
            (_town, Validation.Required(_town.Text)),
            (_province, Validation.Required(_province.Text)),
        };
        foreach (string role in Centre.XmlOrder)
            checks.Add((_centres[role].Row, CentreError(role)));
        checks.AddRange(new (Control, string?)[]
        {
            (_iban, Validation.Required(_iban.Text) ?? Validation.Iban(_iban.Text)),
            (_bic, Validation.Bic(_bic.Text)),
            (_bankStreet, Validation.Required(_bankStreet.Text)),
            (_bankPostCode, Validation.PostCode(_bankPostCode.Text)),
            (_bankTown, Validation.Required(_bankTown.Text)),
            (_bankProvince, Validation.Required(_bankProvince.Text)),
        });
        foreach (LineEditor l in Lines) checks.AddRange(l.Checks());

        // The base is only checked when every line parses; otherwise the line errors above already
        // report the problem.
        var lines = Lines.Select(l => l.TryGetLine()).ToList();
        if (lines.All(l => l is not null))
        {
            var invoice = new Invoice { Lines = lines.Select(l => l!).ToList() };
            if (invoice.TaxableBase <= 0)
                checks.Add((Lines[0].Price, "La base imponible de la factura debe ser mayor que cero."));
        }

        // The rows of the form and of every line, so the summary can point at any of them.
        var rows = _kit.Rows.Concat(Lines.SelectMany(l => l.Rows)).ToList();
        return FormKit.Validate(_summary, _page, rows, checks);
    }

    /// <summary>
    /// Returns the error text for one DIR3 row, or null when it is valid.
    /// </summary>
    string? CentreError(string role)
    {
        (_, TextBox code, TextBox name) = _centres[role];
        string c = code.Text.Trim(), n = name.Text.Trim();

        // The órgano proponente is optional in Facturae, but only all-or-nothing:
        // a code without a name (or the other way round) is not a centre.
        if (role == Centre.OrganoProponente)
        {
            if (c.Length == 0 && n.Length == 0) return null;
            if (c.Length == 0) return "Falta el código (o vacíe también el nombre).";
            return n.Length == 0 ? "Falta el nombre (o vacíe también el código)." : null;
        }

        // For a required role, each missing part adds its own message, and a present code is
        // checked by Validation.Dir3. Empty code and empty name give "Falta el código DIR3. Falta
        // el nombre."
        string?[] errs =
        {
            c.Length == 0 ? "Falta el código DIR3." : Validation.Dir3(c),
            n.Length == 0 ? "Falta el nombre." : null,
        };
        return errs.Where(e => e is not null).Any() ? string.Join(" ", errs.Where(e => e is not null)) : null;
    }

    // Returns the file written, or null when the invoice was not signed.
    // With interactive = false nothing is shown and nothing is asked, so a
    // test can drive the whole export without the certificate store and
    // without the save dialog: the caller passes the certificate and folder
    // directly. A failure is recorded in LastError instead of shown.
    internal string? SignAndSave(X509Certificate2? cert, string? folder, bool interactive)
    {
        // Without emisor data the interactive path offers the emisor dialog and continues only if
        // data exists afterwards; the non-interactive path fails at once.
        if (!_store.EmisorReady)
        {
            if (!interactive) return Fail(false, "Faltan los datos del emisor.");
            if (MessageBox.Show(this, "Faltan los datos del emisor (su empresa o actividad). " +
                    "¿Escribirlos ahora?", "Facturae Zen",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                EditEmisor();
            if (!_store.EmisorReady) return null;
        }
        // Nothing is built or signed while any field has an error.
        if (!ValidateForm()) return null;

        // The number was already validated above, so splitting it here gives the series and number
        // used in the file name and the record.
        Validation.InvoiceNumber(_number.Text, out string series, out string number);
        var invoice = new Invoice
        {
            Series = series,
            Number = number,
            IssueDate = _date.Value.Date,
            OperationDate = _operationDate.Checked ? _operationDate.Value.Date : null,
            Seller = _store.Emisor.Seller,
            Bank = BuildBank(),
            Buyer = BuildReceptor(),
            Lines = Lines.Select(l => l.TryGetLine()!).ToList(),
        };

        System.Xml.XmlDocument xml = FacturaeWriter.Build(invoice);
        // Check our own output against the schema before signing it.
        List<string> schemaErrors = FacturaeSchema.Validate(xml);
        // At most the first ten schema errors are shown.
        if (schemaErrors.Count > 0)
            return Fail(interactive, "La factura no cumple el formato Facturae 3.2.1:\n\n" +
                string.Join("\n", schemaErrors.Take(10)));

        // A certificate passed by the caller wins over the one chosen in the form.
        cert ??= _cert;
        // Only the interactive path opens the certificate picker; ChooseCertificate has already
        // set _cert when it returns true.
        if (cert is null && interactive && ChooseCertificate()) cert = _cert;
        if (cert is null) return Fail(interactive, "No se ha elegido ningún certificado: " +
            "la factura no se ha firmado.");

        folder ??= OutputFolder;
        // CreateDirectory does nothing when the folder already exists, so this is safe to run on
        // every save.
        Directory.CreateDirectory(folder);
        // The file is named after the full invoice number, so signing the same number again
        // targets the same file.
        string path = Path.Combine(folder, invoice.FullNumber + ".xsig");
        // The default button is No, and declining leaves the existing file and the form untouched.
        // The non-interactive path does not ask and goes on to replace the file.
        if (File.Exists(path) && interactive &&
            MessageBox.Show(this, $"Ya existe el archivo:\n{path}\n\n" +
                    "¿Sustituirlo por la factura nueva? La versión anterior se guardará en la subcarpeta «Sustituidas».",
                    "Facturae Zen", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return null;

        try
        {
            // Signing changes the XmlDocument itself; the document is then verified and written as
            // it now stands.
            XadesSigner.Sign(xml, cert, DateTimeOffset.Now);
        }
        catch (System.Security.Cryptography.CryptographicException e)
        {
            // The file is never written unsigned.
            return Fail(interactive, "No se pudo firmar con el certificado elegido:\n\n" +
                e.Message);
        }

        // Check the signature before writing: nothing is saved that does not verify.
        string? verifyProblem = XadesSigner.Verify(xml);
        if (verifyProblem is not null)
            return Fail(interactive, "La firma no se ha podido comprobar; la factura no se ha guardado.\n\n" +
                verifyProblem);

        // Reached only after signing and verifying have succeeded, so an existing file is moved
        // aside only when a valid replacement is about to be written.
        if (File.Exists(path))
        {
            string old = Path.Combine(folder, "Sustituidas");
            Directory.CreateDirectory(old);
            // The timestamp down to the millisecond keeps a second replacement of the same number,
            // even within one second, from meeting the first copy in «Sustituidas».
            File.Move(path, Path.Combine(old, $"{invoice.FullNumber} (sustituida {DateTime.Now:yyyy-MM-dd HHmmss.fff}).xsig"));
        }
        // UTF-8 without BOM.
        File.WriteAllText(path, xml.OuterXml, new System.Text.UTF8Encoding(false));
        // The buyer is saved as a client, then the account, if asked, then the issued-invoice
        // record, and only then is the form reset.
        _store.SaveClient(invoice.Buyer);
        // The account on this invoice becomes the habitual one only when asked.
        if (_rememberBank.Checked)
            _store.SaveEmisor(new EmisorData { Seller = _store.Emisor.Seller, Bank = invoice.Bank });
        _store.AddInvoice(new IssuedInvoice
        {
            FullNumber = invoice.FullNumber,
            Series = series,
            Number = number,
            Date = invoice.IssueDate.ToString("yyyy-MM-dd"),
            BuyerNif = invoice.Buyer.Nif,
            BuyerName = Store.DisplayName(invoice.Buyer),
            Total = invoice.Total,
            File = path,
        });
        // The reset happens before the dialog, so the form is already blank when the saved dialog
        // shows, and a test gets a blank form too.
        ResetForNextInvoice();
        if (interactive) ShowSaved(invoice, path);
        return path;
    }

    /// <summary>
    /// A small dialog reporting the saved file, whose three buttons map to dialog results: Yes
    /// sends to FACe, No opens the folder with the file selected, Cancel just closes.
    /// </summary>
    void ShowSaved(Invoice invoice, string path)
    {
        using var done = new Form
        {
            Text = "Factura guardada",
            Icon = FormKit.AppIcon,
            Font = FormKit.NormalFont,
            BackColor = Color.White,
            StartPosition = FormStartPosition.CenterParent,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
        };
        var message = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(560, 0),
            Padding = new Padding(20, 16, 20, 12),
            Dock = DockStyle.Top,
            Text = $"Factura {invoice.FullNumber} firmada y guardada.\n" +
                $"Total: {Amounts.Money(invoice.Total)}\n\n{path}",
        };
        var send = new Button
        {
            Text = "Enviar a FACe…",
            AutoSize = true,
            Padding = new Padding(10, 2, 10, 2),
            DialogResult = DialogResult.Yes,
        };
        var folder = new Button
        {
            Text = "Abrir la carpeta",
            AutoSize = true,
            Padding = new Padding(10, 2, 10, 2),
            DialogResult = DialogResult.No,
        };
        var ok = new Button
        {
            Text = "Cerrar",
            AutoSize = true,
            Padding = new Padding(10, 2, 10, 2),
            DialogResult = DialogResult.Cancel,
        };
        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Dock = DockStyle.Bottom,
            Padding = new Padding(16, 8, 16, 8),
            BackColor = Color.FromArgb(245, 245, 245),
        };
        // The panel flows right to left, so the first control added, the close button, ends up
        // rightmost.
        buttons.Controls.AddRange(new Control[] { ok, folder, send });

        done.Controls.Add(message);
        done.Controls.Add(buttons);
        // Mono gives an AutoSize form of docked controls no width, and wraps a flow panel at its
        // own preferred width: the size is set here, as AutoSize finds it, on one row of buttons.
        done.AutoSize = buttons.WrapContents = false;
        // The client size is the wider of the message and the button row, and the sum of their
        // heights.
        done.ClientSize = new Size(Math.Max(message.PreferredSize.Width, buttons.PreferredSize.Width),
            message.PreferredSize.Height + buttons.PreferredSize.Height);
        // Escape and Enter both map to Cerrar, so neither triggers sending or opening the folder
        // by accident.
        done.CancelButton = ok;
        done.AcceptButton = ok;

        DialogResult answer = done.ShowDialog(this);
        if (answer == DialogResult.Yes)
            SendToFace(path);
        else if (answer == DialogResult.No)
            System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{path}\"");
    }

    // Lets the user pick any signed invoice and send it to FACe.
    void ChooseAndSendToFace()
    {
        // Opens in the invoice folder when it exists, otherwise with the dialog's own starting
        // folder.
        using var dialog = new OpenFileDialog
        {
            Title = "Elija la factura firmada que quiere enviar a FACe",
            Filter = "Facturas firmadas (*.xsig)|*.xsig",
            InitialDirectory = Directory.Exists(OutputFolder) ? OutputFolder : "",
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            SendToFace(dialog.FileName);
    }

    /// <summary>
    /// Hands the file and the Store to the FACe sending dialog and waits until it is closed.
    /// </summary>
    void SendToFace(string path)
    {
        using var send = new FaceSendForm(_store, path);
        send.ShowDialog(this);
    }

    /// <summary>
    /// Returns null so callers can write "return Fail(...)". Interactive calls show an error box,
    /// the others keep the text in LastError.
    /// </summary>
    string? Fail(bool interactive, string message)
    {
        if (interactive)
            MessageBox.Show(this, message, "Facturae Zen",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        else
            LastError = message;
        return null;
    }

    /// <summary>
    /// Holds the message of the most recent non-interactive failure so a test can read why nothing
    /// was saved.
    /// </summary>
    internal string? LastError { get; private set; }

    // After saving, or when dropping the current invoice: an empty form with
    // the next proposed number.
    void ResetForNextInvoice()
    {
        // Clearing the editing state also clears the imported flag and restores the title and
        // banner.
        SetEditing(null);
        // Reloading the habitual account runs UpdateBankNotice, which hides the bank notice before
        // the check box is cleared.
        LoadBank(_store.Emisor.Bank);
        _rememberBank.Checked = false;
        // The client list is rebuilt because SignAndSave may just have added or updated a client.
        RefreshClients();
        ClearReceptor();
        // Iterates over the list copy returned by Lines, so removing each control while looping is
        // allowed.
        foreach (LineEditor l in Lines) { _lines.Controls.Remove(l); l.Dispose(); }
        AddLine();
        _operationDate.Checked = false;
        // Asked for again because the invoice just recorded changes what the Store proposes next.
        _proposedNumber = _store.ProposedNumber(_date.Value);
        _number.Text = _proposedNumber;
        _summary.Visible = false;
        _page.AutoScrollPosition = new Point(0, 0);
    }

    // ---- cuenta de abono (pago) ----------------------------------------

    void LoadBank(BankAccount b)
    {
        // Writing the boxes fires their TextChanged handlers; the final UpdateBankNotice call then
        // leaves the notice in its right state.
        _iban.Text = b.Iban;
        _bic.Text = b.Bic;
        _bankStreet.Text = b.Address.Street;
        _bankPostCode.Text = b.Address.PostCode;
        _bankTown.Text = b.Address.Town;
        _bankProvince.Text = b.Address.Province;
        UpdateBankNotice();
    }

    /// <summary>
    /// Normalizes the typed account: the IBAN through Validation.FormatIban, the BIC trimmed and
    /// upper-cased, address parts trimmed.
    /// </summary>
    BankAccount BuildBank() => new()
    {
        Iban = Validation.FormatIban(_iban.Text),
        Bic = _bic.Text.Trim().ToUpperInvariant(),
        Address = new Address
        {
            Street = _bankStreet.Text.Trim(),
            PostCode = _bankPostCode.Text.Trim(),
            Town = _bankTown.Text.Trim(),
            Province = _bankProvince.Text.Trim(),
        },
    };

    // Whether the form's cuenta de abono is something other than the
    // emisor's habitual one.
    bool BankDiffers()
    {
        // Both sides are normalized the same way (IBAN formatted, BIC upper-cased) before
        // comparing, so spacing or letter case in the IBAN or BIC alone does not count as another
        // account.
        BankAccount now = BuildBank();
        BankAccount habitual = _store.Emisor.Bank;
        return now.Iban != Validation.FormatIban(habitual.Iban)
            || now.Bic != habitual.Bic.ToUpperInvariant()
            || now.Address.Street != habitual.Address.Street
            || now.Address.PostCode != habitual.Address.PostCode
            || now.Address.Town != habitual.Address.Town
            || now.Address.Province != habitual.Address.Province;
    }

    void UpdateBankNotice()
    {
        bool differs = BankDiffers();
        // The text is set every time, while the three controls are shown or hidden together.
        _bankNotice.Text = "Esta factura usa una cuenta distinta de su cuenta habitual.";
        _bankNotice.Visible = _useHabitualBank.Visible = _rememberBank.Visible = differs;
        // Offered each time, not preselected.
        if (!differs) _rememberBank.Checked = false;
    }

    // Opens a .xsig signed earlier so it can be corrected and signed again.
    void OpenSigned()
    {
        // Asked before the file dialog, so a cancelled discard never opens it.
        if (!ConfirmDiscard()) return;
        using var pick = new OpenFileDialog
        {
            Title = "Abrir una factura firmada para modificarla",
            Filter = "Facturas firmadas (*.xsig)|*.xsig|Facturas XML (*.xml)|*.xml",
            InitialDirectory = Directory.Exists(OutputFolder) ? OutputFolder : "",
        };
        if (pick.ShowDialog(this) != DialogResult.OK) return;
        LoadSignedInvoice(pick.FileName, interactive: true);
    }

    // Non-null means the form holds the invoice, and says which fields another
    // program wrote into it that are not shown here (empty when there are none).
    // With interactive = false nothing is shown: the caller gets the result.
    internal List<string>? LoadSignedInvoice(string path, bool interactive)
    {
        Invoice invoice;
        // Whitespace is preserved when loading, so the original document is what gets compared
        // below.
        var xml = new System.Xml.XmlDocument { PreserveWhitespace = true };
        try
        {
            xml.Load(path);
            // Any of the listed exceptions from loading or reading is reported as a file that is
            // not Facturae; other exceptions propagate.
            invoice = FacturaeReader.Read(xml);
        }
        catch (Exception e) when (e is System.Xml.XmlException or FormatException or
                      NullReferenceException or IOException)
        {
            Fail(interactive, "No se pudo leer la factura (no parece un archivo Facturae):\n\n" + e.Message);
            return null;
        }

        // Some programs put their own fields where Facturae 3.2.1 has nothing.
        // Editing and saving again would silently drop them, so the user is told.
        List<string> lost = [.. ReferenceCheck.Compare(
                ReferenceCheck.Flatten(xml), ReferenceCheck.Flatten(FacturaeWriter.Build(invoice)))
            .Where(d => d.StartsWith("FALTA"))
            .Select(d => d.Substring(10, d.IndexOf(':') - 10).Split('/').Reverse().Skip(1).First()).Distinct()];
        // The default button is No; the non-interactive path skips the question and returns the
        // list to the caller.
        if (lost.Count > 0 && interactive &&
            MessageBox.Show(this, "Esta factura contiene datos que Facturae Zen no utiliza y que no " +
                    "se conservarán al volver a firmarla:\n\n" + string.Join(", ", lost) +
                    "\n\n¿Abrirla de todos modos?", "Facturae Zen",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return null;

        Party buyer = invoice.Buyer;
        // The buyer read from the file is passed through ClientImport.Tidy before it fills the
        // receptor fields.
        ClientImport.Tidy(buyer);

        FillForm(invoice, buyer,
            invoice.Bank.Iban.Length > 0 ? invoice.Bank : _store.Emisor.Bank);
        // SetEditing clears the imported flag; the number is set again and the notice rebuilt
        // afterwards, so the invoice's own number is not flagged as already used.
        SetEditing((path, invoice.FullNumber));
        _number.Text = invoice.FullNumber;
        UpdateNumberNotice();
        return lost;
    }

    // Fills the whole form with an invoice: used both when opening a signed
    // one and when importing one.
    void FillForm(Invoice inv, Party buyer, BankAccount bank)
    {
        ClearReceptor();
        LoadClient(buyer);
        foreach (LineEditor l in Lines) { _lines.Controls.Remove(l); l.Dispose(); }
        foreach (InvoiceLine line in inv.Lines) AddLine().Load(line);
        // An invoice with no lines still gets one empty editor, because the form needs at least
        // one.
        if (inv.Lines.Count == 0) AddLine();
        LoadBank(bank);

        _proposedNumber = "";           // The exact number, not the next one proposed.
        // Changing the date fires ProposeNumber, which compares against the just-cleared
        // _proposedNumber; the invoice's own number is written again on the line after.
        _date.Value = inv.IssueDate;
        _operationDate.Checked = inv.OperationDate != null;
        // The picker's value is set only when there is an operation date; otherwise it only loses
        // its tick.
        if (inv.OperationDate != null) _operationDate.Value = inv.OperationDate.Value;
        _number.Text = inv.FullNumber;
        _page.AutoScrollPosition = new Point(0, 0);
    }

    // Imports a TicketBAI invoice PDF made with FakturaBAI.
    void ImportTicketBai()
    {
        // Asked before the file dialog, so nothing is picked when the current invoice is kept.
        if (!ConfirmDiscard()) return;
        using var pick = new OpenFileDialog
        {
            Title = "Importar una factura hecha con FakturaBAI (TicketBAI de Gipuzkoa)",
            Filter = "Facturas TicketBAI en PDF (*.pdf)|*.pdf",
        };
        if (pick.ShowDialog(this) == DialogResult.OK)
            ImportTicketBai(pick.FileName, interactive: true);
    }

    // Returns what was read, or null when it could not: the message says why.
    internal TicketBaiImport.Result? ImportTicketBai(string path, bool interactive)
    {
        TicketBaiImport.Result result;
        // Only the listed exception types become a readable error; anything else propagates.
        try { result = TicketBaiImport.Read(path); }
        catch (Exception e) when (e is FormatException or IOException
            or InvalidDataException or ArgumentException or UnauthorizedAccessException)
        {
            Fail(interactive, "No se pudo leer el PDF:\n\n" + e.Message);
            return null;
        }
        if (result.Problems.Count > 0)
        {
            // Something in it has no place in a Facturae invoice, so no
            // invoice can be produced.
            Fail(interactive, "Esta factura no se puede convertir a Facturae:\n\n• " +
                string.Join("\n• ", result.Problems));
            return null;
        }
        // Read returned no problems, and the null-forgiving operator relies on an invoice being
        // present in that case.
        Invoice inv = result.Invoice!;

        if (!_store.EmisorReady)
        {
            if (!interactive)
            {
                Fail(false, "Faltan los datos del emisor.");
                return null;
            }
            if (MessageBox.Show(this, "Todavía no hay datos del emisor.\n\n¿Usar los de " +
                    $"esta factura ({Store.DisplayName(inv.Seller)}, {inv.Seller.Nif})? " +
                    "Revise nombre y apellidos y escriba su cuenta bancaria: " +
                    "el PDF de TicketBAI no la incluye.", "Facturae Zen",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return null;
            // Only the seller is prefilled; the bank account is left for the user, as the question
            // says.
            EditEmisor(new EmisorData { Seller = inv.Seller });
            if (!_store.EmisorReady) return null;
        }
        // The stored emisor NIF is normalized and compared with the PDF seller's NIF as read. A
        // different issuer stops the import.
        if (Validation.NormalizeNif(_store.Emisor.Seller.Nif) != inv.Seller.Nif)
        {
            Fail(interactive, $"Esta factura la emitió {Store.DisplayName(inv.Seller)} " +
                $"(NIF {inv.Seller.Nif}), no el emisor guardado ({Store.DisplayName(_store.Emisor.Seller)}, " +
                $"NIF {_store.Emisor.Seller.Nif}).\n\nSolo se pueden convertir sus propias facturas.");
            return null;
        }

        // A known customer keeps its saved data and its DIR3 codes.
        Party? known = _store.Clients.FirstOrDefault(
            c => Validation.NormalizeNif(c.Nif) == inv.Buyer.Nif);
        // The habitual account is used because the TicketBAI PDF holds none.
        FillForm(inv, known ?? inv.Buyer, _store.Emisor.Bank);
        // Clears any correction state first, since SetEditing would otherwise reset the imported
        // flag set on the next lines.
        SetEditing(null);
        List<string> done =
        [
            "Factura TicketBAI " + inv.Series + " " + inv.Number + " importada de " + Path.GetFileName(path)
                        + (result.TicketBaiId.Length > 0 ? " (" + result.TicketBaiId + ")." : "."),
            result.TotalsMatch ? "Totales iguales que en el PDF: total " + Amounts.Money(result.PdfTotal) + "." : "",
            known != null ? "Cliente de su lista: se usan sus datos guardados."
                : "Cliente nuevo: escriba sus tres códigos DIR3 (botón «Buscar códigos DIR3 en FACe»).",
            "Cuenta de pago: su cuenta habitual (el PDF de TicketBAI no la incluye).",
            "Revise los datos y pulse «Firmar y guardar».",
        ];
        done.AddRange(result.Notes);
        SetImported(string.Join("\n", done.Where(n => n.Length > 0)));
        UpdateNumberNotice();
        return result;
    }

    /// <summary>
    /// Puts the form in import mode: dirty even before any typing, with a discard link and the
    /// banner text given. It must run after SetEditing, which clears _imported.
    /// </summary>
    void SetImported(string text)
    {
        _imported = true;
        _cancelEdit.Text = "Descartarla y empezar una factura nueva";
        _editBanner.Text = text;
        _editBanner.Visible = _cancelEdit.Visible = true;
        Text = "Facturae Zen – Factura importada de TicketBAI";
    }

    void SearchDir3()
    {
        // Searches by the visible name fields: full name and surnames for a persona física, the
        // corporate name otherwise.
        string query = _fisica.Checked
            ? (_name.Text + " " + _firstSurname.Text + " " + _secondSurname.Text).Trim()
            : _corporateName.Text.Trim();
        // The normalized NIF goes to the search along with the query text.
        using var search = new Dir3Form(query, Validation.NormalizeNif(_nif.Text));
        if (search.ShowDialog(this) != DialogResult.OK) return;
        Dir3Relation? r = search.Chosen;
        // Nothing is written when the dialog closes without a choice.
        if (r is null) return;
        ApplyDir3(r);
    }

    /// <summary>
    /// Fills the three required DIR3 rows from a search result, and fills an empty NIF and an empty
    /// corporate name as well. Fields the user already filled are not overwritten.
    /// </summary>
    internal void ApplyDir3(Dir3Relation r)
    {
        // Cuts names to the 40 characters the name boxes allow and trims trailing spaces: a
        // 45-character name keeps its first 40.
        static string Short(string s) => s.Length <= 40 ? s : s.Substring(0, 40).TrimEnd();
        void Set(string role, string code, string name)
        {
            _centres[role].Code.Text = code;
            _centres[role].Name.Text = Short(name);
        }
        Set(Centre.OrganoGestor, r.OgCode, r.OgName);
        Set(Centre.UnidadTramitadora, r.UtCode, r.UtName);
        Set(Centre.OficinaContable, r.OcCode, r.OcName);
        if (_nif.Text.Trim().Length == 0 && r.Nif.Length > 0) _nif.Text = r.Nif;
        // Only for a persona jurídica with no corporate name yet; the órgano gestor name is cut to
        // 80 characters, the box's limit.
        if (!_fisica.Checked && _corporateName.Text.Trim().Length == 0)
            _corporateName.Text = r.OgName.Length <= 80
                ? r.OgName : r.OgName.Substring(0, 80);
    }

    // ---- editing a signed invoice ---------------------------------------

    // Marks the form as a correction of invoice `FullNumber`, kept in `Path`.
    void SetEditing((string Path, string FullNumber)? editing)
    {
        _editing = editing;
        // Clears import mode as well, so each caller entering import mode must call SetImported
        // after this.
        _imported = false;
        _cancelEdit.Text = "Dejarla sin cambios y empezar una factura nueva";
        // The banner and the discard link are shown only in correction mode; the link text is
        // reset because import mode uses different wording.
        _editBanner.Visible = _cancelEdit.Visible = editing != null;
        Text = "Facturae Zen" + (editing is null ? " – Nueva factura"
            : $" – Modificar factura {editing.Value.FullNumber}");
        if (editing != null)
            _editBanner.Text = $"Está modificando la factura firmada {editing.Value.FullNumber}" +
                $"\n({editing.Value.Path}).\n" +
                "Al pulsar «Firmar y guardar» se firma de nuevo en la carpeta de facturas; " +
                "si ya existe, la versión anterior se guarda en la subcarpeta «Sustituidas». " +
                "Se usan los datos actuales del emisor.";
    }

    // Asks before throwing away a form with input in it.
    bool ConfirmDiscard() => !IsDirty ||
        MessageBox.Show(this, "La factura actual no se ha firmado. ¿Descartar los cambios?",
            "Facturae Zen", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2) == DialogResult.Yes;

    // Exposed for tests.
    internal Control Content => _kit.Table;
    /// <summary>
    /// These accessors let tests drive the form without its dialogs; Iban and BankIban return the
    /// same box.
    /// </summary>
    internal TextBox NumberBox => _number;
    internal ComboBox ClientList => _clients;
    internal TextBox ReceptorNif => _nif;
    internal TextBox CentreCode(string role) => _centres[role].Code;
    internal TextBox Iban => _iban;
    internal TextBox BankIban => _iban;
    internal TextBox CentreName(string role) => _centres[role].Name;
    internal TextBox CorporateNameBox => _corporateName;
    /// <summary>
    /// Null while the summary is hidden, so a test can tell that validation has passed or has not
    /// run.
    /// </summary>
    internal string? ValidationSummary => _summary.Visible ? _summary.Text : null;
    internal DateTimePicker OperationDate => _operationDate;
    internal DateTimePicker DateBox => _date;
    internal void ClearForTest() => ResetForNextInvoice();
    internal CheckBox RememberBank => _rememberBank;

    ///<summary>Puts a Button next to a Label, as two columns so the button
    ///lines up however long the label text is.</summary>
    static Control WithButton(Label label, string text, Action action)
    {
        var button = new Button { Text = text, AutoSize = true, Margin = new Padding(12, 0, 0, 0) };
        button.Click += (_, _) => action();
        var panel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        panel.Controls.AddRange(new Control[] { label, button });
        return panel;
    }

    ///<summary>A label that shows an amount, which nobody types.</summary>
    static Label Amount(bool big = false) => new()
    {
        AutoSize = true,
        Padding = new Padding(0, 4, 0, 4),
        Font = big ? new Font("Segoe UI Semibold", 13f) : FormKit.BoldFont,
    };

    ///<summary>Texts for an error message: capped, so a file that fails on
    ///every line does not turn into a 5000-line window. The caller says how
    ///much was left out.</summary>
    internal static string BulletList(IEnumerable<string> items, int max = 15)
    {
        List<string> all = items.ToList();
        IEnumerable<string> shown = all.Take(max).Select(x => "  •  " + x);
        return string.Join("\n", all.Count > max
            ? shown.Concat(new[] { $"  …y {all.Count - max} más" }) : shown);
    }

    /// <summary>
    /// Trimmed text of a box, used by BuildReceptor and for the DIR3 codes.
    /// </summary>
    internal static string Trimmed(TextBox t) => t.Text.Trim();
}
