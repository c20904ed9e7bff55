// Stand-in for Windows' certificate picker (System.Security.Cryptography.X509Certificates.
// X509Certificate2UI.SelectFromCollection), which throws NotImplementedException on Mono.
// Compiled into the program only off Windows: a plain window listing the certificates.
using System;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace FacturaeZen;

internal static class X509Certificate2UI
{
    /// <summary>The chosen certificate, or an empty collection when cancelled. Single selection
    /// only, the one the program asks for.</summary>
    public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates,
        string title, string message, X509SelectionFlag selectionFlag, IntPtr hwndParent)
    {
        using var form = new Form
        {
            Text = title, Icon = FormKit.AppIcon, Font = FormKit.NormalFont, Size = new Size(760, 360),
            StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false, MinimizeBox = false,
        };
        // The selectionFlag argument is ignored in this stub and only one row can ever be chosen,
        // unlike the Windows picker, which lets several certificates be chosen when given
        // X509SelectionFlag.MultiSelection.
        var list = new ListView
        {
            View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false,
            Dock = DockStyle.Fill, GridLines = true,
        };
        list.Columns.Add("Emitido para", 300);
        list.Columns.Add("Emitido por", 260);
        list.Columns.Add("Válido hasta", 120);
        foreach (X509Certificate2 c in certificates)
            list.Items.Add(new ListViewItem(new[]
            {
                c.GetNameInfo(X509NameType.SimpleName, false), c.GetNameInfo(X509NameType.SimpleName, true),
                c.NotAfter.ToString("dd/MM/yyyy"),
            }));
        if (list.Items.Count > 0) list.Items[0].Selected = true;
        var ok = new Button { Text = "Aceptar", AutoSize = true, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancelar", AutoSize = true, DialogResult = DialogResult.Cancel };
        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true,
            Padding = new Padding(16, 8, 16, 8), BackColor = Color.FromArgb(245, 245, 245),
        };
        footer.Controls.AddRange(new Control[] { cancel, ok });
        form.Controls.Add(list);
        form.Controls.Add(new Label { Text = message, Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(12) });
        form.Controls.Add(footer);
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        list.DoubleClick += (_, _) => form.DialogResult = DialogResult.OK;

        var chosen = new X509Certificate2Collection();
        if (form.ShowDialog(Control.FromHandle(hwndParent)) == DialogResult.OK && list.SelectedIndices.Count > 0)
            chosen.Add(certificates[list.SelectedIndices[0]]);
        return chosen;
    }
}
