using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace FacturaeZen
{
    /// <summary>Qué hay guardado en %APPDATA%\FacturaeZen\, la lectura y escritura de cada fichero y
    /// sus sustituciones; la visión de conjunto está en Store.cs.</summary>
    internal sealed partial class Store
    {
        public void SaveEmisor(EmisorData emisor)
        {
            // Memory is updated before the write, so if the write fails the new emisor is still in
            // use but not on disk.
            Emisor = emisor;
            Save("emisor.json", emisor);
        }

        public void SaveSettings()
        {
            Save("ajustes.json", Settings);
        }

        /// <summary>Un cliente por NIF: el nuevo sustituye al anterior y la lista queda ordenada por nombre.</summary>
        public void SaveClient(Party client)
        {
            // Compares normalized NIFs, so only one client per normalized NIF remains.
            Clients.RemoveAll(c => Validation.NormalizeNif(c.Nif) == Validation.NormalizeNif(client.Nif));
            Clients.Add(client);
            Clients.Sort((a, b) => string.Compare(DisplayName(a), DisplayName(b), StringComparison.CurrentCultureIgnoreCase));
            Save("clientes.json", Clients);
        }

        public void AddInvoice(IssuedInvoice invoice)
        {
            // A record is replaced only when both the number and the file match. The same number
            // with another file adds a second record; NumberUsed is what detects a repeated
            // number.
            Invoices.RemoveAll(i => string.Equals(i.FullNumber, invoice.FullNumber, StringComparison.OrdinalIgnoreCase)
                && string.Equals(i.File, invoice.File, StringComparison.OrdinalIgnoreCase));
            Invoices.Add(invoice);
            Save("facturas.json", Invoices);
        }

        public void MarkSent(string file, FaceReceipt receipt, string environment)
        {
            // The last record for the file is the one updated. An unknown file records nothing.
            var invoice = Invoices.LastOrDefault(i => string.Equals(i.File, file, StringComparison.OrdinalIgnoreCase));
            if (invoice == null) return;
            // un envío de prueba no pisa el registro de uno real
            if (environment != "real" && invoice.FaceEnvironment == "real") return;
            invoice.FaceRegistry = receipt.Registry;
            // Without a receipt date the local time is used. This format differs from the
            // yyyy-MM-dd used in Date.
            invoice.FaceDate = (receipt.Date ?? DateTime.Now).ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
            invoice.FaceEnvironment = environment;
            Save("facturas.json", Invoices);
        }

        /// <summary>Lo ilegible no se pierde: se aparta con otro nombre y se sigue con los valores por defecto.</summary>
        private T Load<T>(string name, Func<T> fallback) where T : class
        {
            string path = Path.Combine(Folder, name);
            if (!File.Exists(path)) return fallback();
            // A file that deserializes to null also falls back. Only these exception types count
            // as unreadable; I/O errors propagate.
            try { return Json.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8)) ?? fallback(); }
            catch (Exception ex) when (ex is System.ArgumentException || ex is InvalidOperationException || ex is FormatException)
            {
                // The timestamp keeps earlier set-aside copies from being overwritten, unless two
                // failures fall within the same second.
                string broken = path + ".ilegible-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                File.Move(path, broken);
                Problems.Add("No se pudo leer " + name + "; se ha apartado como " + Path.GetFileName(broken) + " y se usan valores por defecto.");
                return fallback();
            }
        }

        /// <summary>Se escribe aparte y se sustituye; el anterior queda como .bak.</summary>
        private void Save(string name, object value)
        {
            string path = Path.Combine(Folder, name);
            string temp = path + ".tmp";
            // Written to .tmp first so an interrupted write never truncates the real file.
            // File.Replace needs an existing target, hence the Move on the first save.
            File.WriteAllText(temp, Json.Serialize(value), new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(temp, path, path + ".bak");
            else File.Move(temp, path);
        }
    }
}
