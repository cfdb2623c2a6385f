/*
 * Shows the live TV scene: a list of categories, the channels of the chosen category filtered by
 * the search box, and a muted preview with a programme guide for the selected channel. Choosing a
 * category repaints the channel list, and that sets a channel selection. The channel selection
 * fills the preview panel, restarts a short timer that starts the video player, and loads the
 * guide from the catalog cache or from the server. `_visible`, set by AlMostrar and AlOcultar,
 * decides whether a player may be started. Opening a channel stops the preview and restarts it
 * once the player returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RalsaRex.Servicios;
using LibVLCSharp.Shared;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace RalsaRex.Escenas;

/// <summary>Categoría → fila de canales → previa en vivo con EPG al lado.</summary>
public sealed class FilaCanal
{
    public required Item Item { get; init; }
    /// <summary>
    /// Position in the painted list, counting from 1 (row i gets i + 1).
    /// </summary>
    public int Orden { get; init; }
    /// <summary>
    /// Requested through Imagenes.Obtener at size 96 on every read of the property.
    /// </summary>
    public BitmapImage? Logo => Imagenes.Obtener(Item.Imagen, 96);
}

public partial class TvEnVivo : UserControl, MainWindow.IEscena
{
    private readonly string? _categoriaInicial;

    /// <summary>
    /// Each keystroke restarts this timer, so the channel list is repainted only after typing
    /// pauses for 140 ms.
    /// </summary>
    private readonly DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(140) };
    /// <summary>
    /// Scrolling quickly through channels keeps restarting this timer, so a player is created only
    /// for the channel the selection rests on.
    /// </summary>
    private readonly DispatcherTimer _previaTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private List<Item> _lista = new();
    private MediaPlayer? _mp;
    private Media? _media;
    private Item? _previa;
    /// <summary>
    /// Belongs to the newest guide request. It is cancelled when another channel is selected or the
    /// scene is hidden.
    /// </summary>
    private CancellationTokenSource? _epgCts;
    /// <summary>
    /// Starts false, so no preview plays until AlMostrar runs.
    /// </summary>
    private bool _visible;

    public string Titulo => "TV EN VIVO";
    public string Ayuda => "↑↓ canal  •  Enter abrir  •  Doble clic abrir  •  F favorito  •  Esc regresar";

    public TvEnVivo(string? categoriaId = null)
    {
        InitializeComponent();
        _categoriaInicial = categoriaId;
        // Stopping first makes each timer fire once per pause instead of repeating.
        _debounce.Tick += (_, _) => { _debounce.Stop(); PintarCanales(); };
        _previaTimer.Tick += (_, _) => { _previaTimer.Stop(); ArrancarPrevia(); };
        // Setting the selected category raises Categorias_SelectionChanged, which paints the
        // channels.
        PintarCategorias();
    }

    // ------------------------------------------------------------------ Categorías

    private void PintarCategorias()
    {
        Catalogo c = App.Catalogo;
        Categorias.ItemsSource = c.CategoriasVivo;
        // An explicit category wins. Otherwise the most-viewed category is used when it has
        // entries, else the all-channels one. If that id is missing, the first category is used.
        string? id = _categoriaInicial ?? (c.MasVistos.Count > 0 ? Categoria.MasVistos : Categoria.Todos);
        Categoria? sel = c.CategoriasVivo.FirstOrDefault(x => x.Id == id) ?? c.CategoriasVivo.FirstOrDefault();
        if (sel is not null) { Categorias.SelectedItem = sel; Categorias.ScrollIntoView(sel); }
    }

    private void Categorias_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Categorias.SelectedItem is not Categoria cat) return;
        // Non-system categories need permission. On refusal the previous selection is restored,
        // which re-enters this handler with the old category. With no previous selection, the list
        // is left unpainted.
        if (!cat.EsSistema && MainWindow.Instancia?.PermitirCategoria(TipoItem.Canal, cat.Id) == false)
        {
            if (e.RemovedItems.Count > 0) Categorias.SelectedItem = e.RemovedItems[0];
            return;
        }
        TituloCanales.Text = cat.Id == Categoria.Todos ? "Todos Canales" : cat.Nombre;
        PintarCanales();
    }

    private void PintarCanales()
    {
        if (Categorias.SelectedItem is not Categoria cat) return;
        Catalogo c = App.Catalogo;
        string q = Busqueda.Text.Trim();
        // With search text the query runs inside the current category; without it the category is
        // filtered plainly.
        _lista = q.Length > 0 ? c.Buscar(TipoItem.Canal, q, cat.Id) : c.Filtrar(TipoItem.Canal, cat.Id);
        Canales.ItemsSource = _lista.Select((it, i) => new FilaCanal { Item = it, Orden = i + 1 }).ToList();
        SinCanales.Visibility = _lista.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        SinCanales.Text = cat.Id == Categoria.Favoritos ? "Sin canales favoritos. Pulsa F sobre un canal para guardarlo."
                        : q.Length > 0 ? $"Sin resultados para \"{q}\"." : "Esta categoría no tiene canales.";
        if (_lista.Count > 0)
            Canales.SelectedIndex = Math.Max(0, _lista.FindIndex(x => x.Id == _previa?.Id));
    }

    private void Busqueda_TextChanged(object sender, TextChangedEventArgs e)
    {
        _debounce.Stop();
        _debounce.Start();
    }

    // ------------------------------------------------------------------ Previa + EPG

    private void Canales_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // No row is selected when the list was emptied.
        if (Canales.SelectedItem is not FilaCanal fila) return;
        _previa = fila.Item;
        PreviaNombre.Text = fila.Item.Nombre;
        PreviaSub.Text = App.Catalogo.NombreCategoria(TipoItem.Canal, fila.Item.CategoriaId);
        LogoCanal.Source = Imagenes.Obtener(fila.Item.Imagen, 400);
        LogoCanal.Visibility = Visibility.Visible;        // se oculta cuando el vídeo empieza
        Canales.ScrollIntoView(fila);
        // Stop then Start restarts the 500 ms wait from zero.
        _previaTimer.Stop();
        _previaTimer.Start();
        // Not awaited; CargarEpgAsync cancels the previous guide load itself.
        _ = CargarEpgAsync(fila.Item);
    }

    private void ArrancarPrevia()
    {
        // Only one player exists at a time.
        PararPrevia();
        // The selection can change while the scene is hidden; no player is created then.
        if (_previa is null || !_visible) return;
        // Any failure while building the player leaves no preview, and the logo stays visible.
        try
        {
            _mp = new MediaPlayer(App.Vlc)
            {
                EnableHardwareDecoding = App.Prefs.Decodificador != "software",
                EnableMouseInput = false,
                EnableKeyInput = false,
            };
            // Player events are handed to the Dispatcher before the logo control is touched.
            _mp.Playing += (_, _) => Dispatcher.BeginInvoke(() => LogoCanal.Visibility = Visibility.Collapsed);
            _mp.EncounteredError += (_, _) => Dispatcher.BeginInvoke(() => LogoCanal.Visibility = Visibility.Visible);
            Video.MediaPlayer = _mp;
            // Uses the first URL returned for the channel in the preferred live format.
            _media = new Media(App.Vlc, new Uri(App.Sesion.UrlsCanal(_previa.Id, App.Prefs.FormatoDirecto)[0]));
            _media.AddOption(":network-caching=2000");
            _media.AddOption(":no-audio"); // la previa es vídeo mudo; el audio se abre en el reproductor
            _mp.Play(_media);
        }
        catch { /* sin previa */ }
    }

    private void PararPrevia()
    {
        if (_mp is not null)
        {
            // `_mp` is cleared and the view detached before stopping, so later calls do not reach
            // the old player.
            MediaPlayer old = _mp;
            _mp = null;
            Video.MediaPlayer = null;
            // Stop and Dispose run on a worker thread so the UI thread does not wait for the
            // stream to close; their errors are ignored.
            _ = Task.Run(() => { try { old.Stop(); old.Dispose(); } catch { } });
        }
        _media?.Dispose();
        _media = null;
    }

    private async Task CargarEpgAsync(Item canal)
    {
        _epgCts?.Cancel();
        // The local copy is what later checks use, because `_epgCts` may already hold a newer
        // request.
        CancellationTokenSource cts = _epgCts = new CancellationTokenSource();
        Epg.Children.Clear();
        EpgCargando.Visibility = Visibility.Collapsed;   // la carga cancelada no lo oculta
        Catalogo cat = App.Catalogo;
        // A cached guide skips the fetch and the loading indicator.
        if (!cat.Epg.TryGetValue(canal.Id, out List<ProgramaEpg>? programas))
        {
            EpgCargando.Visibility = Visibility.Visible;
            try
            {
                programas = await Xtream.EpgAsync(App.Sesion, canal.Id, cts.Token);
                // Cached per channel id until Recargar clears the cache.
                cat.Epg[canal.Id] = programas;
            }
            catch (OperationCanceledException) { return; }
            finally
            {
                // Only a load that was not cancelled hides the indicator.
                if (!cts.IsCancellationRequested) EpgCargando.Visibility = Visibility.Collapsed;
            }
            // Cancellation can arrive after the fetch finished without throwing; the newer channel
            // then owns the panel.
            if (cts.IsCancellationRequested) return;
        }
        long ahora = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Keeps programmes that have not ended yet, up to 8, in stored order. A show that ended
        // one minute ago is dropped; the one airing now stays.
        List<ProgramaEpg> visibles = programas.Where(p => p.FinMs > ahora).Take(8).ToList();
        // Reached when the guide is empty or every programme has ended.
        if (visibles.Count == 0)
        {
            Epg.Children.Add(new TextBlock
            { Text = "Sin guía disponible para este canal.", Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFCEE3D4")), FontSize = 13, TextWrapping = TextWrapping.Wrap });
            return;
        }
        foreach (ProgramaEpg p in visibles)
        {
            Border b = new()
            {
                CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 0, 0, 6), BorderThickness = new Thickness(1),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(p.Ahora ? "#AA2A7D58" : "#40272137")),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(p.Ahora ? "#AA46E89E" : "#2FFFFFFF")),
            };
            StackPanel sp = new();
            sp.Children.Add(new TextBlock
            {
                Text = p.Rango + (p.Ahora ? "  •  AHORA" : ""), FontSize = 11, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFBFF0D6"))
            });
            sp.Children.Add(new TextBlock
            {
                Text = p.Titulo, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = p.Descripcion.Length > 0 ? p.Descripcion : null
            });
            if (p.Ahora)
                sp.Children.Add(new ProgressBar { Value = p.Progreso * 100, Height = 4, Margin = new Thickness(0, 5, 0, 0) });
            b.Child = sp;
            Epg.Children.Add(b);
        }
    }

    // ------------------------------------------------------------------ Abrir / filtrar

    private async Task AbrirAsync()
    {
        if (_previa is null) return;
        // Copied because `_previa` may change while the player is open.
        Item canal = _previa;
        // The preview is stopped so the same stream is not played twice.
        PararPrevia();
        await Reproductor.AbrirCanalAsync(Window.GetWindow(this)!, canal, _lista);
        // After the player returns, the preview restarts after the usual delay, but only if the
        // scene is still shown.
        if (_visible) { _previaTimer.Stop(); _previaTimer.Start(); }
    }

    private async void Abrir_Click(object sender, RoutedEventArgs e) => await AbrirAsync();

    private async void Previa_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicks on a button inside the preview area are left to that button, so the channel is
        // not opened twice.
        if (e.OriginalSource is Button) return;
        await AbrirAsync();
    }

    private async void Canales_DobleClick(object sender, MouseButtonEventArgs e) => await AbrirAsync();

    private async void Canales_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Marked handled before the await so the list does not also act on Enter.
            e.Handled = true;
            await AbrirAsync();
        }
        else if (e.Key == Key.F && Canales.SelectedItem is FilaCanal fila)
        {
            App.Prefs.AlternarFavorito(fila.Item);
            e.Handled = true;
            // In the favorites view the list is repainted so the toggled channel appears or
            // disappears.
            if (Categorias.SelectedItem is Categoria { Id: Categoria.Favoritos }) PintarCanales();
        }
    }

    // ------------------------------------------------------------------ Ciclo de vida

    public void AlMostrar()
    {
        _visible = true;
        // Resumes the preview after the usual delay.
        if (_previa is not null) { _previaTimer.Stop(); _previaTimer.Start(); }
    }

    public void AlOcultar()
    {
        _visible = false;
        _previaTimer.Stop();
        PararPrevia();
        // Also abandons any guide load still running.
        _epgCts?.Cancel();
    }

    public void Recargar()
    {
        // Emptying the guide cache makes every channel fetch its guide again on selection.
        App.Catalogo.Epg.Clear();
        PintarCategorias();
    }
}
