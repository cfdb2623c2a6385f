// Sustituto de un panel Xtream Codes (player_api.php) y de la configuración remota de
// RalsaRex (datos.php y most_viewed.php). Todo se calcula de datos.json y de la petición.
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace ServidorXtream;

public sealed class Servidor : IDisposable
{
    /// <summary>Claves de datos.json que no salen en los listados.</summary>
    private static readonly string[] Internas = { "programas", "vistas", "ficha", "temporadas" };

    private readonly HttpListener _oyente = new();
    private readonly JsonObject _datos;

    public string Base { get; }
    public string Usuario => (string)_datos["usuario"]!["username"]!;
    public string Clave => (string)_datos["usuario"]!["password"]!;

    public Servidor(int puerto, string? rutaDatos = null)
    {
        rutaDatos ??= Path.Combine(AppContext.BaseDirectory, "datos.json");
        _datos = JsonNode.Parse(File.ReadAllText(rutaDatos))!.AsObject();
        Base = $"http://127.0.0.1:{puerto}";
        _oyente.Prefixes.Add(Base + "/");
    }

    public void Iniciar()
    {
        _oyente.Start();
        _ = Task.Run(AtenderAsync);
    }

    public void Dispose() => _oyente.Close();

    private async Task AtenderAsync()
    {
        while (_oyente.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _oyente.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(() => Responder(ctx));
        }
    }

    private void Responder(HttpListenerContext ctx)
    {
        var q = ctx.Request.QueryString;
        string? cuerpo = ctx.Request.Url!.AbsolutePath switch
        {
            "/player_api.php" => Api(q),
            "/datos.php" => ConfigApp(),
            "/most_viewed.php" => MasVistos(q["limit"]),
            _ => null,
        };
        byte[] bytes = Encoding.UTF8.GetBytes(cuerpo ?? "No encontrado");
        ctx.Response.StatusCode = cuerpo is null ? 404 : 200;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }

    // MARK: - player_api.php

    private string Api(NameValueCollection q)
    {
        if (q["username"] != Usuario || q["password"] != Clave) return """{"user_info":{"auth":0}}""";
        var categorias = _datos["categorias"]!;
        string? cat = q["category_id"];
        return q["action"] switch
        {
            null => Cuenta(),
            "get_live_categories" => categorias["live"]!.ToJsonString(),
            "get_vod_categories" => categorias["vod"]!.ToJsonString(),
            "get_series_categories" => categorias["series"]!.ToJsonString(),
            "get_live_streams" => Listado("canales", cat),
            "get_vod_streams" => Listado("peliculas", cat),
            "get_series" => Listado("series", cat),
            "get_series_info" => FichaSerie(q["series_id"]),
            "get_vod_info" => FichaPelicula(q["vod_id"]),
            "get_short_epg" => Guia(q["stream_id"]),
            _ => "[]",
        };
    }

