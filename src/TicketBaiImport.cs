using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace FacturaeZen;

/// <summary>
/// Reads the PDF that FakturaBAI (Gipuzkoa's TicketBAI provider) generates for a TicketBAI
/// invoice and turns its text back into an invoice for Facturae Zen.
///
/// Only complete invoices with VAT at 21 % and without discounts, equivalence surcharge or
/// retention can be imported; anything else is reported as a problem.
/// </summary>
internal static class TicketBaiImport
{
    public sealed class Result
    {
        public Invoice Invoice { get; } = new Invoice();
        public string TicketBaiId { get; set; } = "";
        public List<string> Problems { get; } = new List<string>();
        public List<string> Notes { get; } = new List<string>();
        public decimal PdfBase { get; set; }
        public decimal PdfTax { get; set; }
        public decimal PdfTotal { get; set; }
        public bool TotalsMatch { get; set; }
    }

    public static Result Read(string path)
    {
        int pages;
        // Only the first page is parsed; extra pages give a note, not a problem.
        Result r = Parse(PdfFields.Read(path, out pages));
        if (pages > 1)
            r.Notes.Add(string.Format("El PDF tiene {0} páginas: solo se ha leído la primera.", pages));
        // The file name only adds a note; it never stops the import.
        if (Regex.IsMatch(Path.GetFileName(path), "anulad|baliogab", RegexOptions.IgnoreCase))
            r.Notes.Add("El nombre del archivo dice «anulada»: compruebe que la factura sigue siendo válida.");
        return r;
    }

    // --- the layout, as the text parser sees it (PDF points; y counts from the bottom) --------
    //
    // FakturaBAI's sale PDF: at the top right (y > 760, x 400..420) the series and number, the
    // issue date, the operation date and the invoice type, in that order downwards; the issuer's
    // details at the left (y 665..750, x < 300) and the recipient's at the right; one row per
    // line between y 300 and 645; the totals at the foot (y < 260), each label with its amount
    // at x > 420 on the same height.

