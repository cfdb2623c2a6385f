/*
 * Loads the live-channel, movie and series catalogues for one Sesion through Xtream and answers
 * the UI's queries over them. CargarVivoAsync and CargarVodAsync each fetch categories and items
 * in parallel, replace the lists, set a readiness flag and raise Cambio. The query methods read
 * whatever lists were last assigned. Filtering, search, featured items and the preview channel
 * check App.Prefs and App.ParentalDesbloqueado so adult or user-blocked categories stay hidden
 * while parental control is locked.
 */
using System.Text.RegularExpressions;

namespace RalsaRex.Servicios;

/// <summary>Catálogo cargado en memoria.</summary>
public sealed class Catalogo
{
    private readonly Sesion _s;
    /// <summary>
    /// The load methods replace these lists rather than mutate them, and they start empty, so
    /// queries made before loading return nothing.
    /// </summary>
    public List<Categoria> CategoriasVivo { get; private set; } = new();
    public List<Categoria> CategoriasPeliculas { get; private set; } = new();
    public List<Categoria> CategoriasSeries { get; private set; } = new();
    public List<Item> Canales { get; private set; } = new();
    public List<Item> Peliculas { get; private set; } = new();
    public List<Item> Series { get; private set; } = new();
    public List<Item> MasVistos { get; private set; } = new();
    /// <summary>Guía de programación por id de canal.</summary>
    public Dictionary<string, List<ProgramaEpg>> Epg { get; } = new();
    /// <summary>
    /// These flags are set only after every awaited fetch has completed; if a fetch throws, WhenAll
    /// rethrows before the flag is set.
    /// </summary>
    public bool CanalesListos { get; private set; }
    public bool VodListo { get; private set; }
    /// <summary>
    /// Raised once at the end of each completed load call.
    /// </summary>
    public event Action? Cambio;

    public Catalogo(Sesion s) => _s = s;

    public async Task CargarVivoAsync(CancellationToken ct = default)
    {
        var catsT = Xtream.CategoriasAsync(_s, TipoItem.Canal, ct);
        var canalesT = Xtream.ItemsAsync(_s, TipoItem.Canal, token: ct);
        await Task.WhenAll(catsT, canalesT);
        Canales = canalesT.Result;
        // Only provider categories that hold at least one channel are kept; the three synthetic
        // entries always come first.
        var conCanales = new HashSet<string>(Canales.Select(c => c.CategoriaId));
        var lista = new List<Categoria> { new(Categoria.Todos, "Todos los canales"), new(Categoria.Favoritos, "Favoritos") };
        lista.Add(new Categoria(Categoria.MasVistos, "Los Mas Vistos"));
        lista.AddRange(catsT.Result.Where(c => conCanales.Contains(c.Id)));
        CategoriasVivo = lista;
        // CategoriasVivo must be assigned before this line because EsAdultoAuto finds categories
        // through Categorias(t); adult channels are removed before the ranking.
        MasVistos = await Xtream.MasVistosAsync(Canales.Where(c => !EsAdultoAuto(c, TipoItem.Canal)).ToList(),
            Config.Actual.EndpointsMasVistos, ct);
        // If the endpoints return nothing, the first ten non-adult channels in provider order are
        // used instead.
        if (MasVistos.Count == 0)
        {
            MasVistos = Canales.Where(c => !EsAdultoAuto(c, TipoItem.Canal)).Take(10).ToList();
        }
        CanalesListos = true;
        Cambio?.Invoke();
    }

    public async Task CargarVodAsync(CancellationToken ct = default)
    {
        var cpT = Xtream.CategoriasAsync(_s, TipoItem.Pelicula, ct);
        var csT = Xtream.CategoriasAsync(_s, TipoItem.Serie, ct);
        var pT = Xtream.ItemsAsync(_s, TipoItem.Pelicula, token: ct);
        var seT = Xtream.ItemsAsync(_s, TipoItem.Serie, token: ct);
        await Task.WhenAll(cpT, csT, pT, seT);
        Peliculas = pT.Result; Series = seT.Result;
        // Unlike live TV, VOD categories are not pruned of empty ones and get no Mas Vistos entry.
        CategoriasPeliculas = new List<Categoria> { new(Categoria.Todos, "Todo"), new(Categoria.Favoritos, "Favoritos") }.Concat(cpT.Result).ToList();
        CategoriasSeries = new List<Categoria> { new(Categoria.Todos, "Todo"), new(Categoria.Favoritos, "Favoritos") }.Concat(csT.Result).ToList();
        VodListo = true;
        Cambio?.Invoke();
    }

    /// <summary>
    /// Any type other than Canal or Pelicula falls through to series.
    /// </summary>
    public List<Categoria> Categorias(TipoItem t) => t == TipoItem.Canal ? CategoriasVivo
        : t == TipoItem.Pelicula ? CategoriasPeliculas : CategoriasSeries;

