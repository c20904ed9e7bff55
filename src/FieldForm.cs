using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FacturaeZen;

/// <summary>One captioned input with an inline validation label.</summary>
internal sealed class FieldRow
{
    public string Caption { get; }
    public string Prefix { get; set; } = "";
    public Control Input { get; }
    public Label Error { get; }
    private readonly Label _label;
    private bool _visible = true;

    public FieldRow(string caption, Label label, Control input, Label error)
    {
        // Trailing spaces and asterisks are removed for the summary, so "Nombre *" is listed as
        // "Nombre".
        Caption = caption.TrimEnd(' ', '*');
        _label = label;
        Input = input;
        Error = error;
    }

    /// <summary>True while showing a validation error.</summary>
    public bool HasError { get; private set; }

    /// <summary>Hidden fields are skipped by validation and never reported.</summary>
    public bool Visible
    {
        get => _visible;
        set
        {
            _visible = value;
            _label.Visible = Input.Visible = value;
            // Hiding keeps HasError and only hides the message. Showing the row again brings the
            // message back.
            Error.Visible = value && HasError;
        }
    }

    public void SetError(string message)
    {
        // Null clears the error; any other string, even "", counts as an error.
        HasError = message != null;
        Error.Text = message ?? "";
        Error.Visible = HasError && _visible;
        // For a composite input, only its direct TextBox children are tinted; deeper ones are not.
        foreach (var box in TextBoxes(Input))
            box.BackColor = message != null ? ErrorBack : SystemColors.Window;
    }

    private static IEnumerable<TextBox> TextBoxes(Control c) =>
        c is TextBox box ? new[] { box } : c.Controls.OfType<TextBox>();

    private static readonly Color ErrorBack = Color.FromArgb(255, 235, 235);
}

/// <summary>Grid of captioned inputs with inline per-field error reporting.
/// Every form page is a vertically scrolling list of these rows.</summary>
internal sealed class FormKit
{
    public static readonly Font NormalFont    = new("Segoe UI", 10f);
    public static readonly Font TitleFont     = new("Segoe UI Semibold", 14f);
    public static readonly Font SmallFont     = new("Segoe UI", 9f);
    public static readonly Font BoldFont      = new("Segoe UI Semibold", 10f);
    public static readonly Color TitleColor   = Color.FromArgb(0, 70, 140);
    public static readonly Color ErrorColor   = Color.FromArgb(190, 0, 0);
    public static readonly Color NoticeBack   = Color.FromArgb(255, 244, 206);
    public const int InputWidth = 400;

    private static Icon _appIcon;

    /// <summary>The application icon, taken from the running executable so every
    /// window (dialogs included) shows the same one.</summary>
    public static Icon AppIcon => _appIcon ??= Icon.ExtractAssociatedIcon(Application.ExecutablePath);

    public TableLayoutPanel Table { get; }
    public List<FieldRow> Rows { get; } = new();
    private readonly int _labelWidth;

