/*
 * Builds the editing panel for one invoice line: a header with its title and remove link, then a
 * FormKit table of inputs and read-only info rows. Typing in the quantity or price box reruns
 * Recompute. Recompute parses both through TryGetLine, shows the total, base and tax (or a dash),
 * and raises Changed. Load fills the inputs from an InvoiceLine, and Checks pairs each required
 * input with its problem text. The owner sets Index and CanRemove, and handles RemoveRequested.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace FacturaeZen
{
    // One invoice line: a header with its title and remove link, followed
    // by its fields stacked vertically.
    internal sealed class LineEditor : FlowLayoutPanel
    {
        private readonly FormKit _kit = new FormKit(true);
        private readonly Label _title = new Label
        {
            AutoSize = true,
            Font     = FormKit.BoldFont,
            Margin   = new Padding(0, 4, 16, 6)
        };
        private readonly LinkLabel _remove = new LinkLabel
        {
            Text     = "Quitar esta línea",
            AutoSize = true,
            Margin   = new Padding(0, 6, 0, 6)
        };

        public event Action Changed;
        public event Action<LineEditor> RemoveRequested;

        public TextBox Description { get; }
        public TextBox Quantity { get; }
        public TextBox Price { get; }
        public TextBox AdditionalInfo { get; }
        public TextBox FileReference { get; }

        private readonly Label _total, _base, _tax;

        public LineEditor()
        {
            FlowDirection = FlowDirection.TopDown;
            WrapContents  = false;
            AutoSize      = true;
            AutoSizeMode  = AutoSizeMode.GrowAndShrink;
            BackColor     = Color.FromArgb(0xF7, 0xF9, 0xFC);
            Padding       = new Padding(12, 6, 12, 10);
            Margin        = new Padding(0, 0, 0, 12);

            var header = new FlowLayoutPanel
            {
                AutoSize      = true,
                WrapContents  = false,
                Margin        = Padding.Empty
            };
            header.Controls.AddRange(new Control[] { _title, _remove });
            // The link only passes this editor to the owner; the editor never takes itself out of
            // its parent.
            _remove.LinkClicked += (_, __) => RemoveRequested?.Invoke(this);
            Controls.Add(header);

            Description  = new TextBox { Width = FormKit.InputWidth, Height = 52, Multiline = true,
                                         ScrollBars = ScrollBars.Vertical, MaxLength = 2500 };
            _kit.Field("Descripción corta *", Description);
            Quantity     = _kit.Text("Cantidad *", "1", 20, 120, null);
            Price        = _kit.Text("Precio unitario (€, sin IVA) *", "", 20, 160,
                                    "ej. 12548,51 o -300");
            _total       = _kit.Info("Importe total", "—");
            _kit.Info("Importe bruto", "= importe total");
            AdditionalInfo = _kit.Text("Información adicional", "", 2500, FormKit.InputWidth, null);
            FileReference  = _kit.Text("Referencia expediente", "", 20, 220,
                                       "máx. 20 caracteres");
            _kit.Info("Impuesto", "IVA (01)");
            _kit.Info("Tipo impositivo", "21 %");
            _base        = _kit.Info("Base imponible", "—");
            _tax         = _kit.Info("Cuota de IVA", "—");
            // The chained assignment makes all three computed labels bold.
            _total.Font = _base.Font = _tax.Font = FormKit.BoldFont;
            _kit.Done();
            Controls.Add(_kit.Table);

            // The handlers are attached after the boxes get their starting text, so the explicit
            // Recompute below fills the labels for the default quantity of 1. Changed fires then
            // too, before anyone can have subscribed.
            Quantity.TextChanged += (_, __) => Recompute();
            Price.TextChanged    += (_, __) => Recompute();
            Recompute();
        }

        public IList<FieldRow> Rows => _kit.Rows;

        /// <summary>
        /// Setting Quantity and Price raises TextChanged, so the labels refresh and Changed can
        /// fire twice during one Load. The two formats keep up to 4 and 6 decimals, the same
        /// precision the parsers accept.
        /// </summary>
        public void Load(InvoiceLine line)
        {
            Description.Text    = line.Description;
            Quantity.Text       = Amounts.Input(line.Quantity,  "0.####");
            Price.Text          = Amounts.Input(line.UnitPrice, "0.00####");
            AdditionalInfo.Text = line.AdditionalInfo;
            FileReference.Text  = line.FileReference;
        }

        /// <summary>
        /// Quantity is left out because it starts as "1", which would make a new line never count
        /// as empty.
        /// </summary>
        public bool IsEmpty =>
            Description.Text.Trim().Length == 0 && Price.Text.Trim().Length == 0;

        /// <summary>
        /// Write-only. A value of 2 gives the title "Línea 2" and prefixes every row with "Línea 2
        /// – ".
        /// </summary>
        public int Index
        {
            set
            {
                _title.Text = $"Línea {value}";
                foreach (var row in _kit.Rows)
                    row.Prefix = $"Línea {value} – ";
            }
        }

        public bool CanRemove { set => _remove.Visible = value; }

        /// <summary>
        /// This is a lazy iterator, so nothing is parsed until the caller enumerates it. The out
        /// value is only needed by the helpers' signatures and is discarded.
        /// </summary>
        public IEnumerable<(Control Where, string Problem)> Checks()
        {
            yield return (Description, Validation.Required(Description.Text));
            decimal value;
            yield return (Quantity, QuantityError(out value));
            yield return (Price, PriceError(out value));
        }

        public InvoiceLine TryGetLine()
        {
            decimal q, p;
            // With ||, price is parsed only when quantity passes. Reaching the return therefore
            // means both parsed, so q and p are set.
            if (QuantityError(out q) != null || PriceError(out p) != null)
                return null;
            return new InvoiceLine
            {
                Description    = Description.Text.Trim(),
                Quantity       = q,
                UnitPrice      = p,
                AdditionalInfo = AdditionalInfo.Text.Trim(),
                FileReference  = FileReference.Text.Trim()
            };
        }

        private string QuantityError(out decimal q)
        {
            var error = Amounts.Parse(Quantity.Text, 4, out q);
            // A parse error takes priority. Otherwise a quantity of "0" or below is rejected,
            // while price has no sign check, so "-300" is accepted.
            if (error == null && q <= 0m) error = "La cantidad debe ser mayor que cero.";
            return error;
        }

        private string PriceError(out decimal p) =>
            Amounts.Parse(Price.Text, 6, out p);

        private void Recompute()
        {
            var line = TryGetLine();
            // Total and base always show the same figure, matching the fixed "= importe total"
            // row. A dash means quantity or price does not parse.
            _total.Text = _base.Text = (line == null) ? "—" : Amounts.Money(line.TotalCost);
            _tax.Text   = (line == null) ? "—" : Amounts.Money(line.TaxAmount);
            Changed?.Invoke();
        }
    }
}
