/*
 * Shows a movie's detail sheet in two stages. The constructor paints what the list Item already
 * carries. Once the window loads, CargarAsync asks Xtream.FichaPeliculaAsync for the full sheet
 * and overwrites the title, images, metadata line, plot and chips with whatever non-empty values
 * it returns. The play button reads the saved position from App.Historial and passes the sheet's
 * extension and duration to Reproductor.AbrirAsync. The favourite state lives in App.Prefs, and
 * the trailer button appears only when the sheet has a trailer.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RalsaRex.Servicios;

namespace RalsaRex;

/// <summary>
/// Ficha de una película, gemela de la de series: póster, fondo, datos, sinopsis y chips;
/// reproducir o continuar donde se quedó, tráiler y favorito.
/// </summary>
public partial class DetallePeliculaWindow : Window
{
    private readonly Item _item;
    /// <summary>
    /// Null until CargarAsync succeeds; Play_Click and Trailer_Click fall back to _item values or
    /// do nothing while it is null.
    /// </summary>
    private FichaPelicula? _peli;

    public DetallePeliculaWindow(Item it)
    {
        InitializeComponent();
        _item = it;

        TituloFicha.Text = it.Nombre;
        Title = it.Nombre;
        Poster.Source = Imagenes.Obtener(it.Imagen, 400);
        if (it.Fondo.Length > 0)
        {
            Fondo.Source = Imagenes.Obtener(it.Fondo, 900);
        }
        else
        {
            // Sin imagen propia: el póster agrandado y difuminado.
            Fondo.Source = Poster.Source;
            Fondo.Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 22 };
            Fondo.Opacity = 0.75;
        }
        // LineaTarjeta returns a placeholder when year, rating and genre are all empty; here that
        // becomes an empty line instead.
        Meta.Text = it.LineaTarjeta == "Sin metadata" ? "" : it.LineaTarjeta;
        Plot.Text = it.Plot;
        PintarFavorito();
        PintarPlay();

        Loaded += async (_, _) => await CargarAsync();
    }

    private async Task CargarAsync()
    {
        try
        {
            _peli = await Xtream.FichaPeliculaAsync(App.Sesion, _item.Id);
            if (_peli is null)
            {
                // The finally block still hides the loading indicator on this early return.
                Plot.Text = "No se pudo cargar la información de esta película.";
                return;
            }

            if (_peli.Nombre.Length > 0)
            {
                TituloFicha.Text = _peli.Nombre;
                Title = _peli.Nombre;
            }
            // If the new image cannot be obtained, the ?? keeps the poster already shown.
            if (_peli.Imagen.Length > 0) Poster.Source = Imagenes.Obtener(_peli.Imagen, 400) ?? Poster.Source;
            if (_peli.Fondo.Length > 0 && Imagenes.Obtener(_peli.Fondo, 900) is { } fondo)
            {
                Fondo.Source = fondo;
                // A real backdrop replaces the blurred-poster fallback, so the blur and dimming
                // set in the constructor are undone.
                Fondo.Effect = null;
                Fondo.Opacity = 1;
            }

            // Only the first four characters are kept, so a full release date such as 2019-05-03
            // shows as 2019.
            string anio = _peli.Anio.Length >= 4 ? _peli.Anio[..4] : _peli.Anio;
            string puntaje = _peli.Rating > 0 ? "TMDB " + _peli.Rating.ToString("0.0", CultureInfo.InvariantCulture) : "";
            string duracion = _peli.DuracionSeg > 0 ? Historial.HMS(_peli.DuracionSeg) : "";
            // Empty parts are dropped before joining, so a sheet with only year and genre gives
            // "2019  •  Drama" with no stray separators.
            Meta.Text = string.Join("  •  ", new[] { anio, puntaje, _peli.Genero, duracion }.Where(x => x.Length > 0));
            if (_peli.Plot.Length > 0) Plot.Text = _peli.Plot;

            Chips.Children.Clear();
            // Chip returns without adding anything for an empty value, so only known data becomes
            // a chip.
            Chip("Duración", duracion);
            Chip("Año", anio);
            Chip("Puntaje", puntaje);
            Chip("Director", _peli.Director);
            Chip("Reparto", _peli.Reparto);
            if (_peli.Trailer.Length > 0)
            {
                Chip("Trailer", "Disponible", acento: true);
                BotonTrailer.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            Cargando.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Chip de dato como los de la ficha de series; sin valor no se pinta.</summary>
    private void Chip(string etiqueta, string valor, bool acento = false)
    {
        if (valor.Length == 0) return;
        var pila = new StackPanel { MaxWidth = 320 };
        pila.Children.Add(new TextBlock { Text = etiqueta, FontSize = 11, Foreground = Pincel("#FFD6D0E4") });
        pila.Children.Add(new TextBlock
        {
            Text = valor, FontSize = 13, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis
        });
        Chips.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(12, 5, 12, 5),
            Margin = new Thickness(0, 0, 8, 8),
            BorderThickness = new Thickness(1),
            Background = Pincel(acento ? "#33F5455C" : "#14FFFFFF"),
            BorderBrush = Pincel(acento ? "#FFFF9F8A" : "#30FFFFFF"),
            Child = pila
        });
    }

    private static SolidColorBrush Pincel(string color) => new((Color)ColorConverter.ConvertFromString(color));

    private void PintarPlay()
    {
        int pos = App.Historial.PosicionGuardada(_item.Id);
        // Positions under 15 seconds count as not started and show Reproducir; from 15 on the
        // label offers to continue at that time.
        BotonPlay.Content = pos >= 15 ? "▶  Continuar " + Historial.HMS(pos) : "▶  Reproducir";
    }

    private async void Play_Click(object sender, RoutedEventArgs e)
    {
        // Prefers the sheet's container extension when it is non-empty, otherwise the one from the
        // list item.
        string ext = _peli?.Extension is { Length: > 0 } x ? x : _item.Extension;
        await Reproductor.AbrirAsync(this,
            new Reproducible(_item.Nombre, new List<string> { App.Sesion.UrlPelicula(_item.Id, ext) },
                false, Reproductor.EntradaPelicula(_item, ext), _peli?.DuracionSeg ?? 0));
        // Repainted after AbrirAsync completes so the label reflects any position saved in the
        // meantime.
        PintarPlay();
    }

    private void Trailer_Click(object sender, RoutedEventArgs e)
    {
        if (_peli?.Trailer.Length > 0)
        {
            new TrailerWindow(_peli.Trailer, TituloFicha.Text) { Owner = this }.ShowDialog();
        }
    }

    private void Favorito_Click(object sender, RoutedEventArgs e)
    {
        App.Prefs.AlternarFavorito(_item);
        PintarFavorito();
    }

    private void PintarFavorito()
    {
        BotonFavorito.Content = App.Prefs.EsFavorito(_item.Id, _item.Tipo) ? "\uE735" : "\uE734";
    }

    private void Cerrar_Click(object sender, RoutedEventArgs e) => Close();

    private void Ventana_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }
}