    public FormKit(bool nested = false)
    {
        // Nested tables use a narrower label column and no padding so they fit inside another
        // table's input column.
        _labelWidth = nested ? 196 : 220;
        Table = new TableLayoutPanel
        {
            ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = nested ? DockStyle.None : DockStyle.Top,
            Padding = nested ? Padding.Empty : new Padding(24, 8, 24, 24),
            Margin = Padding.Empty,
        };
        // The extra 10 covers the label's right margin of 8.
        Table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, _labelWidth + 10));
        Table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        Table.SuspendLayout();   // resumed in Done(): no layout work per added row
    }

    public void Done() => Table.ResumeLayout(true);

    /// <summary>Wraps the rows in a scrolling page, optionally with a fixed header.</summary>
    public Panel CreatePage(Control top = null)
    {
        // Resumes layout here, so every row must be added before CreatePage is called.
        Done();
        var page = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White };
        // Docked order matters: the header, added last, stays above the grid.
        page.Controls.Add(Table);
        if (top != null)
            page.Controls.Add(top);
        return page;
    }

    public void Section(string title, string note = null)
    {
        Span(new Label
        {
            Text      = title,
            AutoSize  = true,
            Font      = TitleFont,
            ForeColor = TitleColor,
            Margin    = new Padding(0, Table.RowCount == 0 ? 8 : 24, 0, note == null ? 8 : 0),
        });
        if (note != null)
            Span(new Label
            {
                Text      = note, AutoSize = true, ForeColor = Color.DimGray, Font = SmallFont,
                Margin    = new Padding(0, 2, 0, 8),
            });
    }

    /// <summary>Adds a full-width element (section title, separator…) spanning both columns.</summary>
    public void Span(Control c)
    {
        // RowCount is raised first, so RowCount - 1 is the new row's index.
        Table.RowCount++;
        Table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Table.Controls.Add(c, 0, Table.RowCount - 1);
        Table.SetColumnSpan(c, 2);
    }

    /// <summary>Adds explanatory text under the input column (description / colour legend).</summary>
    public void Note(Control c)
    {
        Table.RowCount++;
        Table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Table.Controls.Add(c, 1, Table.RowCount - 1);
    }

    public TextBox Text(string caption, string value, int maxLength, int width = InputWidth, string cue = null)
    {
        var box = new TextBox { Text = value, Width = width, MaxLength = maxLength };
        if (cue != null)
            Cue(box, cue);
        return (TextBox)Field(caption, box).Input;
    }

    public FieldRow Field(string caption, Control input)
    {
        var label = new Label
        {
            Text        = caption, AutoSize = false, Width = _labelWidth, Height = 28,
            TextAlign   = ContentAlignment.MiddleLeft,
            Margin      = new Padding(0, 3, 8, 3),
        };
        var error = new Label
        {
            AutoSize    = true, ForeColor = ErrorColor, Font = SmallFont, Visible = false,
            MaximumSize = new Size(520, 0), Margin = new Padding(0, 0, 0, 4),
        };
        input.Margin = new Padding(0, 4, 0, 4);
        // Each field takes two rows: the label and input, then the error label under the input
        // column.
        Table.RowCount += 2;
        Table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Table.Controls.Add(label, 0, Table.RowCount - 2);
        Table.Controls.Add(input, 1, Table.RowCount - 2);
        Table.Controls.Add(error, 1, Table.RowCount - 1);
        var row = new FieldRow(caption, label, input, error);
        Rows.Add(row);
        return row;
    }

    /// <summary>
    /// Throws InvalidOperationException for an input not added through Field.
    /// </summary>
    public FieldRow Row(Control input) => Rows.First(r => r.Input == input);

    /// <summary>Read-only line (e.g. role: issuer).</summary>
    public Label Info(string caption, string value)
    {
        var label = new Label { Text = value, AutoSize = true, Padding = new Padding(0, 4, 0, 4) };
        Field(caption, label);
        return label;
    }

    /// <summary>Summary block shown at the top of a page when validation fails.</summary>
    public static Label CreateSummary() => new()
    {
        Dock      = DockStyle.Top,
        AutoSize  = true,
        Visible   = false,
        BackColor = Color.FromArgb(255, 235, 235),
        ForeColor = ErrorColor,
        Padding   = new Padding(24, 10, 24, 10),
        MaximumSize = new Size(900, 0),
    };

    /// <summary>Marks each rule failure inline, shows a summary at the top and
    /// scrolls back up so the person sees all the problems at once. False when
    /// the page cannot continue.</summary>
    public bool Validate(Label summary, ScrollableControl page, IEnumerable<(Control, string)> checks)
        => Validate(summary, page, Rows, checks);

    public static bool Validate(Label summary, ScrollableControl page, IList<FieldRow> rows,
        IEnumerable<(Control Input, string Error)> checks)
    {
        // Every marker is cleared first so fields already fixed lose their old errors.
        foreach (var r in rows)
            r.SetError(null);
        foreach (var (input, error) in checks)
        {
            // A check whose input is not in rows throws here.
            var row = rows.First(r => r.Input == input);
            // Only the first failing check per row is shown, and hidden rows are never marked.
            if (error != null && row.Visible && !row.HasError)
                row.SetError(error);
        }
        // Taken in row order, so the summary and the focus follow the page layout, not the order
        // of the checks.
        var errored = rows.Where(r => r.HasError).ToList();
        summary.Visible = errored.Count > 0;
        if (errored.Count == 0)
            return true;
        summary.Text = (errored.Count == 1 ? "Hay 1 campo que corregir:" : $"Hay {errored.Count} campos que corregir:")
                     + "\n" + string.Join("\n", errored.Select(r => $"•  {r.Prefix}{r.Caption}: {r.Error.Text}"));
        // Scrolls to the top, where the summary is docked.
        page.AutoScrollPosition = new Point(0, 0);
        var first = errored[0];
        (first.Input as TextBox ?? first.Input.Controls.OfType<TextBox>().FirstOrDefault() ?? first.Input).Focus();
        return false;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, string lParam);

    /// <summary>Placeholder text inside an empty input.</summary>
    public static void Cue(TextBox box, string hint)
    {
        // Mono has no user32: there the box simply shows no cue. Left to fly out of HandleCreated,
        // the exception makes Mono dispose a box added to a window already shown.
        void Set() { try { SendMessage(box.Handle, 0x1501, 1, hint); } catch (EntryPointNotFoundException) { } }   // EM_SETCUEBANNER
        // Reading Handle would force the window to be created early, so the cue waits for
        // HandleCreated. That event fires again if the handle is recreated, which reapplies the
        // cue.
        if (box.IsHandleCreated)
            Set();
        else
            box.HandleCreated += (_, _) => Set();
    }
}
