/*
 * Edits the emisor's party data and habitual bank account in a modal dialog, then writes them to
 * the Store in one call. The constructor builds every row through FormKit from a prefill or,
 * without one, from the stored emisor. It then hides the rows of the entity type that is not
 * chosen, and the radio buttons redo that hiding on every change. Guardar runs Save, which
 * validates through the same FormKit and builds a fresh EmisorData from the normalized fields.
 * Only after that does Save set an OK result, which closes the dialog. The internal members let
 * tests fill the boxes, call Save directly and read the error summary.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace FacturaeZen;

/// <summary>
/// The emisor's data and habitual account. Saves to the store only on Guardar, together with an
/// OK result; Cancelar leaves the store as it was.
/// </summary>
sealed class EmisorForm : Form
{
    /// <summary>
    /// Receives the new EmisorData from Save; the constructor reads its Emisor only when no prefill
    /// is given.
    /// </summary>
    readonly Store _store;
    /// <summary>
    /// One FormKit builds the rows, maps each box back to its row for UpdateEntityType and runs
    /// validation, so all three must go through this same instance.
    /// </summary>
    readonly FormKit _kit = new();
    readonly Panel _page;
    /// <summary>
    /// Passed both to CreatePage and to every Validate call; ValidationSummary reports its text
    /// only while it is visible.
    /// </summary>
    readonly Label _summary = FormKit.CreateSummary();

    /// <summary>
    /// Exactly one of the two is checked, from p.IsIndividual; after construction, _fisica alone
    /// decides the type.
    /// </summary>
    readonly RadioButton _juridica, _fisica;
    readonly TextBox _nif, _corporateName, _tradeName, _name, _firstSurname, _secondSurname,
        _street, _postCode, _town, _province, _web, _email, _person;
    readonly TextBox _iban, _bic, _bankStreet, _bankPostCode, _bankTown, _bankProvince;

    public EmisorForm(Store store, EmisorData? prefill, bool welcome)
    {
        _store = store;
        // A prefill takes priority over the stored emisor, so the dialog can open with data that
        // has not been saved; nothing is written until Save succeeds.
        EmisorData data = prefill ?? store.Emisor;
        Party p = data.Seller;
        BankAccount b = data.Bank;
        Text = "Facturae Zen – Datos del emisor";
        Icon = FormKit.AppIcon;
        Font = FormKit.NormalFont;
        BackColor = Color.White;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(780, 820);
        MinimumSize = new Size(700, 400);
        ShowInTaskbar = false;
        MinimizeBox = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        // Layout stays suspended while the rows are added and is resumed once at the end of the
        // constructor.
        SuspendLayout();

        // The welcome block only adds a heading and a notice above the normal sections; the fields
        // are the same either way.
        if (welcome)
        {
            _kit.Section("Bienvenido a Facturae Zen");
            _kit.Span(new Label
            {
                AutoSize = true, MaximumSize = new Size(640, 0), BackColor = FormKit.NoticeBack,
                Padding = new Padding(10, 6, 10, 6), Margin = new Padding(0, 0, 0, 4),
                Text = "Para empezar, escriba los datos del emisor: su propia empresa o actividad, " +
                    "la que emite las facturas. Aparecen en todas sus facturas, junto con la cuenta " +
                    "donde le pagan. Podrá cambiarlos más adelante con «Editar datos del emisor…».",
            });
        }

        _kit.Section("Emisor de factura", "Los campos con * son obligatorios.");
        _juridica = new RadioButton { Text = "Persona jurídica", AutoSize = true, Checked = !p.IsIndividual };
        _fisica = new RadioButton { Text = "Persona física", AutoSize = true, Margin = new Padding(16, 3, 3, 3), Checked = p.IsIndividual };
        var type = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        type.Controls.AddRange(new Control[] { _juridica, _fisica });
        _kit.Field("Tipo de entidad", type);
        // Only _juridica's event is hooked: in one panel both radio buttons flip together, so any
        // switch changes its Checked and one handler sees every change without running twice.
        _juridica.CheckedChanged += (_, _) => UpdateEntityType();
        // The residence type is shown as fixed text, and Save always writes ResidenceType "R".
        _kit.Info("Tipo de residencia", "Residente");

        _nif = _kit.Text("Identificador fiscal (NIF) *", p.Nif, 30, 200);
        _corporateName = _kit.Text("Razón social *", p.CorporateName, 80, FormKit.InputWidth);
        _tradeName = _kit.Text("Nombre comercial", p.TradeName, 40, FormKit.InputWidth);
        _name = _kit.Text("Nombre *", p.Name, 40, FormKit.InputWidth);
        _firstSurname = _kit.Text("Primer apellido *", p.FirstSurname, 40, FormKit.InputWidth);
        _secondSurname = _kit.Text("Segundo apellido", p.SecondSurname, 40, FormKit.InputWidth);
        _street = _kit.Text("Dirección *", p.Address.Street, 80, FormKit.InputWidth);
        _postCode = _kit.Text("Código postal *", p.Address.PostCode, 5, 90);
        _town = _kit.Text("Población *", p.Address.Town, 50, FormKit.InputWidth);
        _province = _kit.Text("Provincia *", p.Address.Province, 20, 220);
        _kit.Info("País", "España");

        _kit.Section("Contacto", "Opcional. Si lo escribe, aparece en sus facturas.");
        _web = _kit.Text("Web", p.Contact.Web, 60, FormKit.InputWidth);
        _email = _kit.Text("Correo electrónico", p.Contact.Email, 60, FormKit.InputWidth);
        _person = _kit.Text("Persona de contacto", p.Contact.Person, 40, FormKit.InputWidth);

        _kit.Section("Cuenta de abono habitual",
            "Cuenta donde le pagan las facturas (transferencia). Se propone en cada factura nueva.");
        _iban = _kit.Text("Código IBAN *", b.Iban, 42, 320);
        _bic = _kit.Text("Código SWIFT (BIC) *", b.Bic, 11, 160);
        _bankStreet = _kit.Text("Dirección del banco *", b.Address.Street, 80, FormKit.InputWidth);
        _bankPostCode = _kit.Text("Código postal del banco *", b.Address.PostCode, 5, 90);
        _bankTown = _kit.Text("Población del banco *", b.Address.Town, 50, FormKit.InputWidth);
        _bankProvince = _kit.Text("Provincia del banco *", b.Address.Province, 20, 220);
        _kit.Info("País", "España");
        // Run after every row exists, to hide the rows of the other entity type.
        UpdateEntityType();

        _page = _kit.CreatePage(_summary);

        var save = new Button { Text = "Guardar", AutoSize = true, Padding = new Padding(12, 2, 12, 2) };
        // Cancelar closes the dialog through its DialogResult without touching the store; Guardar
        // has none, so a failed validation leaves the dialog open.
        var cancel = new Button { Text = "Cancelar", AutoSize = true, Padding = new Padding(12, 2, 12, 2), DialogResult = DialogResult.Cancel };
        save.Click += (_, _) => Save();
        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true,
            Padding = new Padding(16, 8, 16, 8), BackColor = Color.FromArgb(245, 245, 245),
        };
        // RightToLeft: Cancelar, added first, ends up rightmost.
        footer.Controls.AddRange(new Control[] { cancel, save });

        // The page before the footer: docking lays out the last-added control first.
        Controls.Add(_page);
        Controls.Add(footer);
        // Enter runs Save, and Escape clicks Cancelar.
        AcceptButton = save;
        CancelButton = cancel;
        ResumeLayout(performLayout: true);
    }

    /// <summary>
    /// Toggles whole rows, so each label hides together with its box: corporate and trade name for
    /// a legal person, name and both surnames for a natural person. Hidden boxes keep their text
    /// while the dialog is open, but Save stores only the chosen type's fields.
    /// </summary>
    void UpdateEntityType()
    {
        bool fisica = _fisica.Checked;
        foreach (TextBox t in new[] { _corporateName, _tradeName }) _kit.Row(t).Visible = !fisica;
        foreach (TextBox t in new[] { _name, _firstSurname, _secondSurname }) _kit.Row(t).Visible = fisica;
    }

    /// <summary>The Guardar action: false, with the errors shown, when a field is wrong.</summary>
    internal bool Save()
    {
        // Each pair is a box and its error, null when valid. With ?? the format check runs only
        // after the required check passes: an empty NIF gets Required's message, while a non-empty
        // one is then judged by Validation.Nif.
        var checks = new List<(Control, string?)>
        {
            (_nif, Validation.Required(_nif.Text) ?? Validation.Nif(_nif.Text)),
            (_corporateName, Validation.Required(_corporateName.Text)),
            (_name, Validation.Required(_name.Text)),
            (_firstSurname, Validation.Required(_firstSurname.Text)),
            (_street, Validation.Required(_street.Text)),
            (_postCode, Validation.PostCode(_postCode.Text)),
            (_town, Validation.Required(_town.Text)),
            (_province, Validation.Required(_province.Text)),
            (_email, Validation.Email(_email.Text)),
            (_iban, Validation.Required(_iban.Text) ?? Validation.Iban(_iban.Text)),
            (_bic, Validation.Bic(_bic.Text)),
            (_bankStreet, Validation.Required(_bankStreet.Text)),
            (_bankPostCode, Validation.PostCode(_bankPostCode.Text)),
            (_bankTown, Validation.Required(_bankTown.Text)),
            (_bankProvince, Validation.Required(_bankProvince.Text)),
        };
        // Returns before anything is built, so an error never reaches the store.
        if (!_kit.Validate(_summary, _page, checks)) return false;

        bool fisica = _fisica.Checked;
        // A whole new EmisorData replaces the stored one. Fields of the other entity type are
        // written empty, so switching from jurídica to física drops the old razón social and
        // nombre comercial.
        _store.SaveEmisor(new EmisorData
        {
            Seller = new Party
            {
                PersonType = fisica ? "F" : "J",
                ResidenceType = "R",
                Nif = Validation.NormalizeNif(_nif.Text),
                CorporateName = fisica ? "" : MainForm.Trimmed(_corporateName),
                TradeName = fisica ? "" : MainForm.Trimmed(_tradeName),
                Name = fisica ? MainForm.Trimmed(_name) : "",
                FirstSurname = fisica ? MainForm.Trimmed(_firstSurname) : "",
                SecondSurname = fisica ? MainForm.Trimmed(_secondSurname) : "",
                Address = AddressOf(_street, _postCode, _town, _province),
                Contact = new Contact { Web = MainForm.Trimmed(_web), Email = MainForm.Trimmed(_email), Person = MainForm.Trimmed(_person) },
            },
            Bank = new BankAccount
            {
                Iban = Validation.FormatIban(_iban.Text),
                Bic = MainForm.Trimmed(_bic).ToUpperInvariant(),
                Address = AddressOf(_bankStreet, _bankPostCode, _bankTown, _bankProvince),
            },
        });
        // Set only after the store has been written; on a form shown with ShowDialog this closes
        // it and hands OK to the caller.
        DialogResult = DialogResult.OK;
        return true;
    }

    /// <summary>
    /// Shared by the seller and bank addresses, so both are read the same way.
    /// </summary>
    static Address AddressOf(TextBox street, TextBox postCode, TextBox town, TextBox province) => new()
    {
        Street = MainForm.Trimmed(street), PostCode = MainForm.Trimmed(postCode), Town = MainForm.Trimmed(town),
        Province = MainForm.Trimmed(province),
    };

    // Exposed for tests.
    internal TextBox NifBox => _nif;
    internal TextBox CorporateNameBox => _corporateName;
    internal TextBox StreetBox => _street;
    internal TextBox PostCodeBox => _postCode;
    internal TextBox TownBox => _town;
    internal TextBox ProvinceBox => _province;
    internal TextBox EmailBox => _email;
    internal TextBox IbanBox => _iban;
    internal TextBox BicBox => _bic;
    internal TextBox BankStreetBox => _bankStreet;
    internal TextBox BankPostCodeBox => _bankPostCode;
    internal TextBox BankTownBox => _bankTown;
    internal TextBox BankProvinceBox => _bankProvince;
    /// <summary>
    /// Null while the summary is hidden, whatever text it last held.
    /// </summary>
    internal string? ValidationSummary => _summary.Visible ? _summary.Text : null;
}
