using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace FacturaeZen;

/// <summary>
/// Búsqueda en el directorio público de relaciones DIR3 de FACe
/// (órgano gestor, unidad tramitadora, oficina contable).
/// </summary>
static class Dir3Search
{
    // Little words that say nothing about which administration is meant.
    static readonly HashSet<string> Little = new()
    {
        "DE", "DEL", "LA", "LAS", "LO", "LOS", "EL", "Y", "E", "EN", "A", "AL", "O", "U", "POR", "PARA", "CON",
    };

    /// <summary>Palabras significativas, en mayúsculas y sin acentos.</summary>
    public static List<string> Words(string name)
    {
        var plain = new StringBuilder();
        foreach (char c in name.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) plain.Append(c);
        // Anything that is not a letter or a digit splits words.
        return Regex.Split(plain.ToString().ToUpperInvariant(), @"[^\p{L}\p{N}]+")
            .Where(w => w.Length > 0 && !Little.Contains(w)).ToList();
    }

    /// <summary>Un nombre en mayúsculas, con las mayúsculas habituales; otro nombre queda igual.</summary>
    public static string SmartTitle(string name)
    {
        if (name != name.ToUpperInvariant()) return name;
        bool first = true;
        return Regex.Replace(name, @"[\p{L}\p{N}]+", m =>
        {
            string lower = m.Value.ToLowerInvariant();
            bool little = !first && Little.Contains(m.Value);
            first = false;
            return little ? lower : char.ToUpperInvariant(lower[0]) + lower.Substring(1);
        });
    }

    /// <summary>
    /// La palabra y sus grafías con una vocal acentuada o con ñ, porque el directorio
    /// busca el texto tal como está escrito.
    /// </summary>
    public static List<string> AccentVariants(string word)
    {
        const string plain = "aeiounAEIOUN", marked = "áéíóúñÁÉÍÓÚÑ";
        var variants = new List<string> { word };
        for (int i = 0; i < word.Length; i++)
        {
            int k = plain.IndexOf(word[i]);
            if (k >= 0) variants.Add(word.Substring(0, i) + marked[k] + word.Substring(i + 1));
        }
        return variants.Distinct().ToList();
    }

    /// <summary>
    /// Relaciones activas cuyos nombres contienen todas las palabras buscadas: primero las del
    /// NIF del cliente, luego por nombre.
    /// </summary>
    public static List<Dir3Relation> Search(string query, string nif)
    {
        var words = Words(query);
        if (words.Count == 0)
            throw new ArgumentException("Escriba alguna palabra del nombre de la administración (por ejemplo «Cáceres» o «Universidad»).");
        // The directory is asked for the longest word only, in each of its spellings.
        string longest = words.OrderByDescending(w => w.Length).First();
        var found = new Dictionary<string, Dir3Relation>();
        using var web = new WebClient { Encoding = Encoding.UTF8 };
        foreach (string variant in AccentVariants(SmartTitle(longest)))
        {
            string json = web.DownloadString(FaceClient.Address("https://face.gob.es/api/relaciones") + "?texto=" + Uri.EscapeDataString(variant));
            Dictionary<string, object> answer;
            // A page that is not JSON is FACe failing, not a bad query.
            try { answer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(json); }
            catch (ArgumentException) { throw new IOException("FACe no devolvió una respuesta válida."); }
            if (!answer.TryGetValue("relaciones", out var list) || list is not System.Collections.IEnumerable items) continue;
            foreach (Dictionary<string, object> item in items)
            {
                var r = new Dir3Relation
                {
                    Active = item.TryGetValue("activa", out var active) && active is true,
                    OgCode = Field(item, "og", "codigo"), OgName = SmartTitle(Field(item, "og", "nombre")),
                    UtCode = Field(item, "ut", "codigo"), UtName = SmartTitle(Field(item, "ut", "nombre")),
                    OcCode = Field(item, "oc", "codigo"), OcName = SmartTitle(Field(item, "oc", "nombre")),
                    Nif = Field(item, "nif", null), Administration = SmartTitle(Field(item, "administracion", null)),
                };
                // Words are compared as parts of the names, so "Univ" still finds "Universidad".
                string names = " " + string.Join(" ", Words(r.OgName + " " + r.UtName + " " + r.OcName + " " + r.Administration)) + " ";
                if (r.Active && words.All(w => names.Contains(w)))
                    found[r.OgCode + "|" + r.UtCode + "|" + r.OcCode] = r;
            }
        }
        string own = string.IsNullOrWhiteSpace(nif) ? null : Validation.NormalizeNif(nif);
        return found.Values
            .OrderByDescending(r => own != null && Validation.NormalizeNif(r.Nif) == own)
            .ThenBy(r => r.OgName).ThenBy(r => r.UtName).ThenBy(r => r.OcName).ToList();
    }

    /// <summary>--dir3 &lt;texto&gt; [--nif NIF]: 0 si se pudo consultar, 1 si FACe no responde, 2 si falta el texto.</summary>
    public static int Run(string[] args, TextWriter output)
    {
        if (args.Length < 2 || args[1] == "--nif")
        {
            output.WriteLine("Uso: --dir3 <texto> [--nif NIF]");
            return 2;
        }
        int n = Array.IndexOf(args, "--nif");
        string nif = n > 0 && n + 1 < args.Length ? args[n + 1] : "";
        try
        {
            var results = Search(args[1], nif);
            foreach (var r in results)
                output.WriteLine($"OG {r.OgCode} {r.OgName} | UT {r.UtCode} {r.UtName} | OC {r.OcCode} {r.OcName} | {r.Nif}");
            output.WriteLine(results.Count == 1 ? "1 relación." : $"{results.Count} relaciones.");
            return 0;
        }
        catch (ArgumentException e)
        {
            output.WriteLine(e.Message);
            return 2;
        }
        catch (Exception e) when (e is WebException or IOException)
        {
            output.WriteLine("No se pudo consultar FACe: " + e.Message);
            return 1;
        }
    }

    // A nested {"codigo","nombre"} field when inner is given; a plain string field otherwise.
    static string Field(Dictionary<string, object> item, string key, string inner)
    {
        if (!item.TryGetValue(key, out var value)) return "";
        if (inner != null) return value is Dictionary<string, object> d && d.TryGetValue(inner, out var v) ? v as string ?? "" : "";
        return value as string ?? "";
    }
}
