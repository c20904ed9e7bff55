using System.Linq;
using System.Text.RegularExpressions;

namespace FacturaeZen;

/// <summary>
/// Field rules for the forms, the imports and the store. Each check returns null when the value
/// is good, otherwise a short message for the person typing it (as Amounts.Parse does).
/// </summary>
static class Validation
{
    const string RequiredMessage = "Este campo es obligatorio.";
    const string DniLetters = "TRWAGMYFPDXBNJZSQVHLCKE";

    public static string? Required(string text) => text.Trim().Length == 0 ? RequiredMessage : null;

    /// <summary>Upper case without spaces, hyphens or dots: "b-12345674" gives "B12345674".</summary>
    public static string NormalizeNif(string text) => Regex.Replace(text, @"[\s\-.]", "").ToUpperInvariant();

    /// <summary>Spanish NIF: DNI (8 digits and letter), NIE (X, Y, Z, K, L or M, 7 digits and
    /// letter) or CIF (letter, 7 digits and a control digit or letter).</summary>
    public static string? Nif(string text)
    {
        string n = NormalizeNif(text);
        Match person = Regex.Match(n, @"^(\d{8}|[XYZKLM]\d{7})([A-Z])$");
        if (person.Success)
        {
            // X, Y and Z stand for 0, 1 and 2; K, L and M only prefix the seven digits.
            string digits = person.Groups[1].Value;
            int lead = "XYZ".IndexOf(digits[0]);
            if (lead >= 0) digits = lead + digits.Substring(1);
            else if (!char.IsDigit(digits[0])) digits = digits.Substring(1);
            return DniLetters[int.Parse(digits) % 23] == person.Groups[2].Value[0] ? null : BadControl;
        }
        Match company = Regex.Match(n, @"^([ABCDEFGHJNPQRSUVW])(\d{7})([0-9A-J])$");
        if (!company.Success)
            return "Escriba un NIF español: 8 cifras y letra (DNI), X, Y o Z con 7 cifras y letra (NIE), " +
                   "o letra, 7 cifras y control (sociedades y organismos).";
        // CIF control: digits in even places add up; those in odd places are doubled and their
        // figures added. Some entity letters take a control letter, others a digit.
        string body = company.Groups[2].Value;
        int sum = 0;
        for (int i = 0; i < 7; i++)
        {
            int d = body[i] - '0';
            sum += i % 2 == 1 ? d : d * 2 / 10 + d * 2 % 10;
        }
        int control = (10 - sum % 10) % 10;
        char given = company.Groups[3].Value[0];
        string letter = company.Groups[1].Value;
        bool ok = "PQRSNW".Contains(letter) ? given == "JABCDEFGHI"[control]
                : "ABEH".Contains(letter) ? given == (char)('0' + control)
                : given == "JABCDEFGHI"[control] || given == (char)('0' + control);
        return ok ? null : BadControl;
    }

    const string BadControl = "La letra o cifra de control no corresponde: revise el NIF.";

    /// <summary>Spanish IBAN: ES and 22 digits, with the mod-97 check. Spaces are allowed.</summary>
    public static string? Iban(string text)
    {
        string v = text.Replace(" ", "").ToUpperInvariant();
        if (!Regex.IsMatch(v, @"^ES\d{22}$"))
            return "Un IBAN español tiene 24 caracteres: ES y 22 cifras (ejemplo: ES91 2100 0418 4502 0005 1332).";
        // The first four characters move to the end and each letter becomes two digits (E = 14).
        string digits = string.Concat((v.Substring(4) + v.Substring(0, 4)).Select(c => char.IsLetter(c) ? (c - 'A' + 10).ToString() : c.ToString()));
        int rest = 0;
        foreach (char c in digits) rest = (rest * 10 + c - '0') % 97;
        return rest == 1 ? null : "El IBAN no es correcto: revise las cifras.";
    }

    /// <summary>Upper case in groups of four: "es9121000418…" gives "ES91 2100 0418 …".</summary>
    public static string FormatIban(string text)
    {
        string v = text.Replace(" ", "").ToUpperInvariant();
        return Regex.Replace(v, ".{4}(?!$)", "$0 ");
    }

    /// <summary>Bank, country and place codes, and an optional branch: 8 or 11 characters.</summary>
    public static string? Bic(string text)
    {
        string v = text.Trim().ToUpperInvariant();
        if (v.Length == 0) return RequiredMessage;
        return Regex.IsMatch(v, @"^[A-Z]{6}[A-Z0-9]{2}([A-Z0-9]{3})?$") ? null
            : "El código SWIFT (BIC) tiene 8 u 11 letras y cifras (ejemplo: CAIXESBBXXX).";
    }

    public static string? PostCode(string text)
    {
        string v = text.Trim();
        if (v.Length == 0) return RequiredMessage;
        return Regex.IsMatch(v, @"^\d{5}$") ? null : "El código postal tiene 5 cifras.";
    }

    /// <summary>An empty address is allowed.</summary>
    public static string? Email(string text)
    {
        string v = text.Trim();
        return v.Length == 0 || Regex.IsMatch(v, @"^[^@\s]+@[^@\s]+\.[^@\s]+$") ? null
            : "Escriba una dirección de correo completa (ejemplo: facturas@empresa.es).";
    }

    public static string? MaxLength(string text, int max) =>
        text.Trim().Length > max ? $"Como máximo {max} caracteres." : null;

    /// <summary>A DIR3 code: a letter and eight letters or digits, in either case.</summary>
    public static string? Dir3(string code) =>
        Regex.IsMatch(code.Trim().ToUpperInvariant(), @"^[A-Z][A-Z0-9]{8}$") ? null
            : "Un código DIR3 tiene 9 caracteres: una letra y ocho letras o cifras (ejemplo: L01280796).";

    /// <summary>Splits "FAC-2026-90" into the series "FAC-2026-" and the number "90". The number is
    /// the trailing digits; the series may hold letters, digits, hyphens, underscores and dots.</summary>
    public static string? InvoiceNumber(string text, out string series, out string number)
    {
        series = number = "";
        string v = text.Trim();
        if (v.Length == 0) return RequiredMessage;
        if (!Regex.IsMatch(v, @"^[A-Za-z0-9_.\-]+$"))
            return "Use solo letras, cifras, guiones y puntos (ejemplo: FAC-2026-001).";
        Match m = Regex.Match(v, @"^(.*?)(\d+)$");
        if (!m.Success) return "El número debe terminar en cifras (ejemplo: FAC-2026-001).";
        series = m.Groups[1].Value;
        number = m.Groups[2].Value;
        return null;
    }
}
