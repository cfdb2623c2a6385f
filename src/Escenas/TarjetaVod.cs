/*
 * Holds the data behind one VOD grid card: the item, its fixed card size, and the progress,
 * watched and favorite flags. Each flag becomes a WPF Visibility, and the card image comes from
 * Imagenes.
 */
using System.Windows;
using RalsaRex.Servicios;

namespace RalsaRex.Escenas;

/// <summary>Datos de una tarjeta de cuadrícula.</summary>
public sealed class TarjetaVod
{
    public Item Item { get; init; } = null!;
    public double Ancho => 172;
    public double AltoImagen => 200;

    public string Linea => Item.LineaTarjeta;

    /// <summary>De 0 a 1. Cero oculta la barra.</summary>
    public double Progreso { get; init; }
    public bool Visto { get; init; }
    public bool Favorito { get; init; }

    public Visibility VerProgreso => Progreso > 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The bar width is clamped to between 2 and Ancho. For example, Progreso 0.5 gives 86, 0.005
    /// gives 0.86 and is raised to 2, and 1.3 is capped at 172.
    /// </summary>
    public double AnchoProgreso => System.Math.Max(2, Ancho * System.Math.Min(1, Progreso));
    public Visibility VerVisto => Visto ? Visibility.Visible : Visibility.Collapsed;
    public Visibility VerFavorito => Favorito ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The image is requested at size 260 from Imagenes every time the property is read.
    /// </summary>
    public System.Windows.Media.Imaging.BitmapImage Imagen => Imagenes.Obtener(Item.Imagen, 260);
}
