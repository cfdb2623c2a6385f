/*
 * Fetches the app's remote configuration and keeps it in the shared static Actual. CargarAsync
 * calls LeerRemotaAsync, which requests the bootstrap address, unwraps four layers of Base64 and
 * maps the JSON sections into a ConfigRemota. A result with at least one server replaces Actual
 * and is copied into the given Prefs and saved. An exception, a failed status or an empty server
 * list instead rebuilds Actual from the saved Prefs plus the default most-viewed endpoints.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace RalsaRex.Servicios;

/// <summary>
/// Configuración remota: 4 capas de Base64 y JSON. Aquí toda esa maquinaria
/// vive en un solo sitio y la UI consume resultados ya aplanados.
/// </summary>
public static class Config
{
    public const string UrlBootstrap =
        "https://app.example/Rokuapps/Pruebas/datos.php?code=100011";

    public const string UserAgent = "RalsaRexWindows";
    /// <summary>
    /// Number of Base64 decoding passes applied to the response body before it is JSON.
    /// </summary>
    private const int CapasBase64 = 4;

    /// <summary>
    /// Fallback most-viewed endpoints, appended after any remote ones and used alone when the
    /// remote config is rejected.
    /// </summary>
    private static readonly string[] MasVistosPorDefecto =
    {
        "https://app.example/Rokuapps/Pruebas/most_viewed.php?limit=120",
        "https://app.example/Rokuapps/Pruebas/view_audit_data.json",
    };

    private static readonly HttpClient Cliente = Http.Nuevo(TimeSpan.FromSeconds(20));

    public static ConfigRemota Actual { get; private set; } = new();

    public static async Task<ConfigRemota> CargarAsync(Prefs prefs)
    {
        // Any exception from fetching, decoding, parsing or saving is swallowed, so control falls
        // through to the branch built from saved prefs.
        try
        {
            var remota = await LeerRemotaAsync();
            // A config without servers counts as a failure, so the saved server list and branding
            // are not overwritten with empty values.
            if (remota.Servidores.Count > 0)
            {
                Actual = remota;
                prefs.Servidores = remota.Servidores;
                prefs.Logo = remota.Logo;
                prefs.Fondo = remota.Fondo;
                prefs.TituloApp = remota.Titulo;
                prefs.SubtituloApp = remota.Subtitulo;
                prefs.Guardar();
                return remota;
            }
        }
        catch
        {
        }

        Actual = new ConfigRemota
        {
            Servidores = prefs.Servidores,
            Logo = prefs.Logo,
            Fondo = prefs.Fondo,
            Titulo = prefs.TituloApp,
            Subtitulo = prefs.SubtituloApp,
            EndpointsMasVistos = MasVistosPorDefecto.ToList(),
        };
        return Actual;
    }

    private static async Task<ConfigRemota> LeerRemotaAsync()
    {
        // The RALSAREX_CONFIG environment variable, when set, replaces the bootstrap address.
        using var peticion = new HttpRequestMessage(HttpMethod.Get, Environment.GetEnvironmentVariable("RALSAREX_CONFIG") ?? UrlBootstrap);
        peticion.Headers.TryAddWithoutValidation("User-Agent", $"{UserAgent} (Windows)");

        using var respuesta = await Cliente.SendAsync(peticion);
        if (!respuesta.IsSuccessStatusCode)
        {
            return new ConfigRemota();
        }

        var crudo = (await respuesta.Content.ReadAsStringAsync()).Trim();
        // 4 capas de Base64 y un trim entre medio.
        for (var i = 0; i < CapasBase64; i++)
        {
            // Each pass decodes one layer into UTF-8 text that feeds the next; a malformed layer
            // throws FormatException, which CargarAsync handles.
            crudo = Encoding.UTF8.GetString(Convert.FromBase64String(crudo)).Trim();
        }

        using var documento = JsonDocument.Parse(crudo);
        var raiz = documento.RootElement;
        var salida = new ConfigRemota();

        if (raiz.TryGetProperty("app_dns", out var servidores) && servidores.ValueKind == JsonValueKind.Array)
        {
            foreach (var dominio in servidores.EnumerateArray())
            {
                var url = dominio.Texto("url");
                // Empty and repeated URLs are dropped while order is kept: entries a, empty, a, b
                // give the list a, b.
                if (url.Length > 0 && !salida.Servidores.Contains(url))
                {
                    salida.Servidores.Add(url);
                }
            }
        }

        if (raiz.TryGetProperty("app_image", out var imagenes) && imagenes.ValueKind == JsonValueKind.Object)
        {
            salida.Logo = imagenes.Texto("app_logo", "app_img");
            salida.Fondo = imagenes.Texto("back_image");
        }

        if (raiz.TryGetProperty("background", out var fondo) && fondo.ValueKind == JsonValueKind.Object)
        {
            // Both the misspelled and the correct key are accepted, and the misspelled one is
            // tried first.
            salida.ColorVelo = fondo.Texto("background_orverlay_color_code", "background_overlay_color_code");
            // The background_url list only fills Fondo when app_image gave no back_image, and only
            // its first element is used; a non-string, non-null element throws.
            if (salida.Fondo.Length == 0
                && fondo.TryGetProperty("background_url", out var lista)
                && lista.ValueKind == JsonValueKind.Array
                && lista.GetArrayLength() > 0)
            {
                salida.Fondo = lista[0].GetString() ?? "";
            }
        }

        if (raiz.TryGetProperty("about", out var about) && about.ValueKind == JsonValueKind.Object)
        {
            var titulo = about.Texto("description", "name");
            if (titulo.Length > 0)
            {
                salida.Titulo = titulo;
            }

            var subtitulo = about.Texto("developed");
            if (subtitulo.Length > 0)
            {
                salida.Subtitulo = subtitulo;
            }
        }

        if (raiz.TryGetProperty("endpoint", out var endpoint) && endpoint.ValueKind == JsonValueKind.Object)
        {
            foreach (var clave in new[] { "most_viewed_endpoint", "audit_endpoint" })
            {
                var valor = endpoint.Texto(clave);
                // Only values starting with http are kept, most_viewed_endpoint before
                // audit_endpoint.
                if (valor.StartsWith("http"))
                {
                    salida.EndpointsMasVistos.Add(valor);
                }
            }
        }

        // Los propios se piden al final pase lo que pase.
        salida.EndpointsMasVistos.AddRange(MasVistosPorDefecto);

        if (raiz.TryGetProperty("app_conf", out var conf) && conf.ValueKind == JsonValueKind.Object)
        {
            salida.MensajeArranque = conf.Texto("startup_msg");
            salida.FormatoDirecto = conf.Texto("stream_format").ToLowerInvariant();

            // A missing or non-numeric version code reads as 0, and no VersionWindows is created.
            var version = conf.Entero("windows_version_code");
            if (version > 0)
            {
                // A forced update needs the text to be exactly true, which a JSON boolean true or
                // the string "true" gives, but "True" does not.
                salida.Version = new VersionWindows(
                    version,
                    conf.Texto("windows_version_name"),
                    conf.Texto("windows_download_url"),
                    conf.Texto("windows_update_msg"),
                    conf.Texto("windows_force_update") == "true");
            }
        }

        return salida;
    }
}