    public List<Item> Todo(TipoItem t) => t == TipoItem.Canal ? Canales : t == TipoItem.Pelicula ? Peliculas : Series;

    public string NombreCategoria(TipoItem t, string id) => Categorias(t).FirstOrDefault(c => c.Id == id)?.Nombre ?? "";

    /// <summary>
    /// An id not present in the loaded categories yields false, so nothing is flagged adult until
    /// categories are loaded.
    /// </summary>
    public bool EsAdultoAuto(string categoriaId, TipoItem t)
    {
        var cat = Categorias(t).FirstOrDefault(c => c.Id == categoriaId);
        return cat != null && Xtream.EsCategoriaAdulta(cat);
    }

    public bool EsAdultoAuto(Item it, TipoItem t) => EsAdultoAuto(it.CategoriaId, t);

    public bool Bloqueada(string categoriaId, TipoItem t) =>
        EsAdultoAuto(categoriaId, t) || App.Prefs.Bloqueadas(t).Contains(categoriaId);

    public List<Item> Filtrar(TipoItem t, string categoriaId)
    {
        // Favoritos is built from the saved preferences through ComoItem rather than looked up in
        // the catalogue, and MasVistos is returned whatever t is.
        IEnumerable<Item> lista = categoriaId switch
        {
            Categoria.Todos => Todo(t),
            Categoria.Favoritos => App.Prefs.Favoritos.Where(f => f.Tipo == t).Select(f => f.ComoItem()),
            Categoria.MasVistos => MasVistos,
            _ => Todo(t).Where(i => i.Tiene(categoriaId))
        };
        // The blocked-category filter applies only to the three synthetic views; a concrete
        // category id returns all of its items.
        if (!App.ParentalDesbloqueado && categoriaId is Categoria.Todos or Categoria.Favoritos or Categoria.MasVistos)
        {
            lista = lista.Where(i => !Bloqueada(i.CategoriaId, t));
        }
        return lista.ToList();
    }

    public List<Item> Buscar(TipoItem t, string consulta, string? categoriaId = null)
    {
        var q = Xtream.Normalizar(consulta);
        // A null category searches everything of type t; otherwise the search runs over the
        // Filtrar result.
        var baseLista = categoriaId == null ? Todo(t) : Filtrar(t, categoriaId);
        if (q.Length == 0)
        {
            // An empty normalized query returns the base list as is, without the per-item block
            // check below.
            return baseLista;
        }
        var res = new List<Item>();
        foreach (var it in baseLista)
        {
            if (!App.ParentalDesbloqueado && Bloqueada(it.CategoriaId, t))
            {
                continue;
            }
            // Matches against name, id, year and genre joined by spaces, and stops after 300 hits.
            if (Xtream.Normalizar($"{it.Nombre} {it.Id} {it.Anio} {it.Genero}").Contains(q))
            {
                res.Add(it);
                if (res.Count >= 300)
                {
                    break;
                }
            }
        }
        return res;
    }

    /// <summary>Eventos en vivo: canales de las categorías de eventos con la hora
    /// en el nombre; solo los que están en vivo ahora (3 h de ventana).</summary>
    private static readonly HashSet<string> CategoriasEventos = new() { "80", "158", "195", "202", "278", "293" };

    public List<Item> EventosEnVivo()
    {
        var ahora = DateTime.Now;
        var lista = new List<(DateTime hora, Item item)>();
        foreach (var c in Canales.Where(c => CategoriasEventos.Contains(c.CategoriaId)))
        {
            // The window runs from three hours ago to fifteen minutes ahead: at 20:00 an event at
            // 17:30 or 20:10 is kept, one at 20:20 is not.
            if (HoraEvento(c.Nombre) is { } h && h >= ahora.AddHours(-3) && h <= ahora.AddMinutes(15))
            {
                lista.Add((h, c));
            }
        }
        return lista.OrderBy(x => x.hora).Select(x => x.item).ToList();
    }

