/*
 * Extension readers for loosely typed JSON objects. Texto tries the keys in order and returns the
 * first non-empty trimmed value, turning strings, numbers and booleans into text. Entero, Largo
 * and Decimal parse that text and return 0 when it is empty or unparsable.
 */
using System.Globalization;
using System.Text.Json;

namespace RalsaRex.Servicios;

public static class JsonExt
{
    /// <summary>Primer texto no vacío entre las claves dadas (los servidores son inconsistentes con los nombres).</summary>
    public static string Texto(this JsonElement e, params string[] claves)
    {
        if (e.ValueKind != JsonValueKind.Object)
        {
            return "";
        }

        foreach (var clave in claves)
        {
            if (e.TryGetProperty(clave, out var valor))
            {
                // Numbers keep their raw JSON text, so 1.50 stays 1.50; arrays, objects and null
                // count as empty.
                var texto = valor.ValueKind switch
                {
                    JsonValueKind.String => valor.GetString() ?? "",
                    JsonValueKind.Number => valor.GetRawText(),
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    _ => "",
                };
                texto = texto.Trim();
                // A literal null string is skipped like an empty one, so the next key is tried.
                if (texto.Length > 0 && texto != "null")
                {
                    return texto;
                }
            }
        }

        return "";
    }

    public static int Entero(this JsonElement e, params string[] claves)
    {
        var texto = e.Texto(claves);
        if (texto.Length == 0)
        {
            return 0;
        }
        if (int.TryParse(texto, out var n))
        {
            return n;
        }
        // Integer parsing uses the current culture; the invariant double fallback truncates, so
        // 12.9 gives 12.
        return double.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? (int)f : 0;
    }

    public static long Largo(this JsonElement e, params string[] claves)
    {
        var texto = e.Texto(claves);
        if (long.TryParse(texto, out var n))
        {
            return n;
        }
        return double.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? (long)f : 0;
    }

    public static double Decimal(this JsonElement e, params string[] claves) =>
        double.TryParse(e.Texto(claves), NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 0;
}