    internal static Result Parse(List<PdfField> fields)
    {
        Result result = new Result();
        Invoice inv = result.Invoice;
        // Either a "TBAI-" field or the text "Zenbateko osoa" is enough to go on. Otherwise the
        // result holds one problem and an empty invoice.
        if (!fields.Any(f => f.Text.StartsWith("TBAI-")) &&
            !fields.Any(f => f.Text.Contains("Zenbateko osoa")))
        {
            result.Problems.Add("Este PDF no parece una factura de FakturaBAI (TicketBAI de Gipuzkoa).");
            return result;
        }
        result.TicketBaiId = fields.FirstOrDefault(f => f.Text.StartsWith("TBAI-"))?.Text ?? "";

        // Invoice number and dates on the right of the header, in descending y order:
        List<string> header = fields.Where(f => f.Y > 760 && f.X > 400 && f.X < 420)
            .OrderByDescending(f => f.Y).Select(f => f.Text).ToList();
        // The header must hold number, issue date and operation date; the invoice type is
        // optional.
        if (header.Count < 3)
        {
            result.Problems.Add("No se encuentran el número y las fechas de la factura.");
            return result;
        }
        // The lazy prefix leaves the trailing digits to the number. "A-2024/0015" gives series
        // "A-2024/" and number "0015", with its leading zeros kept. When the pattern fails, both
        // groups read as empty strings.
        Match series = Regex.Match(header[0], @"^(.*?)\s*(\d+)$");
        if (!series.Success) result.Problems.Add("Número de factura no reconocido: «" + header[0] + "».");
        inv.Series = series.Groups[1].Value.Trim();
        inv.Number = series.Groups[2].Value;
        DateTime? d;
        if ((d = Date(header[1])) != null) inv.IssueDate = d.Value; else result.Problems.Add("Fecha de emisión no reconocida: «" + header[1] + "».");
        // An operation date is kept only when it parses and differs from the issue date. An
        // unreadable one is dropped without a problem.
        if ((d = Date(header[2])) != null && d.Value != inv.IssueDate) inv.OperationDate = d.Value;
        // When there is no fourth header field, the invoice is treated as complete.
        if (header.Count > 3 && !Regex.IsMatch(header[3], "Completa|Osoa", RegexOptions.IgnoreCase))
            result.Problems.Add("Tipo de factura «" + header[3] + "»: solo se pueden convertir facturas completas " +
                                "(no rectificativas ni simplificadas).");

        // The two party blocks (in lines of one or two columns):
        List<List<PdfField>> sellerLines = Lines(fields.Where(f => f.Y > 665 && f.Y < 750 && f.X < 300));
        // x < 300 and x ≥ 300 split the block, so no field belongs to both parties.
        List<List<PdfField>> buyerLines = Lines(fields.Where(f => f.Y > 665 && f.Y < 750 && f.X >= 300));
        inv.Seller = ReadParty(sellerLines, "emisor", result.Problems);
        inv.Buyer = ReadParty(buyerLines, "receptor", result.Problems);

        // The lines: one row per line, in columns by x: description, quantity, unit price,
        // discount, base, VAT % and equivalence surcharge. A description may wrap onto further
        // rows without quantity or price: those rows continue the line above.
        foreach (List<PdfField> row in Rows(fields.Where(f => f.Y > 300 && f.Y < 645)))
        {
            // Column ranges are half-open, so a field exactly on a boundary belongs to the
            // right-hand column. Fields at x ≥ 500 fall in no column.
            string Col(double from, double to) => string.Join(" ", row.Where(f => f.X >= from && f.X < to).Select(f => f.Text)).Trim();
            string description = Col(0, 230), qty = Col(230, 290), price = Col(290, 360),
                   discount = Col(360, 388), baseText = Col(388, 455), iva = Col(455, 480),
                   surcharge = Col(480, 500);
            // A row with neither quantity nor price extends the previous line's description. Such
            // a row before any line is dropped.
            if (qty.Length == 0 && price.Length == 0)
            {   // a continuation row: the rest of the description
                if (description.Length > 0 && inv.Lines.Count > 0)
                    inv.Lines[inv.Lines.Count - 1].Description += " " + description;
                continue;
            }
            InvoiceLine line = new InvoiceLine { Description = description };
            decimal? v;
            if ((v = Number(qty)) != null) line.Quantity = v.Value; else result.Problems.Add("Cantidad no reconocida: «" + qty + "» (" + description + ").");
            // A row with no price but with a base skips the note. Number("") is null there, so it
            // is reported as an unrecognised price.
            if (price.Length == 0 && baseText.Length == 0)
                result.Notes.Add("La línea «" + description + "» no tiene precio en el PDF: se importa con precio 0.");
            else if ((v = Number(price)) != null) line.UnitPrice = v.Value;
            else result.Problems.Add("Precio no reconocido: «" + price + "» (" + description + ").");
            // A discount that reads as zero ("0,00") is accepted. Any other text, readable or not,
            // is a problem; the surcharge check below follows the same rule.
            if (discount.Length > 0 && !((v = Number(discount)) != null && v.Value == 0))
                result.Problems.Add("La línea «" + description + "» tiene un descuento del " + discount + " %: Facturae Zen no admite descuentos.");
            // VAT is checked only when its column or the price is present. An empty VAT next to a
            // price counts as not 21.
            if (iva.Length > 0 || price.Length > 0)
            {
                if ((v = Number(iva)) == null || v.Value != Invoice.VatRate)
                    result.Problems.Add("La línea «" + description + "» tiene IVA «" + iva + "»: Facturae Zen solo admite IVA 21 %.");
            }
            if (surcharge.Length > 0 && !((v = Number(surcharge)) != null && v.Value == 0))
                result.Problems.Add("La línea «" + description + "» tiene recargo de equivalencia: Facturae Zen no lo admite.");
            // A base that differs from quantity × price is only a note; the line is left
            // unchanged.
            if ((v = Number(baseText)) != null && v.Value != line.LineBase)
                result.Notes.Add("Base de la línea «" + description + "»: el PDF dice " + Amounts.Money(v.Value) +
                                 ", cantidad × precio = " + Amounts.Money(line.LineBase) + ".");
            inv.Lines.Add(line);
        }
        if (inv.Lines.Count == 0) result.Problems.Add("No se encuentran líneas de detalle.");

        // "Base imponible", "Cuota IVA" and "Importe total" have a left-hand partner ("Precio unidad",
        // "Porcentaje", "Contravalor € (…)") at the same height; the totals are the amount at x > 420.
        decimal? Amount(string label, out string labelText)
        {
            // The label must lie in the foot (y < 260). Its amount is the first other field right
            // of x 420 within 3 points of the label's height.
            PdfField l = fields.FirstOrDefault(f => f.Y < 260 && f.Text.IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0);
            labelText = l?.Text ?? "";
            if (l == null) return null;
            PdfField value = fields.FirstOrDefault(f => f.X > 420 && !ReferenceEquals(f, l) && Math.Abs(f.Y - l.Y) < 3);
            return value != null ? Number(value.Text) : null;
        }

        // The totals at the foot of the page:
        result.PdfBase = Amount("Base imponible", out _) ?? 0;
        result.PdfTax = Amount("Cuota IVA", out _) ?? 0;
        result.PdfTotal = Amount("Importe total", out _) ?? 0;
        string retentionLabel;
        // "Retenci" matches the label with or without its accent. Any non-zero amount, of either
        // sign, is a problem.
        decimal? retention = Amount("Retenci", out retentionLabel);
        if (retention != null && retention.Value != 0)
            result.Problems.Add("La factura tiene retención IRPF (" + retentionLabel.TrimEnd(':') + " " +
                                Amounts.Money(Math.Abs(retention.Value)) + "): Facturae Zen no admite retenciones.");

        // Totals are compared only when there are no problems; otherwise TotalsMatch stays false.
        if (result.Problems.Count == 0)
        {
            result.TotalsMatch = inv.TaxableBase == result.PdfBase && inv.TaxAmount == result.PdfTax && inv.Total == result.PdfTotal;
            if (!result.TotalsMatch)
                result.Notes.Add("Los totales calculados no coinciden con los del PDF: base " + Amounts.Money(inv.TaxableBase) +
                                 " / " + Amounts.Money(result.PdfBase) + ", IVA " + Amounts.Money(inv.TaxAmount) + " / " +
                                 Amounts.Money(result.PdfTax) + ", total " + Amounts.Money(inv.Total) + " / " +
                                 Amounts.Money(result.PdfTotal) + ".");
            if (inv.Total <= 0) result.Problems.Add("El total de la factura no es positivo.");
        }
        return result;
    }