    private string Cuenta()
    {
        var u = _datos["usuario"]!.DeepClone().AsObject();
        u["auth"] = 1;
        return new JsonObject
        {
            ["user_info"] = u,
            ["server_info"] = new JsonObject
            {
                ["url"] = "127.0.0.1",
                ["port"] = new Uri(Base).Port.ToString(),
                ["server_protocol"] = "http",
                ["timestamp_now"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            },
        }.ToJsonString();
    }

    private IEnumerable<JsonObject> Elementos(string lista) => _datos[lista]!.AsArray().Select(n => n!.AsObject());

    private JsonObject? Buscar(string lista, string clave, string? id) =>
        Elementos(lista).FirstOrDefault(e => e[clave]?.ToString() == id);

    /// <summary>Listado público: sin las claves internas y filtrado por categoría si se pide.</summary>
    private string Listado(string lista, string? categoria)
    {
        var salida = new JsonArray();
        foreach (var e in Elementos(lista))
        {
            bool entra = categoria is null || e["category_id"]?.ToString() == categoria
                         || (e["category_ids"]?.AsArray().Any(c => c?.ToString() == categoria) ?? false);
            if (!entra) continue;
            var copia = e.DeepClone().AsObject();
            foreach (var clave in Internas) copia.Remove(clave);
            salida.Add(copia);
        }
        return salida.ToJsonString();
    }

    private string FichaSerie(string? id)
    {
        var s = Buscar("series", "series_id", id);
        if (s is null) return "[]";
        var ficha = s["ficha"]!;
        var episodios = new JsonObject();
        var temporadas = new JsonArray();
        foreach (var (numero, lista) in s["temporadas"]!.AsObject())
        {
            var eps = new JsonArray();
            foreach (var e in lista!.AsArray())
            {
                eps.Add(new JsonObject
                {
                    ["id"] = e!["id"]!.ToString(),
                    ["episode_num"] = e["episode_num"]!.DeepClone(),
                    ["title"] = e["title"]!.DeepClone(),
                    ["container_extension"] = e["container_extension"]!.DeepClone(),
                    ["season"] = int.Parse(numero),
                    ["info"] = new JsonObject
                    {
                        ["plot"] = e["plot"]!.DeepClone(),
                        ["duration_secs"] = e["duration_secs"]!.DeepClone(),
                        ["movie_image"] = s["cover"]!.DeepClone(),
                    },
                });
            }
            episodios[numero] = eps;
            temporadas.Add(new JsonObject { ["season_number"] = int.Parse(numero), ["episode_count"] = eps.Count });
        }
        return new JsonObject
        {
            ["seasons"] = temporadas,
            ["info"] = new JsonObject
            {
                ["name"] = s["name"]!.DeepClone(),
                ["cover"] = s["cover"]!.DeepClone(),
                ["plot"] = s["plot"]!.DeepClone(),
                ["cast"] = ficha["cast"]!.DeepClone(),
                ["director"] = ficha["director"]!.DeepClone(),
                ["genre"] = s["genre"]!.DeepClone(),
                ["releaseDate"] = s["releaseDate"]!.DeepClone(),
                ["rating"] = s["rating"]!.DeepClone(),
                ["backdrop_path"] = s["backdrop_path"]!.DeepClone(),
                ["youtube_trailer"] = ficha["youtube_trailer"]!.DeepClone(),
                ["category_id"] = s["category_id"]!.DeepClone(),
            },
            ["episodes"] = episodios,
        }.ToJsonString();
    }

    private string FichaPelicula(string? id)
    {
        var p = Buscar("peliculas", "stream_id", id);
        if (p is null) return """{"info":[],"movie_data":[]}""";
        var ficha = p["ficha"]!;
        int segundos = (int)ficha["duration_secs"]!;
        return new JsonObject
        {
            ["info"] = new JsonObject
            {
                ["name"] = p["name"]!.DeepClone(),
                ["movie_image"] = p["stream_icon"]!.DeepClone(),
                ["backdrop_path"] = ficha["backdrop_path"]!.DeepClone(),
                ["plot"] = p["plot"]!.DeepClone(),
                ["cast"] = ficha["cast"]!.DeepClone(),
                ["director"] = ficha["director"]!.DeepClone(),
                ["genre"] = p["genre"]!.DeepClone(),
                ["releasedate"] = p["year"]!.DeepClone(),
                ["rating"] = p["rating"]!.DeepClone(),
                ["youtube_trailer"] = ficha["youtube_trailer"]!.DeepClone(),
                ["duration_secs"] = segundos,
                ["duration"] = TimeSpan.FromSeconds(segundos).ToString(@"hh\:mm\:ss"),
            },
            ["movie_data"] = new JsonObject
            {
                ["stream_id"] = p["stream_id"]!.DeepClone(),
                ["name"] = p["name"]!.DeepClone(),
                ["container_extension"] = p["container_extension"]!.DeepClone(),
                ["category_id"] = p["category_id"]!.DeepClone(),
            },
        }.ToJsonString();
    }

    /// <summary>Guía corta: los programas del canal seguidos, desde la hora en punto actual.</summary>
    private string Guia(string? id)
    {
        var listado = new JsonArray();
        var canal = Buscar("canales", "stream_id", id);
        var ahora = DateTimeOffset.UtcNow;
        long inicio = new DateTimeOffset(ahora.Year, ahora.Month, ahora.Day, ahora.Hour, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds();
        foreach (var p in canal?["programas"]?.AsArray() ?? new JsonArray())
        {
            long fin = inicio + (int)p!["minutos"]! * 60;
            listado.Add(new JsonObject
            {
                ["channel_id"] = id,
                ["title"] = Base64((string)p["titulo"]!),
                ["description"] = Base64((string)p["descripcion"]!),
                ["start_timestamp"] = inicio.ToString(),
                ["stop_timestamp"] = fin.ToString(),
            });
            inicio = fin;
        }
        return new JsonObject { ["epg_listings"] = listado }.ToJsonString();
    }

    // MARK: - Configuración de la app y ranking

    /// <summary>La configuración remota, en cuatro capas de Base64 como la lee Config.</summary>
    private string ConfigApp()
    {
        var app = _datos["app"]!.DeepClone().AsObject();
        app["app_dns"] = new JsonArray(new JsonObject { ["url"] = Base });
        app["endpoint"] = new JsonObject { ["most_viewed_endpoint"] = Base + "/most_viewed.php?limit=120" };
        string texto = app.ToJsonString();
        for (int i = 0; i < 4; i++) texto = Base64(texto);
        return texto;
    }

    private string MasVistos(string? limite)
    {
        int n = int.TryParse(limite, out var l) ? l : int.MaxValue;
        var ranking = Elementos("canales")
            .OrderByDescending(c => (int)c["vistas"]!)
            .Take(n)
            .Select(c => (JsonNode)new JsonObject
            {
                ["stream_id"] = c["stream_id"]!.DeepClone(),
                ["views"] = c["vistas"]!.DeepClone(),
            });
        return new JsonArray(ranking.ToArray()).ToJsonString();
    }

    private static string Base64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
}
