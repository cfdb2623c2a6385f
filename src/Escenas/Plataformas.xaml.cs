/*
 * Shows a hub of provider chips and, once one is opened, a detail view of that provider's titles.
 * Each chip counts the catalogue's films and series that match the provider, leaving out titles
 * blocked by parental control. Opening a chip builds a bundle, picks a hero title and paints
 * either genre rows or a flat grid, depending on the checked toggle. _actual decides which view is
 * live; Escape, the back button and Recargar all branch on it. The hub repaints whenever the
 * catalogue raises Cambio.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using RalsaRex.Servicios;

namespace RalsaRex.Escenas;

/// <summary>
/// Escena Plataformas: por defecto muestra una pantalla de cadenas con el logo de cada
/// proveedor; al entrar se carga el bundle de la marca y se exploran sus títulos.
/// </summary>
public partial class Plataformas : UserControl, MainWindow.IEscena
{
    /// <summary>
    /// Provider whose detail is open; null means the hub is showing, which Titulo, EnDetalle,
    /// Recargar and the Escape handling rely on.
    /// </summary>
    private Plataforma? _actual;
    /// <summary>
    /// Rebuilt on every AbrirDetalle; PintarContenido reads only from this list, never from the
    /// catalogue.
    /// </summary>
    private List<Item> _bundle = new();
    private Item? _hero;
    private string _filtro = "todo";

    public string Titulo => _actual != null ? _actual.Nombre.ToUpperInvariant() : "PLATAFORMAS";
    public string Ayuda => "Clic abrir  •  Esc regresar";

    public Plataformas()
    {
        InitializeComponent();
        // BeginInvoke queues PintarHub on this control's dispatcher, so the repaint runs on the UI
        // thread whichever thread raises Cambio.
        App.Catalogo.Cambio += () => _ = Dispatcher.BeginInvoke(PintarHub);
        PintarHub();
    }

    // ---------------- Hub de chips ----------------

    private void PintarHub()
    {
        var cat = App.Catalogo;
        CargandoHub.Visibility = cat.VodListo ? Visibility.Collapsed : Visibility.Visible;
        // Lo bloqueado no cuenta, igual que en el detalle.
        var todos = cat.Peliculas.Concat(cat.Series).Where(i => !cat.Bloqueada(i.CategoriaId, i.Tipo)).ToList();

        // Until VodListo, every chip shows with Total 0; after loading, chips whose unblocked
        // count is zero are dropped.
        Streaming.ItemsSource = Servicios.Plataformas.Streaming
            .Select(p => new ChipPlataforma { Plataforma = p, Total = cat.VodListo ? todos.Count(p.Contiene) : 0 })
            .Where(c => !cat.VodListo || c.Total > 0).ToList();
        Categorias.ItemsSource = Servicios.Plataformas.Categorias
            .Select(p => new ChipPlataforma { Plataforma = p, Total = cat.VodListo ? todos.Count(p.Contiene) : 0 })
            .Where(c => !cat.VodListo || c.Total > 0).ToList();
    }

    private void Chip_Click(object sender, MouseButtonEventArgs e)
    {
        // Only elements whose DataContext is a ChipPlataforma open anything; other senders are
        // ignored.
        if (((FrameworkElement)sender).DataContext is ChipPlataforma c) AbrirDetalle(c.Plataforma);
    }

    private void Chip_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && ((FrameworkElement)sender).DataContext is ChipPlataforma c) { e.Handled = true; AbrirDetalle(c.Plataforma); }
    }

    // ---------------- Detalle de marca ----------------

    /// <summary>Contenido bloqueado por control parental no aparece aquí: es como si no existiera.</summary>
    private void AbrirDetalle(Plataforma p)
    {
        _actual = p;
        var cat = App.Catalogo;
        _bundle = cat.Peliculas.Concat(cat.Series)
            .Where(p.Contiene)
            .Where(i => !cat.Bloqueada(i.CategoriaId, i.Tipo))
            .ToList();

        Hub.Visibility = Visibility.Collapsed;
        Detalle.Visibility = Visibility.Visible;
        // Runs after _actual is set, so Titulo returns the uppercased provider name.
        MainWindow.Instancia?.ActualizarCabecera();

        // With a logo the name text is emptied; without one the image is hidden and the name shown
        // instead.
        DetalleLogo.Source = p.Logo.Length > 0 ? Imagenes.Obtener(p.Logo, 300) : null;
        DetalleLogo.Visibility = p.Logo.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        DetalleNombre.Text = p.Logo.Length > 0 ? "" : p.Nombre;
        // p.Color must be a string that ColorConverter accepts, such as a hex value or a named
        // colour.
        DetalleColor.Fill = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(p.Color));

        // Hero: el título mejor valorado del bundle.
        var pool = _bundle.Where(i => i.Rating < 10).ToList();
        // With an empty bundle the pool stays empty, every fallback below yields null and the hero
        // block is skipped.
        if (pool.Count == 0) pool = _bundle; // todos con 10/10: cualquiera vale
        // Preference: best-rated with a backdrop, then best-rated with a poster, then best-rated
        // overall; ratings 9.1 without backdrop and 8.0 with one pick the 8.0.
        _hero = pool.Where(i => i.Fondo.Length > 0).OrderByDescending(i => i.Rating).FirstOrDefault()
             ?? pool.Where(i => i.Imagen.Length > 0).OrderByDescending(i => i.Rating).FirstOrDefault()
             ?? pool.OrderByDescending(i => i.Rating).FirstOrDefault();
        if (_hero != null)
        {
            if (_hero.Fondo.Length > 0)
            {
                DetalleFondo.Source = Imagenes.Obtener(_hero.Fondo, 1200);
                // Effect and Opacity are reset because the same image element is reused across
                // providers and may still carry the blur from a previous one.
                DetalleFondo.Effect = null;
                DetalleFondo.Opacity = 1;
            }
            else
            {
                // Without a backdrop the poster is used at a smaller size, blurred and dimmed so
                // it reads as a background.
                DetalleFondo.Source = _hero.Imagen.Length > 0 ? Imagenes.Obtener(_hero.Imagen, 600) : null;
                DetalleFondo.Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 26 };
                DetalleFondo.Opacity = 0.7;
            }
            HeroTitulo.Text = _hero.Nombre;
            // Takes the first four characters, so "2019-05-01" shows "2019"; shorter values show
            // nothing.
            HeroAnio.Text = _hero.Anio.Length >= 4 ? _hero.Anio[..4] : "";
            // Invariant culture keeps a dot as the separator; 8.46 shows "★ 8.5", and a rating of
            // 0 hides the label.
            HeroRating.Text = _hero.Rating > 0 ? $"★ {_hero.Rating.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}" : "";
            HeroTipo.Text = _hero.Tipo == TipoItem.Pelicula ? "Película" : "Serie";
        }

        // Checked fires only when FTodo changes to true, so the explicit reset and repaint cover
        // the case where it was already checked.
        FTodo.IsChecked = true;
        _filtro = "todo";
        PintarContenido();
    }

    private void Filtro_Checked(object sender, RoutedEventArgs e)
    {
        var clicado = (ToggleButton)sender;
        if (FNuevas == null || Carriles == null) return; // InitializeComponent aún no acabó
        // Unchecking the others by hand makes the group exclusive; unchecking never raises
        // Checked, so this does not recurse.
        foreach (var b in new[] { FTodo, FPelis, FSeries, FMejor, FNuevas })
            if (!ReferenceEquals(b, clicado)) b.IsChecked = false;
        // Each toggle's Tag must be a string, because it becomes the filter key.
        _filtro = (string)clicado.Tag;
        if (_actual != null) PintarContenido();
    }

    /// <summary>
    /// Dos modos: sin filtro (chip "Todos") carriles Netflix-style por género; con un filtro
    /// concreto, rejilla plana.
    /// </summary>
    private void PintarContenido()
    {
        // Cleared in both modes, so switching to the grid leaves no stale rows behind.
        Carriles.Children.Clear();
        if (_filtro == "todo")
        {
            RejillaFiltro.Visibility = Visibility.Collapsed;
            Carriles.Visibility = Visibility.Visible;
            Resultados.Text = $"{_bundle.Count} títulos";
            // 1º carril: lo mejor valorado (rating < 10, ya filtrados los 10/10 artificiales).
            Carril("Principales", _bundle.Where(i => i.Rating >= 7 && i.Rating < 10 && i.Imagen.Length > 0)
                .OrderByDescending(i => i.Rating).Take(24), 4);
            // With current year Y, Estrenos keeps years Y-2 through Y+1; non-numeric years are
            // skipped, and the row needs at least 4 titles.
            var anioA = DateTime.Now.Year;
            Carril("Series", _bundle.Where(i => i.Tipo == TipoItem.Serie).OrderByDescending(i => i.Anadido));
            Carril("Películas", _bundle.Where(i => i.Tipo == TipoItem.Pelicula).OrderByDescending(i => i.Anadido));
            Carril("Estrenos", _bundle.Where(i => int.TryParse(i.Anio.Length >= 4 ? i.Anio[..4] : "", out var a)
                && a >= anioA - 2 && a <= anioA + 1).OrderByDescending(i => i.Anio), 4);
            // Carriles de género. El campo del feed trae etiquetas sueltas:
            // se parten por coma/barra y se agrupan por género.
            var porGenero = _bundle
                .SelectMany(i => i.Genero.Split(',', '/').Select(g => g.Trim())
                    .Where(g => g.Length > 0).Select(g => (Genero: g, I: i)))
                .GroupBy(x => x.Genero)
                .ToDictionary(g => g.Key, g => g.Select(x => x.I).Distinct().ToList());
            string[] orden = { "Comedia", "Drama", "Acción", "Aventura", "Ciencia ficción",
                "Animación", "Terror", "Romance", "Misterio", "Familia", "Crimen", "Documental",
                "Fantasía", "Suspense" };
            // Listed genres come first in this order and need 6 titles; any other genre follows
            // alphabetically and needs 8. Each row is capped at 30.
            foreach (var gen in orden)
                if (porGenero.TryGetValue(gen, out var lista) && lista.Count >= 6)
                    Carril(gen, lista.Take(30));
            foreach (var gen in porGenero.Keys.Except(orden).OrderBy(x => x))
                if (porGenero[gen].Count >= 8) Carril(gen, porGenero[gen].Take(30));
            return;
        }
        Carriles.Visibility = Visibility.Collapsed;
        RejillaFiltro.Visibility = Visibility.Visible;
        // "mejor" drops unrated items; "nuevas" compares Anio as text, then Anadido.
        IEnumerable<Item> filtrado = _filtro switch
        {
            "pelis" => _bundle.Where(i => i.Tipo == TipoItem.Pelicula),
            "series" => _bundle.Where(i => i.Tipo == TipoItem.Serie),
            "mejor" => _bundle.Where(i => i.Rating > 0).OrderByDescending(i => i.Rating),
            "nuevas" => _bundle.OrderByDescending(i => i.Anio).ThenByDescending(i => i.Anadido),
            _ => _bundle,
        };
        // The grid is capped at 120, and Resultados reports the shown count, not the bundle size.
        var res = filtrado.Take(120).ToList();
        RejillaFiltro.ItemsSource = res.Select(i => new PosterCarril { Item = i }).ToList();
        Resultados.Text = $"{res.Count} resultados";
    }

    /// <summary>Añade un carril horizontal con título; si no llega al mínimo de títulos no se pinta.</summary>
    private void Carril(string titulo, IEnumerable<Item> items, int minimo = 1)
    {
        // Every row is capped at 40 whatever the caller passes, and minimo is checked after that
        // cap.
        var lista = items.Take(40).ToList();
        if (lista.Count < minimo) return;
        Carriles.Children.Add(new TextBlock
        {
            Text = titulo,
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(6, 8, 0, 8),
        });
        // FindResource throws if the PosterCarril or FilaCarril resource is missing.
        var lb = new ListBox
        {
            ItemTemplate = (DataTemplate)FindResource("PosterCarril"),
            ItemsSource = lista.Select(i => new PosterCarril { Item = i }).ToList(),
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Margin = new Thickness(6, 0, 0, 12),
            Padding = new Thickness(0),
            ItemContainerStyle = (Style)FindResource("FilaCarril"),
            Focusable = false,
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(lb, ScrollBarVisibility.Auto);
        ScrollViewer.SetVerticalScrollBarVisibility(lb, ScrollBarVisibility.Disabled);
        // Content scrolling plus a recycling horizontal VirtualizingStackPanel keeps long rows
        // from building every poster, and offsets are counted in items.
        ScrollViewer.SetCanContentScroll(lb, true);
        VirtualizingPanel.SetIsVirtualizing(lb, true);
        VirtualizingPanel.SetVirtualizationMode(lb, VirtualizationMode.Recycling);
        var panel = new FrameworkElementFactory(typeof(VirtualizingStackPanel));
        panel.SetValue(VirtualizingStackPanel.OrientationProperty, Orientation.Horizontal);
        lb.ItemsPanel = new ItemsPanelTemplate(panel);
        // La rueda del ratón desplaza el carril en horizontal.
        lb.PreviewMouseWheel += (s, e) =>
        {
            if (e.Delta == 0) return;
            // The inner ScrollViewer exists only once the template is applied; before that the
            // wheel event passes on.
            var sv = BuscarScroll(lb);
            if (sv == null) return;
            // Offsets are in items, so one wheel notch down (negative Delta) moves the row two
            // posters to the right.
            sv.ScrollToHorizontalOffset(sv.HorizontalOffset - Math.Sign(e.Delta) * 2);
            e.Handled = true;
        };
        Carriles.Children.Add(lb);
    }

    /// <summary>Busca el ScrollViewer interno de un ListBox ya materializado.</summary>
    private static ScrollViewer? BuscarScroll(DependencyObject d)
    {
        // Depth-first search in child order that returns the first ScrollViewer found.
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(d); i++)
        {
            var c = System.Windows.Media.VisualTreeHelper.GetChild(d, i);
            if (c is ScrollViewer sv) return sv;
            if (BuscarScroll(c) is ScrollViewer sv2) return sv2;
        }
        return null;
    }

    private void Poster_Click(object sender, MouseButtonEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is PosterCarril c)
            Reproductor.AbrirFicha(Window.GetWindow(this), c.Item);
    }

    private void Poster_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && ((FrameworkElement)sender).DataContext is PosterCarril c)
        { e.Handled = true; Reproductor.AbrirFicha(Window.GetWindow(this), c.Item); }
    }

    private void HeroVer_Click(object sender, RoutedEventArgs e)
    {
        // _hero is null when the bundle was empty, and the button then does nothing.
        if (_hero != null) Reproductor.AbrirFicha(Window.GetWindow(this), _hero);
    }

    private void VolverHub_Click(object sender, RoutedEventArgs e) => VolverAlHub();

    public bool EnDetalle => _actual != null;

    /// <summary>
    /// Clears _actual before the header refresh so Titulo falls back to "PLATAFORMAS"; the hub
    /// repaint picks up catalogue changes made while in detail.
    /// </summary>
    public void VolverAlHub()
    {
        _actual = null;
        Detalle.Visibility = Visibility.Collapsed;
        Hub.Visibility = Visibility.Visible;
        MainWindow.Instancia?.ActualizarCabecera();
        PintarHub();
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        // The preview event catches Escape before child elements; in the hub, Escape is left
        // unhandled.
        if (e.Key == Key.Escape && _actual != null) { VolverAlHub(); e.Handled = true; }
    }

    public void AlMostrar() { }
    public void AlOcultar() { }
    public void Recargar() { if (_actual != null) AbrirDetalle(_actual); else PintarHub(); }
}