    // --- a party block: its rows from the top, as read:
    //   NIF (a row may hold the NIF followed by the name)
    //   name or corporate name
    //   street lines
    //   postcode and town (and province)
    //   further contact lines, of which the first with an "@" is the e-mail

    private static List<List<PdfField>> Lines(IEnumerable<PdfField> fields) { return Rows(fields, 3); }

    // Words → rows of words in reading order (PDF y grows upwards):
    private static List<List<PdfField>> Rows(IEnumerable<PdfField> fields, double tolerance = 2.5)
    {
        List<List<PdfField>> rows = new List<List<PdfField>>();
        // Each field is compared with the first field of the current row, not the last, so a row
        // cannot drift. With tolerance 2.5, fields at 700, 698 and 696 give two rows: 696 is 4
        // from 700, although only 2 from 698.
        foreach (PdfField f in fields.OrderByDescending(f => f.Y))
        {
            List<PdfField> row = rows.LastOrDefault();
            if (row != null && Math.Abs(row[0].Y - f.Y) <= tolerance) row.Add(f);
            else rows.Add(new List<PdfField> { f });
        }
        foreach (List<PdfField> row in rows) row.Sort((a, b) => a.X.CompareTo(b.X));
        return rows;
    }

    private static Party ReadParty(List<List<PdfField>> lines, string who, List<string> problems)
    {
        // Intra-Community VAT numbers come as "ES-…", optionally followed by "(SPAIN)": keep the bare NIF.
        string Clean(string t)
        {
            t = Regex.Replace(t.Trim(), @"^ES-(?=[A-Z0-9])", "");
            return Regex.Replace(t, @"\s*\((SPAIN|ESPAÑA)\)$", "", RegexOptions.IgnoreCase);
        }
        Party p = new Party();
        List<string> col = new List<string>();
        foreach (List<PdfField> line in lines)
        {
            // A row whose first word looks like a NIF and holds more words gives two entries, NIF
            // and name. This keeps the entry order NIF, name, street, postcode.
            if (line.Count > 1 && LooksLikeNif(Clean(line[0].Text)))
                col.AddRange(new[] { Clean(line[0].Text), string.Join(" ", line.Skip(1).Select(f => f.Text)) });
            else
                col.Add(Clean(string.Join(" ", line.Select(f => f.Text))));
        }
        // Fewer than four entries, or a first entry that is not a NIF, gives a problem and an
        // empty party.
        if (col.Count < 4 || !LooksLikeNif(col[0]))
        {
            problems.Add(col.Count == 0
                ? "No se encuentran los datos del " + who + "."
                : "No se reconoce el NIF del " + who + " («" + col[0] + "»). ¿Es extranjero? " +
                  "Facturae Zen solo admite NIF y direcciones de España.");
            return p;
        }
        p.Nif = Validation.NormalizeNif(col[0]);
        string name = col[1];
        // The postcode row is the last row starting with five digits and a space. It must come
        // after NIF and name (index 2 or more).
        int postLine = col.FindLastIndex(t => Regex.IsMatch(t, @"^\d{5}\s"));
        if (postLine < 2)
        {
            problems.Add("Dirección del " + who + " sin código postal español: «" + (col.Count > 0 ? col[col.Count - 1] : "") + "».");
            return p;
        }
        // Entries between name and postcode form the street, joined with ", ". With the postcode
        // at index 2 the street is empty.
        p.Address = SpanishAddress(string.Join(", ", col.Skip(2).Take(postLine - 2)), col[postLine]);
        p.Contact.Email = col.Skip(postLine + 1).FirstOrDefault(t => t.Contains("@"))?.Trim() ?? "";
        string nifProblem = Validation.Nif(p.Nif);
        if (nifProblem != null) problems.Add("NIF del " + who + " «" + p.Nif + "»: " + nifProblem);
        // A natural-person NIF is eight digits and a letter, or one of X Y Z K L M, seven digits
        // and a letter. Anything else is taken as a corporate name.
        if (IsPersonNif(p.Nif)) { p.PersonType = "F"; SplitPersonName(name, p); }
        else p.CorporateName = name;
        return p;
    }