    /// <summary>Extrae la hora del nombre del evento (p. ej. "| 22-mar 7:00 PM - …").</summary>
    public static DateTime? HoraEvento(string nombre)
    {
        // Groups are first number, month text or second number, hour, minutes and AM/PM, e.g.
        // "22-mar 7:00 PM" gives 22, "mar", 7, 00, PM.
        var m = Regex.Match(nombre, @"(\d{1,2})[-/](\w{3,}|\d{1,2})\s+(\d{1,2}):(\d{2})\s*([AaPp][Mm])");
        if (!m.Success)
        {
            return null;
        }
        try
        {
            var primero = int.Parse(m.Groups[1].Value);
            var mesTxt = m.Groups[2].Value.ToLowerInvariant();
            var meses = new Dictionary<string, int>
            {
                ["jan"] = 1, ["ene"] = 1, ["feb"] = 2, ["mar"] = 3, ["apr"] = 4, ["abr"] = 4,
                ["may"] = 5, ["jun"] = 6, ["jul"] = 7, ["aug"] = 8, ["ago"] = 8, ["sep"] = 9,
                ["oct"] = 10, ["nov"] = 11, ["dec"] = 12, ["dic"] = 12,
            };
            int mes, dia;
            // A numeric second group means month-first: "3/22 …" gives month 3, day 22; unknown
            // month text falls back to the current month.
            if (int.TryParse(mesTxt, out var n)) { mes = primero; dia = n; }
            else { dia = primero; mes = meses.TryGetValue(mesTxt[..3], out var mv) ? mv : DateTime.Now.Month; }
            // The modulo turns 12 AM into hour 0 and 12 PM into 12; 7 PM becomes 19.
            var hh = int.Parse(m.Groups[3].Value) % 12 + (m.Groups[5].Value.ToLowerInvariant() == "pm" ? 12 : 0);
            // The year is always the current one; an impossible date such as 31 February throws
            // here and the catch returns null.
            return new DateTime(DateTime.Now.Year, mes, dia, hh, int.Parse(m.Groups[4].Value), 0);
        }
        catch { return null; }
    }

    /// <summary>Nombre del evento sin la etiqueta inicial entre corchetes.</summary>
    public static string NombreEvento(string nombre) =>
        Regex.Replace(nombre, @"^\s*\[[^\]]*\]\s*", "").Trim();

    /// <summary>Recomendados para el hero: más votadas con imagen.</summary>
    public sealed record Destacado(Item Item, string Etiqueta, string Color, Historial.Entrada? Entrada = null);

    /// <summary>
    /// Fills up to 3 live events, up to 4 history entries, then alternates movie and series picks
    /// until 12 items. With 3 events and 4 recents, 5 slots remain: movie 0, series 0, movie 1,
    /// series 1, movie 2.
    /// </summary>
    public List<Destacado> Destacados()
    {
        var lista = new List<Destacado>();
        foreach (var e in EventosEnVivo().Take(3))
        {
            lista.Add(new(e, "EN VIVO", "#FFD1112B"));
        }
        foreach (var e in App.Historial.Recientes().Take(4))
        {
            lista.Add(new(new Item(e.Id, e.Titulo, e.Imagen, e.Extension, "", e.Tipo),
                "Sigue viendo", "#FF6B4A", e));
        }
        // Movies need rating 7 or more, series 7.5 or more; both need an image and an unblocked
        // category.
        var pel = Peliculas.Where(p => p.Rating >= 7 && p.Imagen.Length > 0 && !Bloqueada(p.CategoriaId, TipoItem.Pelicula))
            .OrderByDescending(p => p.Rating).Take(8).ToList();
        var se = Series.Where(p => p.Rating >= 7.5 && p.Imagen.Length > 0 && !Bloqueada(p.CategoriaId, TipoItem.Serie))
            .OrderByDescending(p => p.Rating).Take(8).ToList();
        for (int i = 0; lista.Count < 12 && (i < pel.Count || i < se.Count); i++)
        {
            if (i < pel.Count) lista.Add(new(pel[i], "Recomendado", "#F5455C"));
            if (i < se.Count && lista.Count < 12) lista.Add(new(se[i], "Recomendado", "#F5455C"));
        }
        return lista;
    }

    /// <summary>Canal de la vista previa: el último visto que siga disponible
    /// entre las categorías activas; si no, el más visto.</summary>
    public Item? CanalVistaPrevia()
    {
        // Walks recent channel ids in stored order and returns the first that still exists and is
        // not blocked.
        foreach (var id in App.Prefs.CanalesRecientes)
        {
            var c = Canales.FirstOrDefault(x => x.Id == id);
            if (c != null && !Bloqueada(c.CategoriaId, TipoItem.Canal))
            {
                return c;
            }
        }
        // Otherwise the first MasVistos entry, which already excludes adult categories, or else
        // the first unblocked channel; null when both are empty.
        return MasVistos.FirstOrDefault() ?? Canales.FirstOrDefault(c => !Bloqueada(c.CategoriaId, TipoItem.Canal));
    }

    /// <summary>
    /// Keeps the stored order and drops ids no longer present in Canales; blocked channels are not
    /// removed.
    /// </summary>
    public List<Item> CanalesRecientes() => App.Prefs.CanalesRecientes
        .Select(id => Canales.FirstOrDefault(c => c.Id == id))
        .Where(c => c != null).Select(c => c!).ToList();
}
