/*
 * Immutable series details, with episode lists keyed by season number in ascending order.
 */
namespace RalsaRex.Servicios;

public sealed record FichaSerie(
    string Nombre,
    string Imagen,
    string Fondo,
    string Plot,
    string Reparto,
    string Director,
    string Genero,
    string Anio,
    double Rating,
    string Trailer,
    SortedDictionary<int, List<Episodio>> Temporadas)
{
    /// <summary>
    /// Recomputed on each read; zero when there are no seasons.
    /// </summary>
    public int TotalEpisodios => Temporadas.Values.Sum(l => l.Count);
}
