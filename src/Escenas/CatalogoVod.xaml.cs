/*
 * Shows the catalogue of movies or series as a paged grid of cards, with a category drawer, a
 * delayed search box and a side panel for the selected title. Choosing a category or pausing while
 * typing runs PintarRejilla. It turns the whole result into cards and adds them to the grid 200 at
 * a time through MostrarMas_Click. A first click or Enter arms a title: ArmarAsync fills the panel
 * and fetches its details. A second click or Enter opens it through AbrirAsync. AbrirAsync,
 * favourite and history actions then call Refrescar, which rebuilds the cards and keeps how many
 * were shown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalsaRex.Servicios;

namespace RalsaRex.Escenas
{
    /// <summary>Catálogo de películas o series con ficha visual y filtros guardados.</summary>
    public partial class CatalogoVod : UserControl, MainWindow.IEscena
    {
        /// <summary>
        /// Fixed at construction; it picks which half of the catalogue is read and the labels on
        /// the title, search hint and panel buttons.
        /// </summary>
        private readonly TipoItem _tipo;
        /// <summary>
        /// Category to select on the first paint, if it exists in the list.
        /// </summary>
        private readonly string? _categoriaInicial;

        public string Titulo => _tipo == TipoItem.Pelicula ? "PELÍCULAS" : "SERIES";
        public string Ayuda => "Clic ficha  •  Doble clic o Enter abrir  •  M categorías  •  F favorito  •  Esc regresar";

        /// <summary>
        /// Cards for the current query. Only the first _mostradas of them are in the grid, and
        /// _mostradas never exceeds _todas.Count.
        /// </summary>
        private List<TarjetaVod> _todas = new();
        private int _mostradas;
        /// <summary>
        /// Page size for the grid. For example, 450 results appear as 200, then 400, then 450.
        /// </summary>
        private const int Pagina = 200;
        /// <summary>
        /// Each keystroke restarts this timer, so the grid is rebuilt once per 140 ms pause in
        /// typing.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(140) };
        /// <summary>
        /// Title whose data is in the side panel; it is null once the panel is closed.
        /// </summary>
        private Item? _armada;
        /// <summary>
        /// Movie details fetched for _armada; null while loading, for series, or if the fetch
        /// returned nothing.
        /// </summary>
        private FichaPelicula? _peli;

        public CatalogoVod(TipoItem tipo, string? categoriaId = null)
        {
            InitializeComponent();
            _tipo = tipo;
            _categoriaInicial = categoriaId;
            Busqueda.Tag = tipo == TipoItem.Pelicula
                ? "🔍  Buscar películas, género o año"
                : "🔍  Buscar series, género o año";
            // Stopping inside Tick makes the timer fire once per pause instead of repeating.
            _debounce.Tick += (_, _) => { _debounce.Stop(); PintarRejilla(); };
            App.Catalogo.Cambio += Catalogo_Cambio;
            PintarCategorias();
        }

        // ---------- categorías ----------
        private void Catalogo_Cambio()
        {
            // The catalogue event may come from another thread, so the work is marshalled to the
            // UI dispatcher.
            Dispatcher.BeginInvoke(() =>
            {
                // Categories are repainted only while the list has at most two entries, so later
                // changes do not reset a selection the user already made.
                if (Categorias.Items.Count <= 2) PintarCategorias();
            });
        }

        private bool _cajonAbierto = true;

        private void PintarCategorias()
        {
            var cat = App.Catalogo;
            var cats = cat.Categorias(_tipo);
            // While the catalogue is still loading, the spinner and message stay. With no
            // categories yet, it returns and waits for the next Catalogo_Cambio.
            if (!cat.VodListo)
            {
                Cargando.Visibility = Visibility.Visible;
                Mensaje.Text = "Cargando catálogo…";
                Mensaje.Visibility = Visibility.Visible;
                if (cats.Count == 0) return;
            }
            Categorias.ItemsSource = cats;
            // Preference order: the requested category, then the first non-system category that is
            // not blocked, then any first entry. Setting SelectedItem raises SelectionChanged,
            // which paints the grid.
            var elegida = cats.FirstOrDefault(c => c.Id == _categoriaInicial)
                          ?? cats.FirstOrDefault(c => !c.EsSistema && !cat.Bloqueada(c.Id, _tipo))
                          ?? cats.FirstOrDefault();
            if (elegida != null)
            {
                Categorias.SelectedItem = elegida;
                Categorias.ScrollIntoView(elegida);
            }
        }

        private void Categorias_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Categorias.SelectedItem is not Categoria c) return;
            // A false answer from PermitirCategoria refuses the category. Reselecting the previous
            // item runs this handler again for that item.
            if (!c.EsSistema && MainWindow.Instancia?.PermitirCategoria(_tipo, c.Id) == false)
            {
                if (e.RemovedItems.Count > 0) Categorias.SelectedItem = e.RemovedItems[0];
                return;
            }
            PintarRejilla();
        }

        // ---------- búsqueda y rejilla ----------
        private void Busqueda_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Las películas son decenas de miles: se filtra solo con timer, al terminar de escribir.
            _debounce.Stop();
            _debounce.Start();
        }

        private void PintarRejilla()
        {
            var cat = App.Catalogo;
            Cargando.Visibility = cat.VodListo ? Visibility.Collapsed : Visibility.Visible;

            // A non-empty search overrides the selected category and searches the whole type.
            var q = Busqueda.Text.Trim();
            List<Item> lista;
            if (q.Length > 0)
                lista = cat.Buscar(_tipo, q);
            else if (Categorias.SelectedItem is Categoria c)
                lista = cat.Filtrar(_tipo, c.Id);
            else
                lista = new List<Item>();

            // Cards are built for every result up front; only adding them to the grid is paged.
            _todas = lista.Select(Tarjetear).ToList();
            _mostradas = 0;
            // A new empty collection is needed because MostrarMas_Click appends only to the
            // current ItemsSource.
            Rejilla.ItemsSource = new ObservableCollection<TarjetaVod>();
            Desplazador.ScrollToTop();
            Contador.Text = _todas.Count > 0 ? _todas.Count + " títulos" : "";

            if (_todas.Count == 0)
            {
                // Messages: no search results, an empty favourites category, any other empty
                // category, or still loading.
                Mensaje.Text = cat.VodListo
                    ? (q.Length > 0 ? $"No hay resultados para \"{q}\"." :
                       (Categorias.SelectedItem as Categoria)?.Id == Categoria.Favoritos ? "Sin favoritos. Pulsa F sobre un título para guardarlo." : "Nada por aquí.")
                    : "Buscando en todas las categorías…";
                Mensaje.Visibility = Visibility.Visible;
                MostrarMas.Visibility = Visibility.Collapsed;
            }
            else
            {
                Mensaje.Visibility = Visibility.Collapsed;
                // Reuses the button handler to add the first page.
                MostrarMas_Click(this, new RoutedEventArgs());   // primera página
            }
        }

        private TarjetaVod Tarjetear(Item it)
        {
            var h = App.Historial;
            // Saved position is read only for movies, so series cards always get progress 0.
            // Example: 1800 s of 3600 s gives 0.5.
            var pos = it.Tipo == TipoItem.Pelicula ? h.PosicionGuardada(it.Id) : 0;
            var dur = h.DuracionGuardada(it.Id);
            return new TarjetaVod
            {
                Item = it,
                Progreso = pos > 0 && dur > 0 ? (double)pos / dur : 0,
                Visto = it.Tipo == TipoItem.Pelicula && h.Visto(it.Id),
                Favorito = App.Prefs.EsFavorito(it.Id, it.Tipo)
            };
        }

        private void MostrarMas_Click(object sender, RoutedEventArgs e)
        {
            // Appends only when the grid holds an ObservableCollection, as PintarRejilla and
            // Refrescar set it.
            if (Rejilla.ItemsSource is not ObservableCollection<TarjetaVod> col) return;
            foreach (var t in _todas.Skip(_mostradas).Take(Pagina)) col.Add(t);
            // Clamped to the total. With 450 cards and 400 shown, Min(450, 600) gives 450 and the
            // button is hidden.
            _mostradas = Math.Min(_todas.Count, _mostradas + Pagina);
            MostrarMas.Visibility = _mostradas < _todas.Count ? Visibility.Visible : Visibility.Collapsed;
            MostrarMas.Content = $"Mostrar más ({_todas.Count - _mostradas} restantes)";
        }

        /// <summary>Releer favoritos e historial recordando cuántas se mostraban.</summary>
        private void Refrescar()
        {
            // Re-reads favourites and progress for the same items, then refills at least one page
            // and at least as many cards as before. For example, n = 400 takes two calls.
            var n = _mostradas;
            var lista = _todas.Select(t => t.Item).ToList();
            _todas = lista.Select(Tarjetear).ToList();
            _mostradas = 0;
            Rejilla.ItemsSource = new ObservableCollection<TarjetaVod>();
            while (_mostradas < Math.Max(n, Pagina) && _mostradas < _todas.Count)
                MostrarMas_Click(this, new RoutedEventArgs());
        }

        // ---------- ficha: clic arma (muestra los datos); doble clic reproduce ----------
        private async void Tarjeta_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not TarjetaVod t) return;
            // The second click on the armed title opens it only while the panel is visible;
            // otherwise the title is armed again.
            if (_armada?.Id == t.Item.Id && ColFicha.Width.Value > 0) { await AbrirAsync(t.Item); return; }
            await ArmarAsync(t.Item);
        }

        private async Task ArmarAsync(Item it)
        {
            // Clears earlier details so AbrirAsync cannot use another title's data.
            _armada = it; _peli = null;
            ColFicha.Width = new GridLength(380);
            FichaTitulo.Text = it.Nombre;
            FichaMeta.Text = it.LineaTarjeta;
            FichaPlot.Text = it.Plot;
            FichaPoster.Source = Imagenes.Obtener(it.Imagen, 300);
            // An empty backdrop clears the image left by the previous title.
            FichaFondo.Source = it.Fondo.Length > 0 ? Imagenes.Obtener(it.Fondo, 800) : null;
            FichaPlay.Content = _tipo == TipoItem.Pelicula ? "▶  Reproducir" : "Episodios";
            FichaDetalle.Content = _tipo == TipoItem.Pelicula ? "Detalles" : "Ficha completa";

            if (_tipo == TipoItem.Pelicula)
            {
                // Si hay progreso guardado, el botón lo ofrece explícito.
                var pos = App.Historial.PosicionGuardada(it.Id);
                // 15 seconds or more of saved progress turns the button into a resume offer.
                if (pos >= 15) FichaPlay.Content = $"▶  Continuar {Historial.HMS(pos)}";
                var pelicula = await Xtream.FichaPeliculaAsync(App.Sesion, it.Id);
                // The user may arm another title during the await, so results apply only if the
                // same ID is still armed.
                if (_armada?.Id == it.Id) _peli = pelicula;
                if (pelicula != null && _armada?.Id == it.Id)
                {
                    if (pelicula.Plot.Length > 0) FichaPlot.Text = pelicula.Plot;
                    // Joins the non-empty parts. The year is cut to four characters ("2019-05-01"
                    // gives "2019") and the rating uses an invariant decimal point, as in "7.4".
                    FichaMeta.Text = string.Join("  •  ", new[]
                    {
                        pelicula.Anio.Length >= 4 ? pelicula.Anio[..4] : pelicula.Anio,
                        pelicula.Rating > 0 ? "TMDB " + pelicula.Rating.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : "",
                        pelicula.Genero,
                        pelicula.DuracionSeg > 0 ? Historial.HMS(pelicula.DuracionSeg) : ""
                    }.Where(x => x.Length > 0));
                    if (pelicula.Fondo.Length > 0) FichaFondo.Source = Imagenes.Obtener(pelicula.Fondo, 800);
                }
            }
            else
            {
                var serie = await Xtream.FichaSerieAsync(App.Sesion, it.Id);
                if (serie != null && _armada?.Id == it.Id)
                {
                    if (serie.Plot.Length > 0) FichaPlot.Text = serie.Plot;
                    // The season count is never empty, so it always appears, for example "1
                    // temporada" or "3 temporadas".
                    FichaMeta.Text = string.Join("  •  ", new[]
                    {
                        serie.Anio.Length >= 4 ? serie.Anio[..4] : serie.Anio,
                        serie.Rating > 0 ? "TMDB " + serie.Rating.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : "",
                        serie.Genero,
                        serie.Temporadas.Count + (serie.Temporadas.Count == 1 ? " temporada" : " temporadas")
                    }.Where(x => x.Length > 0));
                    if (serie.Fondo.Length > 0) FichaFondo.Source = Imagenes.Obtener(serie.Fondo, 800);
                }
            }
        }

        private async Task AbrirAsync(Item it)
        {
            var owner = Window.GetWindow(this);
            // Opening is checked against the title's own category, not the one selected in the
            // drawer.
            if (MainWindow.Instancia?.PermitirCategoria(_tipo, it.CategoriaId) == false) return;
            if (_tipo == TipoItem.Pelicula)
            {
                // The details' file extension wins when present; otherwise the item's own
                // extension is used.
                var peli = _armada?.Id == it.Id ? _peli : null;   // la ficha cargada es la de la armada
                var ext = peli?.Extension is { Length: > 0 } x ? x : it.Extension;
                await Reproductor.AbrirAsync(owner,
                    new Reproducible(it.Nombre, new List<string> { App.Sesion.UrlPelicula(it.Id, ext) },
                        false, Reproductor.EntradaPelicula(it, ext), peli?.DuracionSeg ?? 0));
            }
            else
            {
                // Modal; execution resumes only after the series window closes.
                new DetalleSerieWindow(it) { Owner = owner }.ShowDialog();
            }
            // After playback or the dialog, the cards are refreshed and the armed title is
            // rebuilt, so the resume label shows the new position.
            Refrescar();
            if (_armada != null) await ArmarAsync(_armada);
        }

        private async void FichaPlay_Click(object sender, RoutedEventArgs e)
        { if (_armada != null) await AbrirAsync(_armada); }

        private void FichaDetalle_Click(object sender, RoutedEventArgs e)
        {
            if (_armada != null)
            {
                // Refresh after the detail view, since favourites or history may have changed
                // there.
                Reproductor.AbrirFicha(Window.GetWindow(this)!, _armada);
                Refrescar();
            }
        }
        private void CerrarFicha_Click(object sender, RoutedEventArgs e)
        { ColFicha.Width = new GridLength(0); _armada = null; }

        private async void Tarjeta_KeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not TarjetaVod t) return;
            // Enter toggles arm and open like a click but ignores whether the panel is visible.
            if (e.Key == Key.Enter) { e.Handled = true; if (_armada?.Id == t.Item.Id) await AbrirAsync(t.Item); else await ArmarAsync(t.Item); }
            else if (e.Key == Key.F) { App.Prefs.AlternarFavorito(t.Item); Refrescar(); e.Handled = true; }
        }

        private void Tarjeta_ClickDerecho(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not TarjetaVod t) return;
            var menu = new ContextMenu();
            var reproducir = new MenuItem { Header = _tipo == TipoItem.Pelicula ? "Reproducir" : "Ver episodios" };
            reproducir.Click += async (_, _) => await AbrirAsync(t.Item);
            menu.Items.Add(reproducir);
            var ficha = new MenuItem { Header = "Ficha completa" };
            ficha.Click += (_, _) => { Reproductor.AbrirFicha(Window.GetWindow(this)!, t.Item); Refrescar(); };
            menu.Items.Add(ficha);
            var fav = new MenuItem { Header = App.Prefs.EsFavorito(t.Item.Id, t.Item.Tipo) ? "Quitar de favoritos" : "Añadir a favoritos" };
            fav.Click += (_, _) => { App.Prefs.AlternarFavorito(t.Item); Refrescar(); };
            menu.Items.Add(fav);
            // The history entry is offered only when there is saved progress or the title is
            // marked watched.
            if (App.Historial.PosicionGuardada(t.Item.Id) > 0 || App.Historial.Visto(t.Item.Id))
            {
                var q = new MenuItem { Header = "Quitar del historial" };
                q.Click += (_, _) => { App.Historial.Borrar(t.Item.Id); Refrescar(); };
                menu.Items.Add(q);
            }
            // The menu is built per right-click and opened directly, without being attached to the
            // card.
            menu.IsOpen = true;
        }
        private void Cajon_Click(object sender, RoutedEventArgs e) => AlternarCajon();

        private void AlternarCajon()
        {
            _cajonAbierto = !_cajonAbierto;
            ColCategorias.Width = new GridLength(_cajonAbierto ? 290 : 0);
            // Hiding the drawer keeps its controls out of keyboard focus while the column is zero
            // wide.
            Cajon.Visibility = _cajonAbierto ? Visibility.Visible : Visibility.Collapsed; // libera sus controles del foco
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // The preview event arrives before child controls see the key. Skipping TextBox
            // sources keeps M typeable in the search box.
            base.OnPreviewKeyDown(e);
            // M también actúa desde la rejilla, no solo dentro del cajón de categorías.
            if (e.Key == Key.M && e.OriginalSource is not TextBox)
            {
                AlternarCajon();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Showing the scene again refreshes cards for progress or favourites changed elsewhere.
        /// Recargar instead re-runs the whole query.
        /// </summary>
        public void AlMostrar() => Refrescar();
        public void AlOcultar() { }
        public void Recargar() => PintarRejilla();
    }
}
