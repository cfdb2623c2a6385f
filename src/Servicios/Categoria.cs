namespace RalsaRex.Servicios;

/// <summary>
/// Ids equal to these constants count as local categories, not API ones.
/// </summary>
public sealed record Categoria(string Id, string Nombre)
{
    public const string Todos = "";
    public const string Favoritos = "Fav";
    public const string MasVistos = "MostViewed";

    /// <summary>Categorías sintéticas que no vienen de la API sino de estado local.</summary>
    public bool EsSistema => Id is Todos or Favoritos or MasVistos;
}
