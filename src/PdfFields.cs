/*
 * Pulls positioned text out of the first page of a PDF by scanning the raw file with regular
 * expressions. Read first decodes the bytes as Latin-1, so every string offset equals a byte
 * offset. It then indexes the objects and follows the page to its resources, form XObjects and
 * content streams, inflating streams where needed. While it tokenizes the page content, it tracks
 * the current transformation matrix through q, Q and cm. Each Do that paints a form XObject adds
 * one field per text-show inside that form, and all of them are placed at the matrix translation.
 * The fields are returned top to bottom, then left to right.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace FacturaeZen
{
    /// <summary>Texto de un PDF con la posición del margen izquierdo de cada campo.</summary>
    internal sealed class PdfField
    {
        /// <summary>
        /// X and Y are the translation of the transformation matrix in effect when the form was
        /// painted, not the position of the text inside the form.
        /// </summary>
        public PdfField(double x, double y, double width, string text) { X = x; Y = y; Width = width; Text = text; }

        public double X { get; }
        public double Y { get; }
        public double Width { get; }
        public string Text { get; }

        /// <summary>
        /// Prints Y before X, each padded to 7 characters with one decimal, which suits a
        /// row-by-row listing.
        /// </summary>
        public override string ToString() => string.Format("{0,7:0.0} {1,7:0.0}  {2}", Y, X, Text);
    }

    internal static class PdfFields
    {
        /// <summary>
        /// Latin-1 maps every byte to exactly one char, which the stream slicing depends on;
        /// WinAnsi decodes only the shown strings, and the invariant culture keeps number parsing
        /// independent of locale.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        private static readonly Encoding WinAnsi = Encoding.GetEncoding(1252);
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// pageCount counts every page object, even though fields are read from the first page
        /// only.
        /// </summary>
        public static List<PdfField> Read(string path, out int pageCount)
        {
            string p = Path.GetFullPath(path).Replace('/', '\\');
            // Long local paths get the \\?\ prefix. That prefix takes only full paths with
            // backslashes, which is why the path is made full and slashes are converted first.
            if (p.Length >= 248 && !p.StartsWith(@"\\")) p = @"\\?\" + p;

            var info = new FileInfo(p);
            // Files above 20,000,000 bytes are rejected before the whole file is read into memory.
            if (info.Length > 20_000_000)
                throw new FormatException("El PDF es demasiado grande para ser una factura de FakturaBAI.");

            byte[] bytes = File.ReadAllBytes(p);
            // At least 8 bytes and the "%PDF-" signature are required.
            if (bytes.Length < 8 || Latin1.GetString(bytes, 0, 5) != "%PDF-")
                throw new FormatException("El archivo no es un PDF.");

            // Because each byte becomes one char, an index into text is also an index into bytes,
            // and Stream relies on that when it copies raw data.
            string text = Latin1.GetString(bytes);
            var objects = new Dictionary<int, (int from, int to)>();
            // Only generation-0 objects are indexed; when a number appears twice, the later
            // definition overwrites the earlier one.
            foreach (Match m in Regex.Matches(text, @"(\d+)\s+0\s+obj\b"))
            {
                int end = text.IndexOf("endobj", m.Index + m.Length, StringComparison.Ordinal);
                // A range runs from just after the "obj" header to the next "endobj"; an object
                // with no "endobj" is left out.
                if (end > 0) objects[int.Parse(m.Groups[1].Value, Inv)] = (m.Index + m.Length, end);
            }

            // An unknown object number yields an empty string, so the regex lookups on it simply
            // fail to match.
            string ObjectText(int n) => objects.TryGetValue(n, out var o) ? text.Substring(o.from, o.to - o.from) : "";

            // Returns the data of object n, inflated when it is Flate-encoded, or an empty array
            // when the object or its stream keyword is missing.
            byte[] Stream(int n)
            {
                if (!objects.TryGetValue(n, out var o)) return Array.Empty<byte>();
                int s = text.IndexOf("stream", o.from, StringComparison.Ordinal);
                if (s < 0 || s > o.to) return Array.Empty<byte>();

                string header = text.Substring(o.from, s - o.from);
                // Skips the 6 letters of "stream" and then one CR, LF or CRLF end-of-line.
                int from = s + 6;
                if (text[from] == '\r') from++;
                if (text[from] == '\n') from++;

                int length;
                // /Length is either a direct number or an "n 0 R" reference; for a reference, the
                // first digits in that object's text are used. With no /Length, the length is
                // measured up to "endstream".
                Match lenRef = Regex.Match(header, @"/Length\s+(\d+)(\s+0\s+R)?");
                if (lenRef.Success && lenRef.Groups[2].Success)
                    length = int.Parse(Regex.Match(ObjectText(int.Parse(lenRef.Groups[1].Value, Inv)), @"\d+").Value, Inv);
                else if (lenRef.Success)
                    length = int.Parse(lenRef.Groups[1].Value, Inv);
                else
                    length = text.IndexOf("endstream", from, StringComparison.Ordinal) - from;
                // The length is clamped so the slice never runs past the end of the file or goes
                // negative.
                length = Math.Max(0, Math.Min(length, bytes.Length - from));

                if (!header.Contains("/FlateDecode")) return bytes.Skip(from).Take(length).ToArray();
                // The first two bytes are the zlib header, which DeflateStream does not read, so
                // they are skipped.
                using (var input = new MemoryStream(bytes, from + 2, Math.Max(0, length - 2)))
                using (var inflate = new DeflateStream(input, CompressionMode.Decompress))
                using (var output = new MemoryStream())
                {
                    // Corrupt data ends decompression silently, and whatever was already inflated
                    // is returned.
                    try { inflate.CopyTo(output); } catch (InvalidDataException) { }
                    return output.ToArray();
                }
            }

            // Página = objeto con /Type /Page (no /Pages), en orden de número de objeto
            var pages = objects.Keys.OrderBy(k => k).Where(k => Regex.IsMatch(ObjectText(k), @"/Type\s*/Page(?![s\w])")).ToList();
            pageCount = pages.Count;
            if (pages.Count == 0) throw new FormatException("El PDF no tiene páginas legibles.");

            // Resources, XObjects and contents are looked up on the first page only.
            string page = ObjectText(pages[0]);
            Match resRef = Regex.Match(page, @"/Resources\s+(\d+)\s+0\s+R");
            // Resources may be an indirect object or written inline; the inline case searches the
            // whole page text.
            string resources = resRef.Success ? ObjectText(int.Parse(resRef.Groups[1].Value, Inv)) : page;
            Match xobRef = Regex.Match(resources, @"/XObject\s+(\d+)\s+0\s+R");
            string xobText = xobRef.Success ? ObjectText(int.Parse(xobRef.Groups[1].Value, Inv))
                : Regex.Match(resources, @"/XObject\s*<<(.*?)>>", RegexOptions.Singleline).Groups[1].Value;
            // Maps each XObject name to its object number; a repeated name makes ToDictionary
            // throw.
            var xobs = Regex.Matches(xobText, @"/([^\s/<>\[\]()]+)\s+(\d+)\s+0\s+R").Cast<Match>()
                .ToDictionary(m => m.Groups[1].Value, m => int.Parse(m.Groups[2].Value, Inv));

            Match contRef = Regex.Match(page, @"/Contents\s*\[(.*?)\]", RegexOptions.Singleline);
            var contents = contRef.Success
                ? Regex.Matches(contRef.Groups[1].Value, @"(\d+)\s+0\s+R").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value, Inv)).ToList()
                : new List<int> { int.Parse(Regex.Match(page, @"/Contents\s+(\d+)\s+0\s+R").Groups[1].Value, Inv) };

            string ops = string.Join("\n", contents.Select(n => Latin1.GetString(Stream(n))));

            var fields = new List<PdfField>();
            // The matrix starts as the identity [a b c d e f]; the stack holds the copies saved by
            // q.
            double[] ctm = { 1, 0, 0, 1, 0, 0 };
            var stack = new Stack<double[]>();
            var operands = new List<string>();

            // The tokens are, in order: literal strings with escapes, dictionary delimiters, hex
            // strings, array brackets, names, numbers, and operator words.
            foreach (Match token in Regex.Matches(ops, @"\((?:\\.|[^\\)])*\)|<<|>>|<[0-9A-Fa-f\s]*>|\[|\]|/[^\s/\[\]()<>{}]+|[-+]?\d*\.?\d+|[A-Za-z'""*]+"))
            {
                string t = token.Value;
                switch (t)
                {
                    // A clone is pushed, so later cm changes cannot alter the saved matrix.
                    case "q": stack.Push((double[])ctm.Clone()); operands.Clear(); break;
                    // A Q with no matching q leaves the matrix unchanged.
                    case "Q": if (stack.Count > 0) ctm = stack.Pop(); operands.Clear(); break;
                    case "cm":
                        if (operands.Count >= 6)
                            ctm = Multiply(operands.Skip(operands.Count - 6).Select(o => double.Parse(o, Inv)).ToArray(), ctm);
                        operands.Clear();
                        break;
                    case "Do":
                        // The operand before Do is the XObject name, e.g. "/Fm1", looked up
                        // without its slash.
                        if (operands.Count > 0 && xobs.TryGetValue(operands[operands.Count - 1].TrimStart('/'), out int xn))
                        {
                            string body = ObjectText(xn);
                            if (Regex.IsMatch(body, @"/Subtype\s*/Form"))
                            {
                                string content = Latin1.GetString(Stream(xn));
                                GroupCollection g = Regex.Match(body, @"/BBox\s*\[\s*([-\d.]+)\s+([-\d.]+)\s+([-\d.]+)").Groups;
                                // The width is the BBox's right minus left edge scaled by
                                // ctm[0]. For example, BBox [0 0 120 14] with ctm[0] = 0.5 gives 60.
                                double width = g[3].Success ? (double.Parse(g[3].Value, Inv) - double.Parse(g[1].Value, Inv)) * ctm[0] : 0;
                                // Each "Tm /Font size Tf … (text) Tj" sequence in the form becomes
                                // one field; all of a form's fields share its position and width.
                                foreach (Match show in Regex.Matches(content, @"Tm\s*/\S+\s+[\d.]+\s+Tf.*?\(((?:\\.|[^\\)])*)\)\s*Tj", RegexOptions.Singleline))
                                    fields.Add(new PdfField(ctm[4], ctm[5], width, Unescape(show.Groups[1].Value)));
                            }
                        }
                        operands.Clear();
                        break;
                    default:
                        // Any operator word ends the current operand list; numbers, names and
                        // strings are collected for the next operator.
                        if (Regex.IsMatch(t, "^[A-Za-z'\"*]+$")) operands.Clear();
                        else operands.Add(t);
                        break;
                }
            }

            // Blank fields are dropped. Y is sorted descending because PDF y grows upward, and
            // rounding Y to 0.1 makes nearly equal baselines sort as one row, ordered by X.
            return fields.Where(f => f.Text.Trim().Length > 0)
                .OrderByDescending(f => Math.Round(f.Y, 1)).ThenBy(f => f.X).ToList();
        }

        /// <summary>
        /// Composes two affine matrices stored as [a b c d e f], applying a first and then b.
        /// </summary>
        private static double[] Multiply(double[] a, double[] b) => new[]
        {
            a[0] * b[0] + a[1] * b[2], a[0] * b[1] + a[1] * b[3],
            a[2] * b[0] + a[3] * b[2], a[2] * b[1] + a[3] * b[3],
            a[4] * b[0] + a[5] * b[2] + b[4], a[4] * b[1] + a[5] * b[3] + b[5],
        };

        /// <summary>
        /// Decodes a PDF literal-string body: octal escapes of up to three digits, the named
        /// escapes n r t b f, and any other escaped char taken as itself, which covers \( \) and
        /// \\.
        /// </summary>
        private static string Unescape(string s)
        {
            var bytes = new List<byte>();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Chars come from Latin-1 text and so fit in one byte; a trailing lone backslash
                // is kept.
                if (c != '\\' || i + 1 >= s.Length) { bytes.Add((byte)c); continue; }
                char n = s[++i];
                if (n >= '0' && n <= '7')
                {
                    int v = n - '0';
                    // Example: "\101" is 1·64 + 0·8 + 1 = 65, which is "A"; a value above 255
                    // keeps only its low byte when cast.
                    for (int k = 0; k < 2 && i + 1 < s.Length && s[i + 1] >= '0' && s[i + 1] <= '7'; k++) v = v * 8 + (s[++i] - '0');
                    bytes.Add((byte)v);
                }
                else bytes.Add((byte)(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n == 'b' ? '\b' : n == 'f' ? '\f' : n));
            }
            // The bytes are read as Windows-1252, no-break spaces become plain spaces, and the
            // result is trimmed.
            return WinAnsi.GetString(bytes.ToArray()).Replace('\u00A0', ' ').Trim();
        }
    }
}
