using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace FacturaeZen;

/// <summary>
/// Cantidades de euros.
/// Lo que se muestra va en formato español («12.548,51 €» para mostrar y
/// «12548,51» al editar). Al leer, la cantidad se convierte con punto decimal
/// y sin separador de miles.
/// </summary>
static class Amounts
{
    static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-ES");

    /// <summary>Importe en euros para mostrar y para el PDF.</summary>
    public static string Money(decimal d) => d.ToString("#,##0.00", Es) + " €";

    /// <summary>Cantidad para el cuadro de edición.</summary>
    public static string Input(decimal d, string format) => d.ToString(format, Es);

    /// <summary>
    /// Convierte el contenido del cuadro en una cantidad. Devuelve el mensaje
    /// de error (null si va bien). Acepta «12.548,51», «12548,51» o «12548.51».
    /// </summary>
    public static string? Parse(string text, int maxDecimals, out decimal value)
    {
        value = 0m;
        // Removes the euro sign and plain spaces, so "12 548,51 €" is read the same as "12548,51".
        var s = text.Trim().Replace("€", "").Replace(" ", "");
        if (s.Length == 0)
            return "Este campo es obligatorio.";

        bool comma = s.IndexOf(',') >= 0, dot = s.IndexOf('.') >= 0;
        if (comma && dot)
        {
            // When both separators appear, dots must come before the last comma. "12,548.51" is
            // refused rather than guessed.
            if (s.LastIndexOf('.') > s.LastIndexOf(','))
                return "Escriba un número, con coma para los decimales (ejemplo: 12548,51).";
            // For example, "12.548,51" becomes "12548.51".
            s = s.Replace(".", "").Replace(',', '.');
        }
        else if (comma)
        {
            if (s.Count(c => c == ',') > 1)
                return "Escriba un número, con coma para los decimales (ejemplo: 12548,51).";
            s = s.Replace(',', '.');
        }
        else if (dot)
        {
            // Two or more dots can only be thousands separators, so "1.234.567" becomes "1234567".
            if (s.Count(c => c == '.') > 1)
                s = s.Replace(".", "");                        // miles, sin decimales
            else if (Regex.IsMatch(s, @"^-?\d{1,3}\.\d{3}$"))  // 1.500 ó 1.234
                return $"¿«{text.Trim()}» son miles o decimales? Escríbalo sin punto " +
                       "de miles (1500) o con coma decimal (1,5).";
        }

        if (!Regex.IsMatch(s, @"^-?\d+(\.\d+)?$"))
            return "Escriba un número, con coma para los decimales (ejemplo: 12548,51).";

        // Decimals are counted in the text, so "1,50" counts 2 even though the value is 1.5.
        int dec = s.IndexOf('.') < 0 ? 0 : s.Length - s.IndexOf('.') - 1;
        if (dec > maxDecimals)
            return $"Como máximo {maxDecimals} decimales.";

        // A number too large for decimal raises OverflowException here.
        value = decimal.Parse(s, CultureInfo.InvariantCulture);
        return null;
    }
}
