/*
 * Builds the addresses of a Xtream Codes server from a session's host, port, protocol and
 * credentials, and reads its player_api.php JSON for categories, streams, series and movie
 * details, account data, the short EPG and rankings of most-viewed channels. Every request goes
 * through LeerAsync on one shared HttpClient, which turns a body that is not JSON into
 * ErrorXtream. ListaAsync adds the check for rejected credentials on the list calls. The detail,
 * account, EPG and ranking methods swallow failures and return null or an empty list, while the
 * category and item calls let errors propagate. Normalizar gives the accent-free lowercase form
 * that the adult-category filter matches against.
 */
using System.Net.Http;
using System.Text.Json;

namespace RalsaRex.Servicios;

/// <summary>
/// Thrown by ListaAsync when the server reports auth "0" and by LeerAsync when the body cannot be
/// parsed as JSON; the message is shown as given.
/// </summary>
public sealed class ErrorXtream(string m) : Exception(m);

public sealed record Sesion(string Host, string Puerto, string Protocolo, string Usuario, string Clave)
{
    private bool PuertoPorDefecto =>
        (Protocolo == "http" && Puerto == "80") || (Protocolo == "https" && Puerto == "443");

    public string Base => PuertoPorDefecto ? Protocolo + "://" + Host : $"{Protocolo}://{Host}:{Puerto}";

    public string Api(string? accion = null, string extra = "")
    {
        // Escaping keeps an & or = in a password from breaking the query; accion and extra go in
        // raw, so callers must start extra with & and escape its values themselves.
        string u = Uri.EscapeDataString(Usuario), p = Uri.EscapeDataString(Clave);
        // With no action the URL carries only the credentials, which is the request CuentaAsync
        // makes to read user_info.
        string act = accion is null ? "" : "&action=" + accion;
        return $"{Base}/player_api.php?username={u}&password={p}{act}{extra}";
    }

    /// <summary>Usuario y clave escapados para ir en la ruta de los vídeos.</summary>
    private string Ruta => Uri.EscapeDataString(Usuario) + "/" + Uri.EscapeDataString(Clave);

    public List<string> UrlsCanal(string id, string formato = "auto")
    {
        string m3u8 = $"{Base}/live/{Ruta}/{id}.m3u8";
        string ts = $"{Base}/live/{Ruta}/{id}.ts";
        // Both URLs are always returned with the preferred one first: "ts" puts the .ts address
        // first, while "auto" or any other value puts the HLS .m3u8 first.
        return formato == "ts" ? [ts, m3u8] : [m3u8, ts];
    }

    /// <summary>
    /// An empty or whitespace extension falls back to mp4, as in UrlEpisodio.
    /// </summary>
    public string UrlPelicula(string id, string ext) =>
        $"{Base}/movie/{Ruta}/{id}.{(string.IsNullOrWhiteSpace(ext) ? "mp4" : ext)}";

    public string UrlEpisodio(string id, string ext) =>
        $"{Base}/series/{Ruta}/{id}.{(string.IsNullOrWhiteSpace(ext) ? "mp4" : ext)}";
}

public sealed record InfoCuenta(string Usuario, string Estado, string Conexiones, string Expira);

/// <summary>Llamadas a la API de Xtream Codes (player_api.php).</summary>
public static class Xtream
{
    private static readonly HttpClient Cliente = Http.Nuevo(TimeSpan.FromSeconds(30));

    /// <summary>
    /// Matched as substrings of the normalized category name, so every entry must stay lowercase
    /// and unaccented; "adultos" matches through "adult".
    /// </summary>
    private static readonly string[] PalabrasAdultas = { "adult", "xxx", "+18", "18+" };

    /// <summary>
    /// Any type other than Canal or Pelicula maps to "series", giving actions such as
    /// get_series_categories.
    /// </summary>
    private static string Sufijo(TipoItem t) => t switch
    {
        TipoItem.Canal => "live",
        TipoItem.Pelicula => "vod",
        _ => "series",
    };

    public static async Task<List<Categoria>> CategoriasAsync(Sesion s, TipoItem t, CancellationToken ct = default)
    {
        var lista = await ListaAsync(s, $"get_{Sufijo(t)}_categories", "", ct);
        return lista.Select(c => new Categoria(c.Texto("category_id"), c.Texto("category_name"))).ToList();
    }