    private static bool LooksLikeNif(string s)
    {
        return Regex.IsMatch(Validation.NormalizeNif(s), @"^[A-Z0-9]{8,9}$") && s.Any(char.IsDigit);
    }

    internal static bool IsPersonNif(string nif)
    {
        return Regex.IsMatch(nif, @"^(\d{8}|[XYZKLM]\d{7})[A-Z]$");
    }

    internal static void SplitPersonName(string full, Party p)
    {
        string[] words = full.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        // Surnames come first. Three or more words give two surnames, unless the NIF starts with
        // X, Y or Z, which gives one. The cap always leaves one word for the name: "A B C D" gives
        // surnames A and B and name "C D"; a single word has no surname.
        int surnames = words.Length >= 3 && !Regex.IsMatch(p.Nif, @"^[XYZ]") ? 2 : 1;
        surnames = Math.Min(surnames, Math.Max(words.Length - 1, 0));
        p.FirstSurname = surnames > 0 ? words[0] : "";
        p.SecondSurname = surnames > 1 ? words[1] : "";
        p.Name = string.Join(" ", words.Skip(surnames));
    }

    // The province is the end of the postcode line, matched as a whole word against the names of
    // the postcode's province, longest first; what comes before it is the town.
    internal static Address SpanishAddress(string street, string cpLine)
    {
        Address a = new Address { Street = street.Trim() };
        Match cp = Regex.Match(cpLine.Trim(), @"^(\d{5})\s+(.*)$");
        if (!cp.Success) { a.Town = cpLine.Trim(); return a; }
        a.PostCode = cp.Groups[1].Value;
        string rest = cp.Groups[2].Value.Trim();
        // The first two postcode digits index Provinces directly. 00, or a code beyond the table,
        // leaves the province empty and the whole rest as the town.
        int code = int.Parse(a.PostCode.Substring(0, 2), Inv);
        if (code < 1 || code >= Provinces.Length) { a.Town = rest; return a; }
        // Longest first, so "SANTA CRUZ DE TENERIFE" wins over "TENERIFE". Otherwise "Santa Cruz
        // de" would end up in the town.
        var candidates = Provinces[code].Aliases.Concat(new[] { Provinces[code].Name })
            .Select(Plain).OrderByDescending(p => p.Length);
        string restPlain = Plain(rest);
        foreach (string p in candidates)
            if (restPlain.EndsWith(" " + p) || restPlain == p)
            {
                // Plain maps each character to exactly one character, so a match's length in
                // restPlain is also its length in rest; both Substring calls depend on that.
                // "Donostia - Gipuzkoa" gives town "Donostia" (the trailing " -" trimmed) and
                // province "Gipuzkoa" as printed.
                a.Town = rest.Substring(0, rest.Length - p.Length).Trim().TrimEnd(',', '-').Trim();
                a.Province = rest.Substring(rest.Length - p.Length).Trim();
                // A line that names only the province also gives it as the town.
                if (a.Town.Length == 0) a.Town = a.Province;
                return a;
            }
        a.Town = rest; a.Province = Provinces[code].Name; // province not named: the one of the postcode
        return a;
    }

