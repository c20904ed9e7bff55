/*
 * Reads invoice XML files, collects one buyer per normalized NIF and adds to the store only the
 * buyers that are not already clients, have a valid NIF and are not the issuer itself. A
 * simulation mode skips the saving. Import does the work and also keeps the issuer of the newest
 * invoice. Run wraps Import for the command line and prints a report, and EmisorFrom reads the
 * issuer of a single file. Read, ToEmisor and Tidy change the parsed objects in place before they
 * are compared, printed or saved, and Issues lists what still needs a manual check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace FacturaeZen;

/// <summary>
/// Añadir los compradores de facturas ya emitidas a clientes.json. Solo se
/// añaden los que no existen todavía.
///
///   FacturaeZen.exe --importar-clientes "C:\ruta\a\facturas" [--simular]
/// </summary>
static class ClientImport
{
    /// <summary>
    /// Outcome of one Import call. Every buyer lands in exactly one of Added, Existing or Skipped,
    /// and Sources also gets an entry for skipped buyers.
    /// </summary>
    public sealed class Result
    {
        public List<Party> Added { get; } = new();
        public List<Party> Existing { get; } = new();
        /// <summary>
        /// Ready-made report lines in the form "name — NIF: reason", not Party objects.
        /// </summary>
        public List<string> Skipped { get; } = new();
        /// <summary>
        /// Each entry is "file name: exception message".
        /// </summary>
        public List<string> Unreadable { get; } = new();
        /// <summary>De qué factura sale cada cliente (el más reciente manda si
        /// el cliente aparece en varias), y en qué fecha estaba.</summary>
        public Dictionary<Party, (string File, DateTime When)> Sources { get; } = new();
        /// <summary>El emisor de la factura más reciente.</summary>
        public EmisorData? LatestEmisor { get; set; }
    }

    public static Result Import(IEnumerable<string> files, Store store, bool simulate)
    {
        var result = new Result();
        // Keyed by the normalized NIF, so the same buyer written differently in different invoices
        // becomes one entry.
        var candidates = new Dictionary<string, (Party Party, DateTime When, string File)>();    // por NIF
        var latest = DateTime.MinValue;

        foreach (var file in files)
        {
            try
            {
                var invoice = Read(file);
                var nif = Validation.NormalizeNif(invoice.Buyer.Nif);
                // The strict > keeps the first file read when two invoices share an issue date. A
                // buyer seen in invoices dated 3 March and 10 March keeps the 10 March data.
                if (!candidates.TryGetValue(nif, out var byNif) || invoice.IssueDate > byNif.When)
                    candidates[nif] = (invoice.Buyer, invoice.IssueDate, Path.GetFileName(file));
                // Uses >= rather than >, so on equal dates the last file read supplies the issuer,
                // unlike the buyer rule above.
                if (invoice.IssueDate >= latest)
                {
                    latest = invoice.IssueDate;
                    result.LatestEmisor = ToEmisor(invoice);
                }
            }
            catch (Exception e) when (e is XmlException or FormatException or NullReferenceException
                                      or IOException or UnauthorizedAccessException)
            {
                // Only the listed exception kinds end up here. Any other exception leaves Import
                // and stops the whole run.
                result.Unreadable.Add(Path.GetFileName(file) + ": " + e.Message);
            }
        }

        // Computed once from the store's issuer, so buyers carrying the issuer's own NIF can be
        // set aside below.
        var ownNif = Validation.NormalizeNif(store.Emisor.Seller.Nif);
        // Sorting by display name makes both the saving and the report alphabetical.
        foreach (var entry in candidates.OrderBy(e => Store.DisplayName(e.Value.Party)))
        {
            var nif = entry.Key;
            var byNif = entry.Value;
            var party = byNif.Party;
            // Tidy runs before recording and saving, so the stored and printed NIF is the
            // normalized one and centres don't repeat the client's own address.
            Tidy(party);
            result.Sources[party] = (byNif.File, byNif.When);

            // Both sides are normalized, so a client stored with a different spelling of the NIF
            // still counts as existing. Existing clients are never updated.
            if (store.Clients.Any(c => Validation.NormalizeNif(c.Nif) == nif))
            {
                result.Existing.Add(party);
                continue;
            }
            var problem = Validation.Nif(party.Nif);
            if (problem != null)
                result.Skipped.Add(Store.DisplayName(party) + " — «" + party.Nif + "»: " + problem);
            else if (nif == ownNif)
                result.Skipped.Add(Store.DisplayName(party) + " — " + party.Nif + ": es el propio emisor");
            else
            {
                // In a simulation nothing is written, but the buyer still goes into Added so the
                // report shows what would be added.
                if (!simulate)
                    store.SaveClient(party);
                result.Added.Add(party);
            }
        }
        return result;
    }

    /// <summary>Los datos del emisor sacados de una factura. Null si no es una
    /// factura o no se puede leer.</summary>
    public static EmisorData? EmisorFrom(string file)
    {
        // Returns null for the same exception kinds that Import reports as unreadable; any other
        // exception propagates.
        try { return ToEmisor(Read(file)); }
        catch (Exception e) when (e is XmlException or FormatException or NullReferenceException
                                   or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    static Invoice Read(string file)
    {
        var document = new XmlDocument { PreserveWhitespace = true };
        document.Load(file);
        return FacturaeReader.Read(document);
    }

    /// <summary>
    /// Changes the invoice's Seller and Bank objects in place, dropping the seller's centres and
    /// formatting a non-empty IBAN, and returns those same objects.
    /// </summary>
    static EmisorData ToEmisor(Invoice invoice)
    {
        var seller = invoice.Seller;
        seller.Nif = Validation.NormalizeNif(seller.Nif);
        seller.Centres.Clear();
        var bank = invoice.Bank;
        if (bank.Iban.Length > 0)
            bank.Iban = Validation.FormatIban(bank.Iban);
        return new EmisorData { Seller = seller, Bank = bank };
    }

    /// <summary>Punto de entrada desde Program.cs: la salida por consola, para
    /// ver de un vistazo qué clientes se añaden y con qué centros.</summary>
    public static int Run(string[] args, TextWriter output)
    {
        // args[1] must be the folder. Returns 2 for a usage error and 0 otherwise, even when some
        // files were unreadable or skipped.
        if (args.Length < 2)
        {
            output.WriteLine("Uso: --importar-clientes <carpeta> [--simular]");
            return 2;
        }
        // The simulation switch is recognized at any position in the arguments.
        var simulate = args.Contains("--simular");
        var store = new Store(null);
        output.WriteLine("Carpeta de datos: " + store.Folder);

        // With only a search pattern, GetFiles looks in the folder itself and not in its
        // subfolders.
        var result = Import(Directory.GetFiles(args[1], "*.xsig"), store, simulate);
        foreach (var line in result.Unreadable)
            output.WriteLine("No se pudo leer " + line);

        // Both labels are padded to the same width so the names line up. New clients are printed
        // before existing ones.
        foreach (var (party, label) in result.Added.Select(p => (p, "NUEVO     "))
            .Concat(result.Existing.Select(p => (p, "YA EXISTE "))))
        {
            // Import records a source for every buyer before classifying it, so this lookup finds
            // an entry for each Added and Existing party.
            var (file, when) = result.Sources[party];
            output.WriteLine($"{label} {Store.DisplayName(party)} — {party.Nif}  (de {file}, {when:dd/MM/yyyy})");
            foreach (var centre in party.Centres)
                output.WriteLine("             " + Centre.RoleName(centre.Role) + ": " + centre.Code + " " +
                    centre.Name + (centre.Address == null ? "" : " [dirección propia]"));
            foreach (var issue in Issues(party))
                output.WriteLine("             AVISO: " + issue);
        }
        foreach (var line in result.Skipped)
            output.WriteLine("NO AÑADIDO " + line);
        output.WriteLine(simulate
            ? $"Simulación: se añadirían {result.Added.Count} clientes."
            : $"Añadidos {result.Added.Count} clientes a clientes.json.");
        return 0;
    }

    /// <summary>El NIF normalizado, y los centros sin la dirección propia cuando
    /// coincide con la del cliente.</summary>
    internal static void Tidy(Party p)
    {
        p.Nif = Validation.NormalizeNif(p.Nif);
        foreach (var centre in p.Centres)
            if (centre.Address != null && SameAddress(centre.Address, p.Address))
                centre.Address = null;
    }

    /// <summary>
    /// Street and postcode must match exactly after trimming, while town and province ignore case,
    /// so "Madrid" and " MADRID " count as the same town.
    /// </summary>
    static bool SameAddress(Address a, Address b) =>
        a.Street.Trim() == b.Street.Trim()
        && a.PostCode.Trim() == b.PostCode.Trim()
        && string.Equals(a.Town.Trim(), b.Town.Trim(), StringComparison.OrdinalIgnoreCase)
        && string.Equals(a.Province.Trim(), b.Province.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Lo que conviene revisar después de añadir al cliente: código
    /// postal, centros que faltan o se repiten, funciones desconocidas y
    /// nombres de centro demasiado largos.</summary>
    static IEnumerable<string> Issues(Party p)
    {
        // Validation.PostCode returns an error message, or null when the code is acceptable.
        var address = Validation.PostCode(p.Address.PostCode);
        if (address != null) yield return "Código postal: " + address;
        // Each required role must appear exactly once. Two centres with the same role give "…
        // repetido (2 veces)", and none gives "falta …".
        foreach (var role in Centre.RequiredRoles)
        {
            var count = p.Centres.Count(c => c.Role == role);
            if (count == 0) yield return "falta " + Centre.RoleName(role);
            if (count > 1) yield return $"{Centre.RoleName(role)} repetido ({count} veces)";
        }
        foreach (var centre in p.Centres.Where(c => !Centre.XmlOrder.Contains(c.Role)))
            yield return "centro " + centre.Code + " con función desconocida '" + centre.Role + "'";
        foreach (var centre in p.Centres.Where(c => c.Name.Length > 40))
            yield return "nombre del centro " + centre.Code + " con más de 40 caracteres";
    }
}
