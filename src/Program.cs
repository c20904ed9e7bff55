/*
 * Starts the program: a fixed set of first arguments runs a console tool, otherwise the Windows
 * Forms main window opens. Each tool writes UTF-8 without a byte-order mark to standard output,
 * and its return value becomes the process exit code. ReferenceCheck handles "--check". It reads
 * each invoice XML into the model, writes it back out, validates the result against the schema and
 * compares it leaf by leaf with the source. Flatten, Compare and SameValue provide that
 * comparison.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace FacturaeZen
{
    internal static class Program
    {
        internal const string AppName = "Facturae Zen";
        internal const string Copyright = "© Ejemplo Autor – autor.example - estudio.example";

        internal static string Version
        {
            get { return typeof(Program).Assembly.GetName().Version.ToString(3); }
        }

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the main thread.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // Any other first argument, or none at all, falls through to the window, and the
            // arguments are then ignored.
            if (args.Length > 0 && (args[0] == "--check" || args[0] == "--sign" || args[0] == "--dir3" || args[0] == "--face" || args[0] == "--verify" || args[0] == "--selftest" || args[0] == "--capturas" || args[0] == "--screens" || args[0] == "--importar-clientes" || args[0] == "--ticketbai"))
            {
                // AutoFlush makes each line appear at once, even if a tool fails partway through.
                using (var stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true })
                {
                    switch (args[0])
                    {
                        case "--sign": return SignCheck.Sign(args, stdout);
                        case "--dir3": return Dir3Search.Run(args, stdout);
                        case "--face": return FaceClient.Run(args, stdout);
                        case "--verify": return SignCheck.Verify(args, stdout);
                        case "--selftest": return SelfTest.Run(stdout);
                        case "--importar-clientes": return ClientImport.Run(args, stdout);
                        case "--ticketbai": return TicketBaiImport.Run(args, stdout);
                        case "--capturas": return Screens.Presentation(args.Length > 1 ? args[1] : "capturas", stdout);
                        case "--screens":
                            string outDir = args.Length > 1 ? args[1] : "screens";
                            // These options may appear anywhere after the first argument and take
                            // the next argument as their value; a missing value gives null.
                            int i = Array.IndexOf(args, "--antiguas");
                            string old = i > 0 && i + 1 < args.Length ? args[i + 1] : null;
                            int t = Array.IndexOf(args, "--ticketbai-pdf");
                            return Screens.Run(outDir, old, stdout, t > 0 && t + 1 < args.Length ? args[t + 1] : null);
                        // Only "--check" reaches this branch, because the outer test admits no
                        // other first argument.
                        default: return ReferenceCheck.Run(args, stdout);
                    }
                }
            }
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            System.Windows.Forms.Application.Run(new MainForm(new Store(null)));
            return 0;
        }
    }

    /// <summary>Regenera los Facturae de referencia, los valida y los compara con los originales.</summary>
    internal static class ReferenceCheck
    {
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        public static int Run(string[] args, TextWriter output)
        {
            var files = new List<string>();
            string outDir = null;
            // Arguments after the first are input paths, except "--out dir", where the last one
            // given wins; a trailing "--out" with nothing after it counts as a path.
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "--out" && i + 1 < args.Length) outDir = args[++i];
                else files.Add(args[i]);
            }

            int fail = 0;
            foreach (string path in files)
            {
                output.WriteLine("== " + Path.GetFileName(path));
                var source = new System.Xml.XmlDocument { PreserveWhitespace = true };
                // Whitespace is preserved so leaf text is compared exactly as written in the
                // source.
                source.Load(path);

                var invoice = FacturaeReader.Read(source);
                System.Xml.XmlDocument rebuilt = FacturaeWriter.Build(invoice);
                if (outDir != null)
                {
                    Directory.CreateDirectory(outDir);
                    // The output file keeps the source's base name with an .xml extension, so two
                    // inputs with the same base name overwrite each other.
                    File.WriteAllText(Path.Combine(outDir, Path.GetFileNameWithoutExtension(path) + ".xml"),
                        rebuilt.OuterXml, new UTF8Encoding(false));
                }

                List<string> xsdErrors = FacturaeSchema.Validate(rebuilt);
                // The leaves are compared in document order; signature elements are excluded by
                // Flatten.
                List<string> diffs = Compare(Flatten(source), Flatten(rebuilt));
                foreach (string line in xsdErrors) output.WriteLine("   XSD: " + line);
                foreach (string line in diffs) output.WriteLine("   " + line);
                bool ok = xsdErrors.Count == 0 && diffs.Count == 0;
                output.WriteLine(ok ? "   OK: XSD válido, contenido idéntico"
                                    : string.Format("   {0} errores XSD, {1} diferencias", xsdErrors.Count, diffs.Count));
                if (!ok) fail++;
            }
            output.WriteLine(string.Format("Total: {0}/{1} OK", files.Count - fail, files.Count));
            // The exit code is 1 if even one file has a schema error or a difference.
            return fail == 0 ? 0 : 1;
        }

        /// <summary>
        /// Produces (path, text) pairs for elements that have no child elements, in document order.
        /// The path joins local names with "/", e.g. "Facturae/A/B", so namespace prefixes do not
        /// affect matching. Elements in the signature namespace are skipped together with
        /// everything under them.
        /// </summary>
        internal static List<(string, string)> Flatten(XmlDocument doc)
        {
            var leaves = new List<(string, string)>();
            void Walk(XmlElement e, string path)
            {
                if (e.NamespaceURI == FacturaeWriter.DsNs) return;
                var children = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OfType<XmlElement>(e.ChildNodes));
                // Text and comment nodes do not count as children, so an element that holds only
                // text becomes a leaf; parent elements contribute no text of their own.
                if (children.Count == 0) leaves.Add((path, e.InnerText));
                foreach (XmlElement child in children) Walk(child, path + "/" + child.LocalName);
            }
            Walk(doc.DocumentElement, doc.DocumentElement.LocalName);
            return leaves;
        }

        /// <summary>Compara dos listas de hojas alineándolas por ruta.</summary>
        internal static List<string> Compare(List<(string, string)> a, List<(string, string)> b)
        {
            var diffs = new List<string>();
            // i walks the source leaves and j walks the rebuilt leaves; each step reports one pair
            // or one unmatched leaf.
            int i = 0, j = 0;
            while (i < a.Count || j < b.Count)
            {
                if (i < a.Count && j < b.Count && a[i].Item1 == b[j].Item1)
                {
                    if (!SameValue(a[i].Item2, b[j].Item2))
                        diffs.Add("DISTINTO  " + a[i].Item1 + ": '" + a[i].Item2 + "' -> '" + b[j].Item2 + "'");
                    i++; j++;
                }
                else if (j < b.Count && (i >= a.Count || System.Linq.Enumerable.All(System.Linq.Enumerable.Skip(a, i), x => x.Item1 != b[j].Item1)))
                {
                    diffs.Add("AÑADIDO   " + b[j].Item1 + ": '" + b[j++].Item2 + "'");
                }
                else
                {
                    // Otherwise the source leaf is reported as missing. Example: a = [X, Y], b =
                    // [Y] reports X as missing, then matches Y.
                    diffs.Add("FALTA     " + a[i].Item1 + ": '" + a[i++].Item2 + "'");
                }
            }
            return diffs;
        }

        private static bool SameValue(string x, string y)
        {
            // Values count as equal when they match as text or parse to the same invariant
            // decimal, so "21.00" equals "21", and thousands separators are allowed ("1,000.5"
            // equals "1000.5").
            return x == y || (decimal.TryParse(x, System.Globalization.NumberStyles.Number, Inv, out var da)
                && decimal.TryParse(y, System.Globalization.NumberStyles.Number, Inv, out var db) && da == db);
        }
    }
}