    private static string Plain(string s)
    {   // upper case without accents, for comparing place names:
        // Only the listed accented capitals are folded. Each maps to one character, so the length
        // is unchanged.
        return new string(s.ToUpperInvariant().Select(c => c switch
        {
            'À' or 'Á' or 'Ä' => 'A', 'È' or 'É' or 'Ë' => 'E', 'Ì' or 'Í' or 'Ï' => 'I',
            'Ò' or 'Ó' or 'Ö' => 'O', 'Ù' or 'Ú' or 'Ü' => 'U', 'Ñ' => 'N', 'Ç' => 'C', _ => c
        }).ToArray());
    }

    private static DateTime? Date(string s)
    {
        DateTime d;
        return DateTime.TryParseExact(s.Trim(), "dd/MM/yyyy", Inv, DateTimeStyles.None, out d) ? d : null;
    }

    internal static decimal? Number(string s)
    {
        string t = s.Replace("€", "").Replace("%", "").Replace(" ", "").Replace("\u00A0", "").Trim();
        // Empty text gives null, not 0, so callers can tell an empty column from a zero.
        if (t.Length == 0) return null;
        // Every dot is taken as a thousands separator and the comma as the decimal point.
        // "1.234,50 €" gives 1234.50 and "12.5" gives 125. A leading sign is kept.
        t = t.Replace(".", "").Replace(',', '.');
        decimal d;
        return decimal.TryParse(t, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Inv, out d) ? d : null;
    }

    // --- exercise mode: read every FakturaBAI PDF of a folder and report ------------------
    //
    // Nothing is written: each PDF is read as for an import, the resulting invoice is
    // generated and validated against the Facturae schema, and the verdict printed.

