using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace FacturaeZen
{
    internal sealed class EmisorData
    {
        public Party Seller { get; set; } = new Party();
        public BankAccount Bank { get; set; } = new BankAccount();
    }

    internal sealed class Settings
    {
        public string OutputFolder { get; set; } = "";
        public string CertificateThumbprint { get; set; } = "";
    }

    /// <summary>
    /// One record per saved file. FullNumber and File together identify it (see AddInvoice).
    /// </summary>
    internal sealed class IssuedInvoice
    {
        public string FullNumber { get; set; } = "";
        public string Series { get; set; } = "";
        public string Number { get; set; } = "";
        public decimal Total { get; set; }
        public string Date { get; set; } = "";
        public string BuyerNif { get; set; } = "";
        public string BuyerName { get; set; } = "";
        /// <summary>Ruta completa del XML firmado.</summary>
        public string File { get; set; } = "";
        // todas estas se rellenan solo cuando el envío prospera
        public string FaceRegistry { get; set; } = "";
        public string FaceDate { get; set; } = "";
        /// <summary>"real" o "test". Uno de prueba no cuenta como registrada en FACe.</summary>
        public string FaceEnvironment { get; set; } = "";
    }

    /// <summary>Visión de conjunto de %APPDATA%\FacturaeZen\ (estados y migración); la lectura y escritura de cada fichero está en StoreJson.cs.</summary>
    internal sealed partial class Store
    {
        public string Folder { get; }
        public EmisorData Emisor { get; private set; }
        public List<Party> Clients { get; private set; }
        public List<IssuedInvoice> Invoices { get; private set; }
        public Settings Settings { get; private set; }
        /// <summary>Ficheros que existían pero no se han podido leer, para avisar al usuario.</summary>
        public List<string> Problems { get; } = new List<string>();

        /// <summary>Dónde guarda sus datos el programa. Normalmente %APPDATA%\FacturaeZen; con la
        /// variable FACTURAEZEN_DATA se usa otra carpeta.</summary>
        public Store(string folder = null)
        {
            // The folder comes from the argument, then from a non-empty FACTURAEZEN_DATA, then
            // from %APPDATA%\FacturaeZen. Migration only happens in the last case.
            bool migrated = false;
            if (folder == null)
            {
                string env = System.Environment.GetEnvironmentVariable("FACTURAEZEN_DATA");
                if (env != null && env.Length > 0) folder = env;
            }
            if (folder == null)
            {
                string appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                folder = Path.Combine(appData, "FacturaeZen");
                // Must run before CreateDirectory below. CopyOldData does nothing once the new
                // folder exists, which limits the copy to the first run.
                migrated = CopyOldData(Path.Combine(appData, "FacturaeRapida"), folder);
            }
            Folder = folder;
            Directory.CreateDirectory(Folder);
            Emisor = Load("emisor.json", () => new EmisorData());
            Clients = Load("clientes.json", () => new List<Party>());
            Invoices = Load("facturas.json", () => new List<IssuedInvoice>());
            Settings = Load("ajustes.json", () => new Settings());
            // Runs after the loads because it reads Settings, Emisor and Invoices.
            if (migrated) AfterMigration(Path.Combine(System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.Personal), "FacturaeRapida", "Facturas"));
        }

        public static string DefaultInvoiceFolder =>
            Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "Facturae Zen", "Facturas");

        /// <summary>
        /// An empty OutputFolder means the default folder.
        /// </summary>
        public string InvoiceFolder => Settings.OutputFolder.Length > 0 ? Settings.OutputFolder : DefaultInvoiceFolder;

        public bool EmisorReady => Emisor.Seller.Nif.Trim().Length > 0;

        /// <summary>De FacturaeRapida a FacturaeZen: copia los ficheros de datos. Solo la primera vez
        /// y sin pisar nada existente. Devuelve si hizo algo.</summary>
        internal static bool CopyOldData(string oldFolder, string newFolder)
        {
            if (!Directory.Exists(oldFolder) || Directory.Exists(newFolder)) return false;
            Directory.CreateDirectory(newFolder);
            string[] names = { "emisor.json", "clientes.json", "facturas.json", "ajustes.json" };
            foreach (string name in names)
            {
                string source = Path.Combine(oldFolder, name);
                // The folder was just created, so File.Copy never meets an existing target.
                if (File.Exists(source)) File.Copy(source, Path.Combine(newFolder, name));
            }
            return true;
        }

        /// <summary>Tras migrar: conserva la carpeta de facturas del programa viejo y, si falta el
        /// emisor, lo toma de la factura más reciente que aún exista.</summary>
        internal void AfterMigration(string oldInvoiceFolder)
        {
            if (Settings.OutputFolder.Length == 0 && Directory.Exists(oldInvoiceFolder))
            {
                Settings.OutputFolder = oldInvoiceFolder;
                SaveSettings();
            }
            // An emisor that already has a NIF is never replaced.
            if (EmisorReady) return;
            // el de la factura más reciente que siga existiendo
            foreach (var invoice in Invoices.OrderByDescending(i => i.Date, System.StringComparer.Ordinal))
            {
                // Dates are ordered as strings, which matches date order only for yyyy-MM-dd.
                // Records whose file is gone are skipped.
                if (!File.Exists(invoice.File)) continue;
                var old = ClientImport.EmisorFrom(invoice.File);
                if (old != null) { SaveEmisor(old); break; }
            }
        }

        /// <summary>Siguiente número a partir de la última factura con fecha y número legibles; si ha
        /// cambiado el año y la serie lo lleva, se pone el nuevo.</summary>
        public string ProposedNumber(DateTime date)
        {
            // Invoices with an unparseable date or a non-numeric number are ignored. The latest
            // day wins, then the highest number on that day.
            var last = Invoices
                .Select(i => (Invoice: i, Day: ParseDate(i.Date), Value: NumberValue(i.Number)))
                .Where(x => x.Day.HasValue && x.Value.HasValue)
                .OrderBy(x => x.Day)
                .ThenBy(x => x.Value)
                .LastOrDefault();
            // With no usable invoice there is no proposal.
            if (last.Invoice == null) return "";
            string series = last.Invoice.Series;
            string lastYear = last.Day.Value.Year.ToString(CultureInfo.InvariantCulture);
            // Example: with series "F2024-", last invoice in 2024 and a date in 2025, the series
            // becomes "F2025-". Every occurrence of the year is replaced.
            if (date.Year != last.Day.Value.Year && series.Contains(lastYear))
                series = series.Replace(lastYear, date.Year.ToString(CultureInfo.InvariantCulture));
            // Takes the highest number in that series, ignoring case, plus one. Non-numeric
            // numbers count as 0, and a series with no invoices starts at 1.
            string next = (Invoices
                .Where(i => string.Equals(i.Series, series, StringComparison.OrdinalIgnoreCase))
                .Select(i => NumberValue(i.Number) ?? 0L)
                .DefaultIfEmpty(0L)
                .Max() + 1).ToString(CultureInfo.InvariantCulture);
            // Keeps zero padding at the last number's width: a last number of "0042" in a new year
            // gives "0001". A longer result is not cut.
            if (last.Invoice.Number.StartsWith("0")) next = next.PadLeft(last.Invoice.Number.Length, '0');
            return series + next;
        }

        private static DateTime? ParseDate(string date)
        {
            return DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed)
                ? parsed
                : null;
        }

        private static long? NumberValue(string number)
        {
            // At most 18 digits, so the value always fits in a long.
            if (number.Length <= 0 || number.Length > 18 || !number.All(char.IsDigit)) return null;
            return long.Parse(number, CultureInfo.InvariantCulture);
        }

        public bool NumberUsed(string fullNumber)
        {
            // Ignores case, like the series match in ProposedNumber.
            return Invoices.Any(i => string.Equals(i.FullNumber, fullNumber, StringComparison.OrdinalIgnoreCase));
        }

        public static string DisplayName(Party p)
        {
            // For individuals, the parts are joined with spaces and trimmed, so a missing second
            // surname leaves no trailing space.
            if (!p.IsIndividual) return p.CorporateName;
            return (p.Name + " " + p.FirstSurname + " " + p.SecondSurname).Trim();
        }
    }
}
