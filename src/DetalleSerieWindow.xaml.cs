/*
 * Displays one series and plays its episodes. The constructor fills the header from the passed
 * Item. On Loaded, CargarAsync fetches the full FichaSerie and hands off to PintarTemporadas,
 * which builds the season selector and then calls PintarEpisodios for the episode rows and
 * PintarDestacado for the featured episode picked by CapituloParaSeguir. _serie, _temporada and
 * _seleccionado are shared by these steps. Playback goes through ReproducirAsync, which awaits the
 * player and then repaints everything from the updated App.Historial.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using RalsaRex.Servicios;
using System.Linq;

namespace RalsaRex;

/// <summary>
/// Ventana de detalle de una serie y reproductor de episodios integrado.
/// Selector de temporadas, lista de episodios, botón de reproducción que siempre sigue el último
/// episodio visto (o el primero si nunca reprodujo), auto-siguiente al terminar y recordado de
/// progreso que se pinta encima de cada episodio.
/// </summary>
public partial class DetalleSerieWindow : Window
{
    /// <summary>
    /// The list item this window was opened from; its Id is the key for the series fetch, the
    /// history lookups and favourites.
    /// </summary>
    private readonly Item _item;
    /// <summary>
    /// Stays null until CargarAsync finishes or when the fetch fails; every method that reads it
    /// checks for null first.
    /// </summary>
    private FichaSerie? _serie;
    /// <summary>
    /// The season key whose episodes are listed right now; 0 stands for the unnumbered season.
    /// </summary>
    private int _temporada;
    /// <summary>
    /// The episode the play button starts; PintarDestacado sets it, and it is null when nothing can
    /// be played.
    /// </summary>
    private Episodio? _seleccionado;

    /// <summary>
    /// Shorthand for the app-wide session, which supplies the fetch credentials and the episode
    /// URLs.
    /// </summary>
    private Sesion S => App.Sesion;

    public DetalleSerieWindow(Item item)
    {
        InitializeComponent();
        _item = item;

        TituloFicha.Text = item.Nombre;
        Title = item.Nombre;
        Poster.Source = Imagenes.Obtener(item.Imagen, 400);
        // The header shows the item's own data right away, so the window has content while the
        // full series loads.
        if (item.Fondo.Length > 0)
        {
            Fondo.Source = Imagenes.Obtener(item.Fondo, 900);
        }
        else
        {
            // Sin imagen propia: el póster agrandado y difuminado sirve de atmósfera (igual que en películas).
            Fondo.Source = Poster.Source;
            Fondo.Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 22 };
            Fondo.Opacity = 0.75;
        }
        // "Sin metadata" is treated as a placeholder and shown as an empty line.
        Meta.Text = item.LineaTarjeta == "Sin metadata" ? "" : item.LineaTarjeta;
        Plot.Text = item.Plot;
        PintarFavorito();

        // The fetch waits until the window is loaded, so the loading indicator is already on
        // screen while it runs.
        Loaded += async (_, _) => await CargarAsync();
    }

    private async System.Threading.Tasks.Task CargarAsync()
    {
        try
        {
            _serie = await Xtream.FichaSerieAsync(S, _item.Id);

            // When the fetch returns null, the window keeps the item data and disables play; the
            // finally block still hides the loading indicator.
            if (_serie is null)
            {
                Plot.Text = "No se pudo cargar la información de esta serie.";
                BotonPlay.IsEnabled = false;
                return;
            }

            if (_serie.Nombre.Length > 0)
            {
                TituloFicha.Text = _serie.Nombre;
                Title = _serie.Nombre;
            }
            // The ?? keeps the image already shown when Obtener returns null for the new source.
            if (_serie.Imagen.Length > 0) Poster.Source = Imagenes.Obtener(_serie.Imagen, 400) ?? Poster.Source;
            if (_serie.Fondo.Length > 0) Fondo.Source = Imagenes.Obtener(_serie.Fondo, 900) ?? Fondo.Source;

            // Si ahora hay fondo propio (que no sea el póster reaprovechado), quitamos el blurr y la opacidad añadidos.
            if (Fondo.Effect is not null && _serie.Fondo.Length > 0 && Fondo.Source != Poster.Source)
            {
                // The Fondo.Source != Poster.Source check leaves the blur in place when the
                // background still shows the same image as the poster.
                Fondo.Effect = null;
                Fondo.Opacity = 1;
            }

            // Empty parts are dropped before joining. For example, Anio "2019-05-01", Rating 8.46
            // and an empty genre give "2019  •  TMDB 8.5".
            Meta.Text = string.Join("  •  ", new[]
            {
                _serie.Anio.Length >= 4 ? _serie.Anio[..4] : _serie.Anio,
                _serie.Rating > 0 ? "TMDB " + _serie.Rating.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : "",
                _serie.Genero
            }.Where(x => x.Length > 0));

            if (_serie.Plot.Length > 0) Plot.Text = _serie.Plot;

            // The chips are rebuilt from scratch from the loaded series.
            Chips.Children.Clear();
            Chip("Temporadas", _serie.Temporadas.Count.ToString());
            Chip("Episodios", _serie.TotalEpisodios.ToString());
            if (_serie.Anio.Length >= 4) Chip("Año", _serie.Anio[..4]);
            if (_serie.Rating > 0)
            {
                Chip("Puntaje", "TMDB " + _serie.Rating.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
            }
            if (_serie.Trailer.Length > 0)
            {
                Chip("Trailer", "Disponible", acento: true);
                BotonTrailer.Visibility = Visibility.Visible;
            }

            Disponibles.Text = _serie.TotalEpisodios + " disponibles";
            PintarTemporadas();
        }
        finally
        {
            // This runs on success, on the null return and on an exception, so the loading
            // indicator never stays visible.
            Cargando.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Builds one rounded pill with a small label above a bold value; acento switches it to the
    /// highlighted colours used for the trailer chip.
    /// </summary>
    private void Chip(string etiqueta, string valor, bool acento = false)
    {
        var marco = new System.Windows.Controls.Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(12, 5, 12, 5),
            Margin = new Thickness(0, 0, 8, 8),
            BorderThickness = new Thickness(1),
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(acento ? "#33F5455C" : "#14FFFFFF")),
            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(acento ? "#FFFF9F8A" : "#30FFFFFF"))
        };
        var pila = new System.Windows.Controls.StackPanel();
        pila.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = etiqueta,
            FontSize = 11,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFD6D0E4"))
        });
        pila.Children.Add(new System.Windows.Controls.TextBlock { Text = valor, FontSize = 13, FontWeight = FontWeights.SemiBold });
        marco.Child = pila;
        Chips.Children.Add(marco);
    }

    /// <summary>Todos los episodios en orden de temporada.</summary>
    private List<Episodio> Todos => _serie is null
        ? new List<Episodio>()
        : _serie.Temporadas.OrderBy(k => k.Key == 0 ? int.MaxValue : k.Key).SelectMany(k => k.Value).ToList();

    private void PintarTemporadas()
    {
        Temporadas.Children.Clear();
        if (_serie is null || _serie.Temporadas.Count == 0)
        {
            BotonPlay.IsEnabled = false;
            return;
        }

        var numeros = _serie.Temporadas.Keys.OrderBy(k => k == 0 ? int.MaxValue : k).ToList();
        _temporada = numeros[0];
        // The saved season is used only if it still exists in the loaded series; otherwise the
        // first season in order opens.
        if (App.Historial.Series.TryGetValue(_item.Id, out var ultimo) && _serie.Temporadas.ContainsKey(ultimo.Temporada))
        {
            _temporada = ultimo.Temporada; // abre directo en la temporada donde se quedó
        }

        foreach (var numero in numeros)
        {
            // Tag carries the season number for the Checked handler. The shared GroupName keeps
            // exactly one season selected.
            var rb = new System.Windows.Controls.RadioButton
            {
                Content = numero == 0 ? "Sin número" : "Temporada " + numero,
                Style = (Style)FindResource("Pastilla"),
                GroupName = "t",
                Tag = numero,
                IsChecked = numero == _temporada,
                Margin = new Thickness(0, 0, 8, 0)
            };
            // IsChecked is set before this handler is attached, so the initial selection does not
            // fire it; that is why PintarEpisodios is called explicitly below.
            rb.Checked += (_, _) =>
            {
                _temporada = (int)rb.Tag;
                PintarEpisodios();
            };
            Temporadas.Children.Add(rb);
        }

        PintarEpisodios();
        // The featured episode is chosen across all seasons, not just the season being shown.
        PintarDestacado(CapituloParaSeguir());
    }

    private void PintarEpisodios()
    {
        // An unknown season key clears the list instead of showing stale rows.
        if (_serie is null || !_serie.Temporadas.TryGetValue(_temporada, out var eps))
        {
            Episodios.ItemsSource = null;
            return;
        }

        var h = App.Historial;
        h.Series.TryGetValue(_item.Id, out var ultimo);

        Episodios.ItemsSource = eps.Select(e =>
        {
            // The saved duration is preferred over the catalogue one. Progress appears only after
            // 10 seconds: pos 600 and dur 2400 give 0.25, while pos 8 gives 0.
            int pos = h.PosicionGuardada(e.Id);
            int dur = h.DuracionGuardada(e.Id);
            if (dur == 0) dur = e.DuracionSeg;
            return new FilaEpisodio
            {
                Episodio = e,
                Detalle = string.Join("  •  ", new[]
                {
                    e.DuracionSeg > 0 ? Historial.HMS(e.DuracionSeg) : "",
                    pos >= 10 ? "Te quedaste en " + Historial.HMS(pos) : ""
                }.Where(x => x.Length > 0)),
                Imagen = Imagenes.Obtener(e.Imagen.Length > 0 ? e.Imagen : _serie.Imagen, 300),
                Progreso = pos >= 10 && dur > 0 ? (double)pos / dur : 0,
                Visto = h.Visto(e.Id),
                EsContinuar = ultimo?.EpisodioId == e.Id && !h.Visto(e.Id)
            };
        }).ToList();
    }

    /// <summary>
    /// Updates the featured panel and the play button. A null episode hides the panel and disables
    /// play.
    /// </summary>
    private void PintarDestacado(Episodio? e)
    {
        _seleccionado = e;
        if (e is null)
        {
            Destacado.Visibility = Visibility.Collapsed;
            BotonPlay.IsEnabled = false;
            return;
        }
        Destacado.Visibility = Visibility.Visible;
        DestacadoTitulo.Text = e.Etiqueta;
        DestacadoPlot.Text = e.Plot;

        // An episode counts as "continue" only when it is the last one played for this series and
        // is not yet marked as seen.
        bool seguir = App.Historial.Series.TryGetValue(_item.Id, out var u) && u.EpisodioId == e.Id
                      && !App.Historial.Visto(e.Id);
        DestacadoContinuar.Visibility = seguir ? Visibility.Visible : Visibility.Collapsed;
        Destacado.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(seguir ? "#2ED2FFB8" : "#14FFFFFF"));
        Destacado.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(seguir ? "#55D2FFB8" : "#14FFFFFF"));
        // The label also says "continue" when at least 15 seconds are saved, which is a higher
        // threshold than the 10 seconds used for the row text.
        BotonPlay.Content = seguir || App.Historial.PosicionGuardada(e.Id) >= 15 ? "▶  Continuar episodio" : "▶  Reproducir episodio";
        BotonPlay.IsEnabled = true;
    }

    /// <summary>
    /// Episodio que corresponde reproducir ahora: el siguiente al último visto en orden real de capítulos,
    /// o el primero si nunca reprodujo nada.
    /// </summary>
    private Episodio? CapituloParaSeguir()
    {
        // Example with episodes A, B, C: if the last one played is B and it is seen, C is
        // returned. If B is unseen, B is returned. If C is last and seen, C is returned again.
        // With no history, or a history id not in the list, A is returned.
        var todos = Todos;
        if (todos.Count == 0) return null;

        if (App.Historial.Series.TryGetValue(_item.Id, out var u))
        {
            int i = todos.FindIndex(e => e.Id == u.EpisodioId);
            if (i >= 0)
            {
                if (App.Historial.Visto(todos[i].Id))
                {
                    return i + 1 < todos.Count ? todos[i + 1] : todos[i];
                }
                return todos[i];
            }
        }
        return todos[0];
    }

    /// <summary>Devuelve el episodio siguiente al indicado, o null si era el último de la serie.</summary>
    private Episodio? SiguienteDe(Episodio e)
    {
        var todos = Todos;
        int i = todos.FindIndex(x => x.Id == e.Id);
        return i >= 0 && i + 1 < todos.Count ? todos[i + 1] : null;
    }

    private Reproducible ReproducibleDe(Episodio e)
    {
        // The loaded series name is preferred, and the item's name is the fallback.
        string serie = _serie?.Nombre.Length > 0 ? _serie.Nombre : _item.Nombre;
        var r = new Reproducible(serie + " - " + e.Etiqueta,
            new List<string> { S.UrlEpisodio(e.Id, e.Extension) }, false,
            Reproductor.EntradaEpisodio(_item, e, serie, _serie?.Imagen ?? _item.Imagen), e.DuracionSeg);

        // Al terminar este episodio, reproduce el siguiente en el mismo reproductor (sin cerrar/abrir ventana).
        r.Siguiente = () =>
        {
            var sig = SiguienteDe(e);
            if (sig is null) return null;
            var rs = ReproducibleDe(sig);
            int posSig = App.Historial.PosicionGuardada(sig.Id);
            if (posSig >= 15) rs.Desde = posSig; // si la serie trae ya visto el siguiente, retoma donde quedó
            return rs;
        };
        return r;
    }

    private async System.Threading.Tasks.Task ReproducirAsync(Episodio e)
    {
        // Si eligió un capítulo anterior, limpia el progreso de los que siguen para que al terminarlo no se salte de largo.
        if (App.Historial.Series.TryGetValue(_item.Id, out var ultimo))
        {
            // Example: the last episode played is at index 5 and the user picks index 2; the saved
            // positions of index 3 through the end of the series are removed, not just those up to
            // 5. If the last episode is not found, idxUlt is -1 and nothing is removed.
            var todos = Todos;
            int idxSel = todos.FindIndex(x => x.Id == e.Id);
            int idxUlt = todos.FindIndex(x => x.Id == ultimo.EpisodioId);
            if (idxSel >= 0 && idxUlt > idxSel)
            {
                foreach (var pos in todos.Skip(idxSel + 1))
                {
                    App.Historial.Posiciones.Remove(pos.Id);
                }
            }
        }

        // The repaint happens after the player returns, so the rows and the featured episode
        // reflect the progress saved during playback.
        await Reproductor.AbrirAsync(this, ReproducibleDe(e));
        PintarEpisodios();
        PintarDestacado(CapituloParaSeguir());
    }

    private async void Play_Click(object sender, RoutedEventArgs e)
    {
        // _seleccionado is null whenever PintarDestacado disabled the button.
        if (_seleccionado is not null) await ReproducirAsync(_seleccionado);
    }

    private async void Episodio_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is FilaEpisodio fila)
        {
            await ReproducirAsync(fila.Episodio);
        }
    }

    private async void Episodio_KeyDown(object sender, KeyEventArgs e)
    {
        // Marking the key as handled keeps Enter or Space from also reaching other handlers.
        if (e.Key is Key.Enter or Key.Space && (sender as FrameworkElement)?.DataContext is FilaEpisodio fila)
        {
            e.Handled = true;
            await ReproducirAsync(fila.Episodio);
        }
    }

    private void Episodio_Hover(object sender, MouseEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is FilaEpisodio fila)
        {
            // Hovering only previews the text; _seleccionado stays the same, so the play button
            // still starts the featured episode.
            DestacadoTitulo.Text = fila.Etiqueta;
            DestacadoPlot.Text = fila.Plot;
        }
    }

    private void Trailer_Click(object sender, RoutedEventArgs e)
    {
        if (_serie?.Trailer.Length > 0)
        {
            // The trailer opens as a modal child of this window.
            new TrailerWindow(_serie.Trailer, TituloFicha.Text) { Owner = this }.ShowDialog();
        }
    }

    private void Favorito_Click(object sender, RoutedEventArgs e)
    {
        // The toggle is stored first, and then the button icon is redrawn from the new state.
        App.Prefs.AlternarFavorito(_item);
        PintarFavorito();
    }

    private void PintarFavorito()
    {
        // Picks one of two icon glyphs depending on whether the item is a favourite.
        BotonFavorito.Content = App.Prefs.EsFavorito(_item.Id, _item.Tipo) ? "\uE735" : "\uE734";
    }

    private void Cerrar_Click(object sender, RoutedEventArgs e) => Close();
    private void Ventana_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes the window, the same as the close button.
        if (e.Key == Key.Escape) Close();
    }

    private void Arrastrar(object sender, MouseButtonEventArgs e)
    {
        if ((e.OriginalSource is System.Windows.Controls.Border or System.Windows.Controls.TextBlock) && e.ButtonState == MouseButtonState.Pressed)
        {
            if (e.OriginalSource is FrameworkElement fe && fe.IsMouseDirectlyOver) return;
        }
    }
}
