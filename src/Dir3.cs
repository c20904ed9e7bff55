/*
 * Dialog for looking up DIR3 unit codes in the public FACe directory. The user types an
 * administration name, the search runs off the UI thread through Dir3Search, and the matching
 * relations fill a list from which one row is picked. Dir3Relation holds one result row. The form
 * keeps the last results in _results and, on confirmation, exposes the picked relation through
 * Chosen with DialogResult OK. List rows are added in the same order as _results, which lets a
 * selected row index read the relation back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FacturaeZen;

/// <summary>Una relación órgano gestor – unidad tramitadora – oficina contable.</summary>
sealed class Dir3Relation
{
    public bool Active { get; set; }
    public string OgCode { get; set; } = "";
    public string OgName { get; set; } = "";
    public string UtCode { get; set; } = "";
    public string UtName { get; set; } = "";
    public string OcCode { get; set; } = "";
    public string OcName { get; set; } = "";
    public string Nif { get; set; } = "";
    public string Administration { get; set; } = "";
}

sealed class Dir3Form : Form
{
    /// <summary>
    /// Stays null until a row is confirmed, and remains null if the dialog is cancelled.
    /// </summary>
    public Dir3Relation? Chosen { get; private set; }

    readonly TextBox _text = new() { Width = 420 };
    readonly Button _search = new() { Text = "Buscar en FACe", AutoSize = true, Padding = new Padding(8, 0, 8, 0) };
    readonly Label _status = new()
    {
        AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(0, 6, 0, 6),
        MaximumSize = new Size(900, 0),
    };
    /// <summary>
    /// Passed to every search and compared with the first result to build the status note. It may
    /// be empty.
    /// </summary>
    readonly string _nif;
    readonly ListView _list = new()
    {
        View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false,
        Dock = DockStyle.Fill, GridLines = true,
    };
    readonly Button _use = new() { Text = "Usar estos códigos", AutoSize = true, Padding = new Padding(12, 2, 12, 2), Enabled = false };
    /// <summary>
    /// Replaced on each search. Its indices match the list rows for the first 500 entries.
    /// </summary>
    List<Dir3Relation> _results = new();

    public Dir3Form(string name, string nif)
    {
        _nif = nif;
        Text = "Facturae Zen – Buscar códigos DIR3 en FACe";
        Icon = FormKit.AppIcon;
        Font = FormKit.NormalFont;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1100, 620);
        MinimumSize = new Size(700, 400);
        ShowInTaskbar = false;
        MinimizeBox = false;
        AutoScaleMode = AutoScaleMode.Dpi;

        var top = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Padding = new Padding(16, 12, 16, 4),
        };
        top.Controls.Add(new Label
        {
            AutoSize = true, MaximumSize = new Size(1000, 0), Margin = new Padding(0, 0, 0, 8),
            Text = "Escriba el nombre de la administración (por ejemplo «Ayuntamiento de Cáceres» o «Universidad del País Vasco»). Se consulta el directorio público de FACe por Internet: solo se envía el texto buscado."
        });
        var searchrow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        searchrow.Controls.AddRange(new Control[] { _text, _search });
        top.Controls.Add(searchrow);
        top.Controls.Add(_status);

        _list.Columns.Add("Órgano gestor", 260);
        _list.Columns.Add("Unidad tramitadora", 280);
        _list.Columns.Add("Oficina contable", 260);
        _list.Columns.Add("NIF", 100);
        _list.Columns.Add("Administración", 180);

        var listPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 0, 16, 0) };
        listPanel.Controls.Add(_list);

        var cancel = new Button { Text = "Cancelar", AutoSize = true, Padding = new Padding(12, 2, 12, 2), DialogResult = DialogResult.Cancel };
        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true,
            Padding = new Padding(16, 8, 16, 8), BackColor = Color.FromArgb(245, 245, 245),
        };
        // With right-to-left flow, Cancel is added first so it sits at the right edge, with the
        // use button to its left.
        footer.Controls.AddRange(new Control[] { cancel, _use });

        // The Fill panel is added before the top and bottom bars so it only takes the space they
        // leave.
        Controls.Add(listPanel);
        Controls.Add(top);
        Controls.Add(footer);
        CancelButton = cancel;
        // Enter starts a search until a row gets selected.
        AcceptButton = _search;

        _text.Text = name.Trim();
        _search.Click += async (_, _) => await SearchAsync();
        _use.Click += (_, _) => Use();
        _list.DoubleClick += (_, _) => Use();
        // Once a row is selected, Enter confirms it. Typing in the box switches Enter back to
        // searching.
        _list.SelectedIndexChanged += (_, _) => { _use.Enabled = _list.SelectedIndices.Count > 0; AcceptButton = _use.Enabled ? _use : _search; };
        _text.TextChanged += (_, _) => AcceptButton = _search;
        // When the dialog opens with a name already filled in, it searches at once. Otherwise it
        // just puts the cursor in the box.
        Shown += async (_, _) =>
        {
            if (_text.Text.Length > 0) await SearchAsync();
            else _text.Focus();
        };
    }

    async Task SearchAsync()
    {
        // The text and NIF are copied into locals on the UI thread because the worker task must
        // not touch the controls.
        var query = _text.Text;
        var nif = _nif;
        _search.Enabled = false;
        _use.Enabled = false;
        _list.Items.Clear();
        _status.ForeColor = Color.DimGray;
        _status.Text = "Buscando en FACe…";
        Cursor = Cursors.WaitCursor;
        try
        {
            // The await resumes on the UI thread, so the list can be filled directly afterwards.
            _results = await Task.Run(() => Dir3Search.Search(query, nif));

            _list.BeginUpdate();
            // Only the first 500 rows are added, so a row index is still a valid index into
            // _results.
            foreach (var r in _results.Take(500))
                _list.Items.Add(new ListViewItem(new[]
                {
                    r.OgCode + " – " + r.OgName, r.UtCode + " – " + r.UtName, r.OcCode + " – " + r.OcName,
                    r.Nif, r.Administration,
                }));
            _list.EndUpdate();
            // Only the first result is compared, after normalizing both NIFs. The note is added
            // when that top result carries the given NIF.
            var exact = nif.Length > 0 && _results.Count > 0 &&
                Validation.NormalizeNif(_results[0].Nif) == Validation.NormalizeNif(nif);
            _status.Text = (_results.Count switch
            {
                0 => "No se ha encontrado nada. Pruebe con otra palabra del nombre (mejor con acentos: «Cáceres», «País»).",
                1 => "1 resultado. Compruebe que es la unidad que le pidió el cliente.",
                _ when _results.Count > 500 => $"{_results.Count} resultados (se muestran 500): escriba un nombre más concreto.",
                _ => $"{_results.Count} resultados. Elija la unidad que le indicó el cliente (doble clic o «Usar estos códigos»).",
            }) + (exact ? " Primero los del NIF " + nif + "." : "");
            // A row is selected automatically only when there is exactly one result. With more,
            // the user has to choose.
            if (_list.Items.Count > 0) _list.Items[0].Selected = _results.Count == 1;
        }
        catch (Exception e) when (e is WebException or ArgumentException or AggregateException or System.IO.IOException)
        {
            _status.ForeColor = FormKit.ErrorColor;
            // An ArgumentException message is shown as it is. Network and IO failures get a
            // generic text plus the underlying message, taken from the inner exception of an
            // AggregateException.
            _status.Text = e is ArgumentException _ ? e.Message :
                "No se pudo consultar FACe. Compruebe la conexión a Internet e inténtelo de nuevo. (" +
                (e is AggregateException aggregate ? aggregate.InnerException?.Message : e.Message) + ")";
        }
        finally
        {
            // Runs after success and failure alike. The use button stays disabled until a row is
            // selected again.
            Cursor = Cursors.Default;
            _search.Enabled = true;
        }
    }

    void Use()
    {
        // Guards against a double-click on an empty part of the list.
        if (_list.SelectedIndices.Count == 0) return;
        Chosen = _results[_list.SelectedIndices[0]];
        DialogResult = DialogResult.OK;
    }
}