    public static async Task<List<Item>> ItemsAsync(Sesion s, TipoItem t, string? categoriaId = null,
                                                    CancellationToken token = default)
    {
        // Series use get_series rather than get_series_streams; a null categoriaId omits the
        // filter and asks for every item of the type.
        string accion = t == TipoItem.Serie ? "get_series" : $"get_{Sufijo(t)}_streams";
        // The category id is escaped here because Api appends extra without escaping it.
        string extra = categoriaId is null ? "" : "&category_id=" + Uri.EscapeDataString(categoriaId);
        var lista = await ListaAsync(s, accion, extra, token);
        // Key pairs such as stream_id/series_id and stream_icon/cover let one mapping serve live,
        // VOD and series entries.
        return lista.Select(e => new Item(
            e.Texto("stream_id", "series_id"),
            e.Texto("name"),
            e.Texto("stream_icon", "cover"),
            e.Texto("container_extension"),
            e.Texto("category_id"),
            t)
        {
            CategoriaIds = e.TryGetProperty("category_ids", out var ids) && ids.ValueKind == JsonValueKind.Array
                ? ids.EnumerateArray().Select(i => i.ToString()).ToArray()
                : [],
            Rating = e.Decimal("rating"),
            Anio = e.Texto("year", "releaseDate", "release_date"),
            Genero = e.Texto("genre"),
            Plot = e.Texto("plot"),
            Fondo = PrimerTexto(e, "backdrop_path"),
            Anadido = e.Largo("added", "last_modified"),
        }).ToList();
    }

    public static async Task<FichaSerie?> FichaSerieAsync(Sesion s, string id)
    {
        try
        {
            var raiz = await LeerAsync(s.Api("get_series_info", "&series_id=" + Uri.EscapeDataString(id)), default);
            if (!raiz.TryGetProperty("info", out var info) || info.ValueKind != JsonValueKind.Object) return null;
            // A SortedDictionary keeps seasons in numeric order; a season key that is not a number
            // becomes 0, so two such keys overwrite each other.
            var temporadas = new SortedDictionary<int, List<Episodio>>();
            if (raiz.TryGetProperty("episodes", out var eps) && eps.ValueKind == JsonValueKind.Object)
            {
                foreach (var t in eps.EnumerateObject())
                {
                    int numero = int.TryParse(t.Name, out var n) ? n : 0;
                    // If a season's value is not an array, EnumerateArray throws and the catch
                    // below turns the whole series into null.
                    temporadas[numero] = t.Value.EnumerateArray().Select(e =>
                    {
                        var ei = e.TryGetProperty("info", out var x) ? x : default;
                        int cap = e.Entero("episode_num");
                        string titulo = e.Texto("title");
                        // The label is "3. Title" when a title exists and "Episodio 3" when it is
                        // empty.
                        return new Episodio(e.Texto("id"), cap, numero,
                            titulo.Length > 0 ? $"{cap}. {titulo}" : "Episodio " + cap,
                            ei.Texto("movie_image", "cover_big"), e.Texto("container_extension"),
                            ei.Texto("plot"), ei.Entero("duration_secs"));
                    }).OrderBy(e => e.Numero).ToList();
                }
            }
            return new FichaSerie(info.Texto("name"), info.Texto("cover"), PrimerTexto(info, "backdrop_path"),
                info.Texto("plot"), info.Texto("cast"), info.Texto("director"), info.Texto("genre"),
                info.Texto("releaseDate", "release_date", "year"), info.Decimal("rating"),
                info.Texto("youtube_trailer"), temporadas);
        }
        catch
        {
            return null;
        }
    }

