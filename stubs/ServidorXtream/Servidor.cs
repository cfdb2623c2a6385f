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

    /// <summary>Copia sin las claves internas de datos.json.</summary>
    private static JsonObject Publico(JsonObject e)
    {
        var copia = e.DeepClone().AsObject();
        foreach (var clave in Internas) copia.Remove(clave);
        return copia;
    }

    /// <summary>El "info" de una ficha: los datos públicos más los de su ficha.</summary>
    private static JsonObject Info(JsonObject e)
    {
        var info = Publico(e);
        foreach (var (clave, valor) in e["ficha"]!.AsObject()) info[clave] = valor?.DeepClone();
        return info;
    }

    /// <summary>Listado público, filtrado por categoría si se pide.</summary>
    private string Listado(string lista, string? categoria)
    {
        var salida = new JsonArray();
        foreach (var e in Elementos(lista))
        {
            bool entra = categoria is null || e["category_id"]?.ToString() == categoria
                         || (e["category_ids"]?.AsArray().Any(c => c?.ToString() == categoria) ?? false);
            if (entra) salida.Add(Publico(e));
        }
        return salida.ToJsonString();
    }

    private string FichaSerie(string? id)
    {
        var s = Buscar("series", "series_id", id);
        if (s is null) return "[]";
        var episodios = s["temporadas"]!.DeepClone().AsObject();   // ya con la forma del panel
        var temporadas = episodios.Select(t => (JsonNode)new JsonObject
        {
            ["season_number"] = int.Parse(t.Key),
            ["episode_count"] = t.Value!.AsArray().Count,
        });
        return new JsonObject
        {
            ["seasons"] = new JsonArray(temporadas.ToArray()),
            ["info"] = Info(s),
            ["episodes"] = episodios,
        }.ToJsonString();
    }

    private string FichaPelicula(string? id)
    {
        var p = Buscar("peliculas", "stream_id", id);
        if (p is null) return """{"info":[],"movie_data":[]}""";
        var info = Info(p);
        info["movie_image"] = p["stream_icon"]!.DeepClone();
        info["releasedate"] = p["year"]!.DeepClone();
        var datos = new JsonObject();
        foreach (var clave in new[] { "stream_id", "name", "container_extension", "category_id" })
            datos[clave] = p[clave]!.DeepClone();
        return new JsonObject { ["info"] = info, ["movie_data"] = datos }.ToJsonString();
    }

    /// <summary>Guía corta: los programas del canal seguidos, desde la hora en punto actual.</summary>
    private string Guia(string? id)
    {
        var listado = new JsonArray();
        var canal = Buscar("canales", "stream_id", id);
        var ahora = DateTimeOffset.UtcNow;
        // In this stub the guide is synthetic: each programme's minutes are laid end to end from
        // the current UTC hour, so every request restarts the schedule at the hour. A real panel
        // instead returns the channel's stored programme times.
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
