using System.Windows.Media.Imaging;
using RalsaRex.Servicios;

namespace RalsaRex;

/// <summary>Una fila de la lista de episodios de DetalleSerieWindow.</summary>
public sealed class FilaEpisodio
{
    public Episodio Episodio { get; init; } = null!;
    public string Detalle { get; init; } = "";
    public BitmapImage? Imagen { get; init; }
    /// <summary>De 0 a 1.</summary>
    public double Progreso { get; init; }
    public bool Visto { get; init; }
    public bool EsContinuar { get; init; }

    public string Etiqueta => Episodio.Etiqueta;
    public string Plot => Episodio.Plot;
}
