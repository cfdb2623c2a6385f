namespace RalsaRex.Servicios;

public sealed record Item(string Id, string Nombre, string Imagen, string Extension, string CategoriaId, TipoItem Tipo)
{
    public string Fondo { get; init; } = "";
    public string Plot { get; init; } = "";
    public double Rating { get; init; }
    public string Anio { get; init; } = "";
    public string Genero { get; init; } = "";
    /// <summary>Todas las categorías del panel (category_ids), además de la principal.</summary>
    public string[] CategoriaIds { get; init; } = [];
    /// <summary>Cuándo se añadió o cambió (segundos Unix), para ordenar por lo más nuevo.</summary>
    public long Anadido { get; init; }

    public bool Tiene(string categoriaId) => CategoriaId == categoriaId || CategoriaIds.Contains(categoriaId);

    /// <summary>Año, puntaje y género en una línea, o "Sin metadata".</summary>
    public string LineaTarjeta
    {
        get
        {
            var partes = new[]
            {
                Anio.Length >= 4 ? Anio[..4] : Anio,
                Rating > 0 ? "TMDB " + Rating.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : "",
                Genero
            }.Where(x => x.Length > 0).ToList();
            return partes.Count > 0 ? string.Join("  •  ", partes) : "Sin metadata";
        }
    }
}
