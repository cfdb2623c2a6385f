/*
 * Groups catalog items into streaming platforms and content collections using only numeric
 * category IDs. Todas holds every group. Streaming and Categorias split it on EsStreaming, and
 * PorId finds one group by Id. Contiene picks the series or movie ID set by the item's type, then
 * checks the item's main category and its extra category list against that set. The same category
 * ID can appear in a platform and in a collection, so one item can belong to several groups.
 */
namespace RalsaRex.Servicios;

public sealed record Plataforma(
    string Id,
    string Nombre,
    int[] CategoriasSeries,
    int[] CategoriasPeliculas,
    string Color,
    string ColorAcento,
    string Logo,
    string Icono,
    bool EsStreaming)
{
    /// <summary>
    /// Only series and movies can match; any other item type, such as a live channel, yields false.
    /// Example: a movie with CategoriaId "354" matches the entry whose movie set is 353 and 354,
    /// and also "infantil", whose movie set lists 354 too.
    /// </summary>
    public bool Contiene(Item it)
    {
        var cats = it.Tipo == TipoItem.Serie ? CategoriasSeries
                 : it.Tipo == TipoItem.Pelicula ? CategoriasPeliculas
                 : null;
        if (cats == null) return false;
        // The main category is tried first. The loop over CategoriaIds covers items listed under
        // more than one category.
        if (cats.Contains(Entero(it.CategoriaId))) return true;
        foreach (string c in it.CategoriaIds)
            if (cats.Contains(Entero(c))) return true;
        return false;
    }

    /// <summary>
    /// Non-numeric IDs become -1, which matches nothing because every listed category ID is
    /// positive.
    /// </summary>
    private static int Entero(string s) => int.TryParse(s, out int v) ? v : -1;
}

public static class Plataformas
{
    /// <summary>
    /// Prefix for the platform logos; content collections leave Logo empty and show Icono instead.
    /// </summary>
    private const string LogoBase = "https://cdn.example/AndroidApp/platform_logos/";

    /// <summary>
    /// After the two named lists, the arguments are positional: Color, ColorAcento, Logo, Icono,
    /// EsStreaming. Platforms fill Logo and leave ColorAcento and Icono empty, while collections do
    /// the reverse. The list order is the order in which Streaming and Categorias yield their
    /// groups.
    /// </summary>
    public static readonly List<Plataforma> Todas =
    [
        new("netflix", "Netflix",
            CategoriasSeries: [300, 301, 302],
            CategoriasPeliculas: [353, 354],
            "#E50914", "", LogoBase + "netflix.png", "", true),

        new("disney_plus", "Disney+",
            CategoriasSeries: [303, 304, 305],
            CategoriasPeliculas: [356, 357, 358, 359, 360, 361, 362],
            "#113CCF", "", LogoBase + "disney_plus.png", "", true),

        new("hbo_max", "HBO Max",
            CategoriasSeries: [306, 307],
            CategoriasPeliculas: [363, 364, 365, 366],
            "#7A1FA2", "", LogoBase + "hbo_max.png", "", true),

        // Apple TV+ va ANTES de Prime Video.
        new("apple_tv_plus", "Apple TV+",
            CategoriasSeries: [311, 312, 313],
            CategoriasPeliculas: [370],
            "#1A1A1A", "", LogoBase + "apple_tv_plus.png", "", true),

        new("prime_video", "Prime Video",
            CategoriasSeries: [308, 309, 310],
            CategoriasPeliculas: [367, 368],
            "#00A8E1", "", LogoBase + "prime_video.png", "", true),

        new("paramount_plus", "Paramount+",
            CategoriasSeries: [314, 315],
            CategoriasPeliculas: [372, 373, 374],
            "#0064FF", "", LogoBase + "paramount_plus.png", "", true),

        new("hulu", "Hulu",
            CategoriasSeries: [316, 317],
            CategoriasPeliculas: [421],
            "#0E1116", "", LogoBase + "hulu.png", "", true),

        new("vix", "ViX",
            CategoriasSeries: [318],
            CategoriasPeliculas: [414, 415],
            "#1A1A1A", "", LogoBase + "vix.png", "", true),

        new("universal_plus", "Universal+",
            CategoriasSeries: [420],
            CategoriasPeliculas: [418, 419],
            "#8E1432", "", LogoBase + "universal_plus.png", "", true),

        new("fox", "Fox",
            CategoriasSeries: [320, 321, 322],
            CategoriasPeliculas: [422],
            "#0033A0", "", LogoBase + "fox.png", "", true),

        new("starz_plus", "Starz+",
            CategoriasSeries: [319],
            CategoriasPeliculas: [416, 417],
            "#000000", "", LogoBase + "starz_plus.png", "", true),

        // Por contenido.
        new("infantil", "Infantil",
            CategoriasSeries: [301, 304, 309, 312, 315, 321, 333, 334, 335, 336],
            CategoriasPeliculas: [354, 357, 359, 365, 368, 373, 392, 394, 395, 415, 417, 419],
            "#FF6B9D", "#7E2864", "", "🧸", false),

        new("latino", "Latino",
            CategoriasSeries: [337, 338, 339],
            CategoriasPeliculas: [396, 397, 398, 399, 400, 401, 402, 403],
            "#E76F51", "#7E2D1D", "", "🌎", false),

        new("anime", "Anime",
            CategoriasSeries: [341, 335],
            CategoriasPeliculas: [395],
            "#E63946", "#6E1A21", "", "✨", false),

        new("retro", "Retro",
            CategoriasSeries: [342],
            CategoriasPeliculas: [406, 408],
            "#A0522D", "#4A2615", "", "🕰", false),

        new("estrenos", "Estrenos",
            CategoriasSeries: [302, 305, 307, 310, 313, 317, 322, 324, 325],
            CategoriasPeliculas: [362, 366, 374, 375, 376],
            "#E0552E", "#6F2412", "", "🔥", false),

        new("generos", "Géneros",
            CategoriasSeries: [326, 327, 328, 329, 330, 331],
            CategoriasPeliculas: [377, 378, 379, 380, 381, 382, 383, 384, 385, 386, 387, 388, 390, 391],
            "#6A4C93", "#31204D", "", "🎭", false),
    ];

    /// <summary>
    /// Filtered lazily on each enumeration, keeping the order of Todas.
    /// </summary>
    public static IEnumerable<Plataforma> Streaming =>
        Todas.Where(p => p.EsStreaming);

    public static IEnumerable<Plataforma> Categorias =>
        Todas.Where(p => !p.EsStreaming);

    /// <summary>
    /// Exact, case-sensitive match on Id; returns null for an unknown id.
    /// </summary>
    public static Plataforma? PorId(string id) =>
        Todas.FirstOrDefault(p => p.Id == id);
}