    public static async Task<FichaPelicula?> FichaPeliculaAsync(Sesion s, string id)
    {
        try
        {
            var raiz = await LeerAsync(s.Api("get_vod_info", "&vod_id=" + Uri.EscapeDataString(id)), default);
            if (!raiz.TryGetProperty("info", out var info) || info.ValueKind != JsonValueKind.Object) return null;
            var datos = raiz.TryGetProperty("movie_data", out var d) ? d : default;
            // The name comes from info (name or o_name) and falls back to movie_data's name when
            // that is empty; the container extension is read only from movie_data.
            return new FichaPelicula(info.Texto("name", "o_name") is { Length: > 0 } nombre ? nombre : datos.Texto("name"),
                info.Texto("movie_image", "cover_big"), PrimerTexto(info, "backdrop_path"),
                info.Texto("plot", "description"), info.Texto("cast", "actors"), info.Texto("director"),
                info.Texto("genre"), info.Texto("releasedate", "release_date", "year"), info.Decimal("rating"),
                info.Texto("youtube_trailer"), info.Entero("duration_secs"), datos.Texto("container_extension"));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Datos de la cuenta; null si el servidor la rechaza o no responde.</summary>
    public static async Task<InfoCuenta?> CuentaAsync(Sesion s)
    {
        try
        {
            var raiz = await LeerAsync(s.Api(), default);
            // Only auth "1" counts as a valid account; a missing user_info or any other value
            // gives null.
            if (!raiz.TryGetProperty("user_info", out var u) || u.Texto("auth") != "1") return null;
            long exp = u.Largo("exp_date");
            // exp_date is in Unix seconds and is shown as a local dd/MM/yyyy date; zero or below
            // means no expiry.
            string expira = exp > 0
                ? DateTimeOffset.FromUnixTimeSeconds(exp).ToLocalTime().ToString("dd/MM/yyyy")
                : "Sin caducidad";
            // Connections are shown as active over maximum, for example "1 / 2".
            return new InfoCuenta(u.Texto("username"), u.Texto("status"),
                $"{u.Entero("active_cons")} / {u.Entero("max_connections")}", expira);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Guía corta del canal; vacía si falla (una cancelación sí se lanza).</summary>
    public static async Task<List<ProgramaEpg>> EpgAsync(Sesion s, string id, CancellationToken ct)
    {
        try
        {
            var raiz = await LeerAsync(s.Api("get_short_epg", "&stream_id=" + Uri.EscapeDataString(id)), ct);
            if (!raiz.TryGetProperty("epg_listings", out var lista) || lista.ValueKind != JsonValueKind.Array) return [];
            // Titles and descriptions arrive base64-encoded; timestamps are multiplied by 1000 to
            // turn seconds into milliseconds, so 1700 becomes 1700000.
            return lista.EnumerateArray().Select(p => new ProgramaEpg(
                DeBase64(p.Texto("title")), DeBase64(p.Texto("description")),
                p.Largo("start_timestamp") * 1000, p.Largo("stop_timestamp") * 1000)).ToList();
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return [];
        }
    }

    /// <summary>Los canales más vistos según el primer endpoint que responda un ranking.</summary>
    public static async Task<List<Item>> MasVistosAsync(List<Item> canales, List<string> endpoints, CancellationToken ct)
    {
        // Grouping keeps the first channel for a repeated id, so ToDictionary never meets a
        // duplicate key.
        var porId = canales.GroupBy(c => c.Id).ToDictionary(g => g.Key, g => g.First());
        foreach (var url in endpoints)
        {
            try
            {
                var raiz = await LeerAsync(url, ct);
                if (raiz.ValueKind != JsonValueKind.Array) continue;
                // Ids not among the known channels become null and are dropped by OfType; Distinct
                // removes ids repeated in the ranking.
                var lista = raiz.EnumerateArray()
                    .Select(e => porId.GetValueOrDefault(e.Texto("stream_id")))
                    .OfType<Item>().Distinct().ToList();
                // A ranking that matches no known channel counts as no answer, and the next
                // endpoint is tried.
                if (lista.Count > 0) return lista;
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // Endpoint caído o con datos raros: el siguiente.
            }
        }
        return [];
    }

    public static bool EsCategoriaAdulta(Categoria c)
    {
        var nombre = Normalizar(c.Nombre);
        return PalabrasAdultas.Any(nombre.Contains);
    }

    /// <summary>Forma de búsqueda: minúsculas, sin acentos y sin espacios a los lados.</summary>
    public static string Normalizar(string texto)
    {
        var sb = new System.Text.StringBuilder();
        // FormD splits "é" into "e" plus a combining mark, the mark is dropped, and FormC
        // recomposes the rest, so " Acción " becomes "accion".
        foreach (var ch in texto.Normalize(System.Text.NormalizationForm.FormD))
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(ch);
        }
        return sb.ToString().Normalize(System.Text.NormalizationForm.FormC).ToLowerInvariant().Trim();
    }

    // MARK: - Ayudas

    private static async Task<List<JsonElement>> ListaAsync(Sesion s, string accion, string extra, CancellationToken ct)
    {
        var raiz = await LeerAsync(s.Api(accion, extra), ct);
        // An array is returned as-is, an object whose user_info has auth "0" means rejected
        // credentials, and any other shape yields an empty list.
        if (raiz.ValueKind == JsonValueKind.Array) return raiz.EnumerateArray().ToList();
        if (raiz.ValueKind == JsonValueKind.Object && raiz.TryGetProperty("user_info", out var u) && u.Texto("auth") == "0")
            throw new ErrorXtream("El servidor rechazó el usuario o la contraseña.");
        return [];
    }

    private static async Task<JsonElement> LeerAsync(string url, CancellationToken ct)
    {
        // An HTTP error status or a network failure surfaces as the HttpClient exception, not as
        // ErrorXtream; only a JSON parse failure is converted.
        string texto = await Cliente.GetStringAsync(url, ct);
        try { return JsonSerializer.Deserialize<JsonElement>(texto); }
        catch (JsonException) { throw new ErrorXtream("El servidor no respondió con datos válidos."); }
    }

    /// <summary>Texto de la clave, o el primero si es una lista (backdrop_path).</summary>
    private static string PrimerTexto(JsonElement e, string clave) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(clave, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : "").FirstOrDefault(x => x.Length > 0) ?? ""
            : e.Texto(clave);

    private static string DeBase64(string s)
    {
        // Text that is not valid base64 is returned unchanged; decoded bytes that are not valid
        // UTF-8 come out with replacement characters.
        try { return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(s)); }
        catch (FormatException) { return s; }
    }
}