    public static int Run(string[] args, TextWriter output)
    {
        // args[0] is the mode switch and the path is args[1]. The exit code is 2 without a path
        // and 0 after any run, even when files need review.
        if (args.Length < 2) { output.WriteLine("Uso: --ticketbai <archivo.pdf | carpeta>"); return 2; }
        // Only the *.pdf files directly inside the folder are read. A path that is not a folder is
        // read as a single file.
        string[] files = Directory.Exists(args[1])
            ? Directory.GetFiles(args[1], "*.pdf") : new[] { args[1] };
        int ok = 0, bad = 0;
        foreach (string file in files.OrderBy(f => f))
        {
            Result r;
            // Only these exception types mark a file unreadable and let the run go on; any other
            // ends the run.
            try { r = Read(file); }
            catch (Exception ex) when (ex is FormatException || ex is IOException || ex is InvalidDataException || ex is ArgumentException)
            { output.WriteLine("ILEGIBLE  " + Path.GetFileName(file) + ": " + ex.Message); bad++; continue; }
            Invoice inv = r.Invoice;
            string xml = "";
            if (r.Problems.Count == 0)
            {   // generate and validate a copy with placeholder administrative centres and a test bank account:
                // Placeholder centres and a test bank account are supplied only so the schema
                // check can run; nothing is written. Seller, lines and address are the imported
                // invoice's own objects.
                Invoice copy = new Invoice
                {
                    Series = inv.Series, Number = inv.Number, IssueDate = inv.IssueDate,
                    OperationDate = inv.OperationDate, Seller = inv.Seller, Lines = inv.Lines,
                    Buyer = new Party { PersonType = inv.Buyer.PersonType, Nif = inv.Buyer.Nif,
                        CorporateName = inv.Buyer.CorporateName, Name = inv.Buyer.Name,
                        FirstSurname = inv.Buyer.FirstSurname, SecondSurname = inv.Buyer.SecondSurname,
                        Address = inv.Buyer.Address,
                        Centres = { new Centre { Role = Centre.OrganoGestor, Code = "L00000001", Name = "X" },
                                    new Centre { Role = Centre.UnidadTramitadora, Code = "L00000002", Name = "X" },
                                    new Centre { Role = Centre.OficinaContable, Code = "L00000003", Name = "X" } } },
                    Bank = SelfTest.TestEmisor().Bank
                };
                List<string> errors = FacturaeSchema.Validate(FacturaeWriter.Build(copy));
                xml = errors.Count == 0 ? "XSD ok" : "XSD: " + errors[0];
            }
            // A file counts as correct only with no problems, matching totals and a clean schema
            // check. Other notes do not affect it.
            bool good = r.Problems.Count == 0 && r.TotalsMatch && xml == "XSD ok";
            if (good) ok++; else bad++;
            output.WriteLine(string.Format("{0}  {1}  {2}{3}  {4:dd/MM/yyyy}{5}  {6} lín.  total {7}  {8}",
                good ? "OK     " : "REVISAR", Path.GetFileName(file), inv.Series, inv.Number, inv.IssueDate,
                inv.OperationDate == null ? "" : string.Format(" (op. {0:dd/MM/yyyy})", inv.OperationDate),
                inv.Lines.Count, Amounts.Money(inv.Total), xml));
            foreach (string p in r.Problems) output.WriteLine("           PROBLEMA: " + p);
            foreach (string n in r.Notes) output.WriteLine("           AVISO: " + n);
        }
        output.WriteLine(string.Format("{0} correctas, {1} con problemas o avisos, de {2}.", ok, bad, files.Length));
        return 0;
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Indexed by the first two postcode digits. The empty entry 0 keeps each province at its code,
    /// so the order must not change. Aliases are already in Plain form; names are folded when
    /// compared.
    /// </summary>
    private static readonly (string Name, string[] Aliases)[] Provinces =
    {
        ("", new string[0]),
        ("Araba/Álava", new[] { "ALAVA", "ARABA", "ARABA/ALAVA", "ALAVA/ARABA", "ARABA-ALAVA" }),
        ("Albacete", new string[0]),
        ("Alicante", new[] { "ALACANT", "ALICANTE/ALACANT" }),
        ("Almería", new string[0]),
        ("Ávila", new string[0]),
        ("Badajoz", new string[0]),
        ("Illes Balears", new[] { "BALEARES", "ISLAS BALEARES", "BALEARS" }),
        ("Barcelona", new string[0]),
        ("Burgos", new string[0]),
        ("Cáceres", new string[0]),
        ("Cádiz", new string[0]),
        ("Castellón", new[] { "CASTELLO", "CASTELLON/CASTELLO" }),
        ("Ciudad Real", new string[0]),
        ("Córdoba", new string[0]),
        ("A Coruña", new[] { "LA CORUNA", "CORUNA" }),
        ("Cuenca", new string[0]),
        ("Girona", new[] { "GERONA" }),
        ("Granada", new string[0]),
        ("Guadalajara", new string[0]),
        ("Gipuzkoa", new[] { "GUIPUZCOA" }),
        ("Huelva", new string[0]),
        ("Huesca", new string[0]),
        ("Jaén", new string[0]),
        ("León", new string[0]),
        ("Lleida", new[] { "LERIDA" }),
        ("La Rioja", new[] { "RIOJA" }),
        ("Lugo", new string[0]),
        ("Madrid", new string[0]),
        ("Málaga", new string[0]),
        ("Murcia", new string[0]),
        ("Navarra", new[] { "NAFARROA" }),
        ("Ourense", new[] { "ORENSE" }),
        ("Asturias", new string[0]),
        ("Palencia", new string[0]),
        ("Las Palmas", new string[0]),
        ("Pontevedra", new string[0]),
        ("Salamanca", new string[0]),
        ("S.C. Tenerife", new[] { "SANTA CRUZ DE TENERIFE", "TENERIFE" }),
        ("Cantabria", new string[0]),
        ("Segovia", new string[0]),
        ("Sevilla", new string[0]),
        ("Soria", new string[0]),
        ("Tarragona", new string[0]),
        ("Teruel", new string[0]),
        ("Toledo", new string[0]),
        ("Valencia", new[] { "VALENCIA/VALENCIA" }),
        ("Valladolid", new string[0]),
        ("Bizkaia", new[] { "VIZCAYA" }),
        ("Zamora", new string[0]),
        ("Zaragoza", new string[0]),
        ("Ceuta", new string[0]),
        ("Melilla", new string[0])
    };
}
