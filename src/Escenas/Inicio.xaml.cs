/*
 * Runs a home screen that shows the clock and date, a muted live preview of one channel through
 * LibVLC, a rotating spotlight of featured items, a cycling strip of three streaming-platform
 * logos, and navigation tiles that call into MainWindow. AlMostrar and AlOcultar start and stop
 * every timer and the preview, and `_visible` records which of the two ran last. The spotlight
 * replaces the logo circles after 10 seconds with no key press or mouse movement, and it stays up
 * until the screen is shown again. A preview player is stopped and disposed on a thread-pool task
 * whenever it is replaced or the screen hides. Two small binding classes derive brushes, colours
 * and visibilities for platform chips and posters from the object they wrap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Globalization;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RalsaRex.Servicios;
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace RalsaRex.Escenas
{
    public partial class Inicio : UserControl, MainWindow.IEscena
    {
        public string Titulo => "";
        public string Ayuda => "";

        private readonly DispatcherTimer _reloj = new() { Interval = TimeSpan.FromSeconds(1) };

        /// <summary>
        /// Fires once after 10 seconds without a key press or mouse movement, then stops itself.
        /// The preview input overrides restart it only while the spotlight is hidden.
        /// </summary>
        private readonly DispatcherTimer _inactividad = new() { Interval = TimeSpan.FromSeconds(10) };

        /// <summary>
        /// Advances the spotlight by one item every 5 seconds. Manual navigation stops and restarts
        /// it, so the new item gets a full interval.
        /// </summary>
        private readonly DispatcherTimer _rotar = new() { Interval = TimeSpan.FromSeconds(5) };

        private readonly DispatcherTimer _logos = new() { Interval = TimeSpan.FromMilliseconds(1600) };
        private List<Catalogo.Destacado> _destacados = new();
        private int _indice;

        /// <summary>
        /// Start offset into the list of platforms that have a logo. It advances by one on each
        /// repaint, so the three visible logos slide along one position at a time.
        /// </summary>
        private int _logoDesde;
        /// <summary>
        /// The current preview player and media. VistaPrevia creates both and PararPrevia releases
        /// both, so at most one preview is alive at a time.
        /// </summary>
        private MediaPlayer? _mp;
        private Media? _media;
        private Item? _canalPrevia;
        /// <summary>
        /// True between AlMostrar and AlOcultar. It is checked after awaited playback returns, so
        /// the preview is not restarted on a screen that has been hidden meanwhile.
        /// </summary>
        private bool _visible;

        public Inicio()
        {
            InitializeComponent();
            NombreApp.Text = Config.Actual.Titulo;
            // Only a config logo beginning with "http" is fetched. Otherwise the images keep
            // whatever the markup assigns.
            if (Config.Actual.Logo.StartsWith("http"))
            {
                var logo = Imagenes.Obtener(Config.Actual.Logo, 400);
                if (logo != null)
                {
                    LogoHero.ImageSource = logo;
                    LogoPequeno.Source = logo;
                }
            }

            _reloj.Tick += (_, _) => Hora();
            _inactividad.Tick += (_, _) =>
            {
                _inactividad.Stop();
                MostrarDestacados();
            };
            _rotar.Tick += (_, _) => Saltar(1);
            _logos.Tick += (_, _) => PintarLogosPlataformas();
            Hora();
            PintarLogosPlataformas();
            App.Catalogo.Cambio += Catalogo_Cambio;
            Loaded += (_, _) =>
            {
                // Gives keyboard navigation a starting point by focusing the first tile button
                // once the control is loaded.
                Baldosas.Children.OfType<Button>().FirstOrDefault()?.Focus();
            };
        }

        private void Catalogo_Cambio()
        {
            // The handler touches UI elements, so it runs through the dispatcher. It refreshes the
            // spotlight only while this screen is visible and the spotlight is already showing.
            Dispatcher.BeginInvoke(() =>
            {
                if (_visible && Spotlight.Visibility == Visibility.Visible)
                {
                    MostrarDestacados();
                }
            });
        }

        public void AlMostrar()
        {
            _visible = true;
            _reloj.Start();
            _logos.Start();
            // Every show starts in the logo state. The idle timer is stopped and then started so
            // the 10-second count begins now rather than continuing a previous count.
            Spotlight.Visibility = Visibility.Collapsed;
            LogoCirculo.Visibility = Visibility.Visible;
            LogoHeroCirculo.Visibility = Visibility.Visible;
            _rotar.Stop();
            _inactividad.Stop();
            _inactividad.Start();
            MainWindow.Instancia?.Ayudar("↑↓←→ navegar  •  Enter abrir  •  F5 recargar  •  F11 pantalla completa");
            VistaPrevia();
        }

        public void AlOcultar()
        {
            _visible = false;
            _reloj.Stop();
            _logos.Stop();
            _rotar.Stop();
            _inactividad.Stop();
            PararPrevia();
        }

        public void Recargar()
        {
            MainWindow.Instancia?.RecargarTodoAsync();
        }

        private void Hora()
        {
            var ahora = DateTime.Now;
            // The time uses en-US ("h:mm tt", e.g. "9:05 PM") and the date uses es-MX. The first
            // character of the date is upper-cased so that a lowercase day abbreviation starts
            // with a capital.
            Reloj.Text = ahora.ToString("h:mm tt", CultureInfo.GetCultureInfo("en-US"));
            var dia = ahora.ToString("ddd, MMM d, yyyy", CultureInfo.GetCultureInfo("es-MX"));
            Fecha.Text = char.ToUpper(dia[0]) + dia[1..];
        }

        private void VistaPrevia()
        {
            // A null channel leaves the "Sin canales" text and creates no player.
            _canalPrevia = App.Catalogo.CanalVistaPrevia();
            if (_canalPrevia == null)
            {
                NombreCanal.Text = "Sin canales";
                SubCanal.Text = "";
                return;
            }

            NombreCanal.Text = _canalPrevia.Nombre;
            SubCanal.Text = Config.Actual.Subtitulo + " • Vista previa";
            LogoCanal.Source = Imagenes.Obtener(_canalPrevia.Imagen, 400);
            LogoCanal.Visibility = Visibility.Visible;
            EtiquetaVivo.Text = "VISTA PREVIA";
            // The old player is released before the new one is built, so two previews never play
            // at once.
            PararPrevia();
            try
            {
                _mp = new MediaPlayer(App.Vlc)
                {
                    EnableHardwareDecoding = true, EnableMouseInput = false, EnableKeyInput = false
                };
                // LibVLC raises these events off the UI thread, hence BeginInvoke. The channel
                // logo covers the video until playback starts and returns if playback fails.
                _mp.Playing += (_, _) => Dispatcher.BeginInvoke(() =>
                {
                    LogoCanal.Visibility = Visibility.Collapsed;
                    EtiquetaVivo.Text = "EN VIVO";
                });
                _mp.EncounteredError += (_, _) => Dispatcher.BeginInvoke(() =>
                {
                    LogoCanal.Visibility = Visibility.Visible;
                    EtiquetaVivo.Text = "VISTA PREVIA";
                });
                Video.MediaPlayer = _mp;
                // Only the first URL for the preferred format is used. Playback has 2500 ms of
                // network caching and no audio. Any exception, including one from an empty URL
                // list, is swallowed, which leaves the logo and the "VISTA PREVIA" label showing.
                _media = new Media(App.Vlc, new Uri(App.Sesion.UrlsCanal(_canalPrevia.Id, App.Prefs.FormatoDirecto)[0]));
                _media.AddOption(":network-caching=2500");
                _media.AddOption(":no-audio");
                _mp.Play(_media);
            }
            catch
            {
            }
        }

        private void PararPrevia()
        {
            if (_mp != null)
            {
                // The field is cleared and the VideoView is detached on the UI thread first. Stop
                // and Dispose then run on a thread-pool task so the UI does not wait for them, and
                // any error there is ignored.
                var mp = _mp;
                _mp = null;
                Video.MediaPlayer = null;
                _ = Task.Run(() =>
                {
                    try
                    {
                        mp.Stop();
                        mp.Dispose();
                    }
                    catch
                    {
                    }
                });
            }

            _media?.Dispose();
            _media = null;
        }

        private async void VistaPrevia_Click(object? sender, MouseButtonEventArgs e)
        {
            if (_canalPrevia == null)
            {
                return;
            }

            // Preview playback stops before the full player opens. The player receives the "most
            // viewed" channel list, and the preview restarts after it closes only if the screen is
            // still visible.
            PararPrevia();
            await Reproductor.AbrirCanalAsync(Window.GetWindow(this), _canalPrevia,
                App.Catalogo.Filtrar(TipoItem.Canal, Categoria.MasVistos));
            if (_visible)
            {
                VistaPrevia();
            }
        }

        private void MostrarDestacados()
        {
            // The featured list is fetched again on each call. If it is empty, the logo state
            // stays and rotation does not start.
            _destacados = App.Catalogo.Destacados();
            if (_destacados.Count == 0)
            {
                return;
            }

            // This clamps the index when the list shrinks. For example, index 7 with a new count
            // of 4 becomes 3.
            _indice = Math.Min(_indice, _destacados.Count - 1);
            LogoCirculo.Visibility = Visibility.Collapsed;
            LogoHeroCirculo.Visibility = Visibility.Collapsed;
            Spotlight.Visibility = Visibility.Visible;
            PintarDestacado();
            _rotar.Stop();
            _rotar.Start();
        }

        private void PintarDestacado()
        {
            if (_destacados.Count == 0)
            {
                return;
            }

            var d = _destacados[_indice];
            SpotlightImagen.Source = Imagenes.Obtener(d.Item.Imagen, 600);
            SpotlightEtiqueta.Text = d.Etiqueta;
            // Each item's colour string must be one that ColorConverter can parse.
            SpotlightChip.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(d.Color));
            SpotlightTitulo.Text = d.Etiqueta == "EN VIVO" ? Catalogo.NombreEvento(d.Item.Nombre) : d.Item.Nombre;
            SpotlightPuntos.Children.Clear();
            // At most 8 dots are drawn, and the highlighted dot is the index mod 8. For example,
            // with 11 items and index 9, dot 1 is highlighted.
            for (var i = 0; i < Math.Min(8, _destacados.Count); i++)
            {
                SpotlightPuntos.Children.Add(new Ellipse
                {
                    Width = i == _indice % 8 ? 7 : 5,
                    Height = i == _indice % 8 ? 7 : 5,
                    Fill = i == _indice % 8 ? Brushes.White : new SolidColorBrush(Color.FromArgb(102, 255, 255, 255)),
                    Margin = new Thickness(3, 0, 3, 0)
                });
            }
        }

        private void Saltar(int paso)
        {
            if (_destacados.Count == 0)
            {
                return;
            }

            // Adding Count before the modulo keeps a step of -1 non-negative. For example, index 0
            // with count 5 gives (0 - 1 + 5) % 5 = 4.
            _indice = (_indice + paso + _destacados.Count) % _destacados.Count;
            PintarDestacado();
        }

        private void SpotAnterior_Click(object sender, RoutedEventArgs e)
        {
            Saltar(-1);
            _rotar.Stop();
            _rotar.Start();
        }

        private void SpotSiguiente_Click(object sender, RoutedEventArgs e)
        {
            Saltar(1);
            _rotar.Stop();
            _rotar.Start();
        }

        private async void Spotlight_Click(object sender, MouseButtonEventArgs e)
        {
            // Clicks on the arrow buttons inside the spotlight bubble up to this handler. They are
            // ignored here so they do not also open the item.
            if (e.OriginalSource is Button)
            {
                return;
            }

            if (_destacados.Count == 0)
            {
                return;
            }

            var d = _destacados[_indice];
            var w = Window.GetWindow(this);
            // Rotation pauses while playback or a modal detail window is open and resumes when it
            // returns.
            _rotar.Stop();
            // An item with an entry plays its episode or movie URL directly, chosen by the entry's
            // type. Otherwise a channel opens the player with the live events list, a movie opens
            // the movie detail window, and anything else opens the series detail window.
            if (d.Entrada != null)
            {
                var url = d.Entrada.Tipo == TipoItem.Serie
                    ? App.Sesion.UrlEpisodio(d.Entrada.Id, d.Entrada.Extension)
                    : App.Sesion.UrlPelicula(d.Entrada.Id, d.Entrada.Extension);
                PararPrevia();
                await Reproductor.AbrirAsync(w, new Reproducible(d.Entrada.Titulo, new List<string> { url }, false,
                    d.Entrada, d.Entrada.Dur));
                if (_visible)
                {
                    VistaPrevia();
                }
            }
            else if (d.Item.Tipo == TipoItem.Canal)
            {
                PararPrevia();
                await Reproductor.AbrirCanalAsync(w, d.Item, App.Catalogo.EventosEnVivo());
                if (_visible)
                {
                    VistaPrevia();
                }
            }
            else if (d.Item.Tipo == TipoItem.Pelicula)
            {
                new DetallePeliculaWindow(d.Item) { Owner = w }.ShowDialog();
            }
            else
            {
                new DetalleSerieWindow(d.Item) { Owner = w }.ShowDialog();
            }

            _rotar.Start();
        }

        private void PintarLogosPlataformas()
        {
            // Only platforms with a non-empty logo are used. Three consecutive ones are drawn,
            // wrapping around the list, so with two platforms the order shown is 0, 1, 0. With
            // five platforms, successive ticks show 0–2, then 1–3, and so on.
            var ps = Servicios.Plataformas.Streaming.Where(p => p.Logo.Length > 0).ToList();
            if (ps.Count == 0)
            {
                return;
            }

            LogosPlataformas.Children.Clear();
            for (var i = 0; i < 3; i++)
            {
                var p = ps[(_logoDesde + i) % ps.Count];
                LogosPlataformas.Children.Add(new Border
                {
                    Width = 50,
                    Height = 34,
                    Margin = new Thickness(2, 15, 2, 15),
                    CornerRadius = new CornerRadius(6),
                    Background = new SolidColorBrush(Color.FromArgb(255, 22, 26, 38)),
                    Child = new Image
                    {
                        Source = Imagenes.Obtener(p.Logo, 200),
                        Stretch = Stretch.Uniform,
                        Margin = new Thickness(6)
                    }
                });
            }

            _logoDesde = (_logoDesde + 1) % ps.Count;
        }

        private void Baldosa_Click(object sender, RoutedEventArgs e)
        {
            var main = MainWindow.Instancia;
            if (main == null)
            {
                return;
            }

            // The tile's Tag string selects the action. A tag that matches no case does nothing.
            switch ((string)((Button)sender).Tag)
            {
                case "vivo":
                    main.AbrirTvEnVivo();
                    break;
                case "peliculas":
                    main.AbrirCatalogo(TipoItem.Pelicula);
                    break;
                case "series":
                    main.AbrirCatalogo(TipoItem.Serie);
                    break;
                case "plataformas":
                    main.AbrirPlataformas();
                    break;
                case "cuenta":
                    main.AbrirCuenta();
                    break;
                case "ajustes":
                    main.AbrirAjustes();
                    break;
                case "salir":
                    main.CerrarSesion();
                    break;
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            // A key press restarts the idle countdown only while the spotlight is hidden. Once the
            // spotlight is visible the timer stays stopped.
            _inactividad.Stop();
            if (Spotlight.Visibility != Visibility.Visible)
            {
                _inactividad.Start();
            }

            // The arrow keys move the spotlight only while the mouse is over it or focus is inside
            // it. Marking the event handled stops focus navigation from also acting on the key.
            // The rotation timer is not restarted here.
            if (Spotlight.IsMouseOver || Spotlight.IsKeyboardFocusWithin)
            {
                if (e.Key == Key.Left)
                {
                    Saltar(-1);
                    e.Handled = true;
                }
                else if (e.Key == Key.Right)
                {
                    Saltar(1);
                    e.Handled = true;
                }
            }
        }

        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);
            // Mouse movement counts as activity only while the spotlight is hidden.
            if (Spotlight.Visibility != Visibility.Visible)
            {
                _inactividad.Stop();
                _inactividad.Start();
            }
        }
    }

    /// <summary>
    /// A binding object for a platform chip. Exactly one of the logo and the icon is visible,
    /// depending on whether the logo string is empty, and the counter shows only when Total is
    /// above zero. Each read builds a new brush or image.
    /// </summary>
    public sealed class ChipPlataforma
    {
        public Plataforma Plataforma
        {
            get;
            init;
        } = null!;

        public int Total
        {
            get;
            init;
        }

        public Visibility VerLogo => Plataforma.Logo.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility VerIcono => Plataforma.Logo.Length > 0 ? Visibility.Collapsed : Visibility.Visible;
        public Visibility VerContador => Total > 0 ? Visibility.Visible : Visibility.Collapsed;

        public BitmapImage? Logo => Imagenes.Obtener(Plataforma.Logo, 400);
        public Brush Color => new SolidColorBrush((Color)ColorConverter.ConvertFromString(Plataforma.Color));
        public Brush FondoBase => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF161A26"));
        public Color ColorInicio => (Color)ColorConverter.ConvertFromString(Plataforma.Color);

        /// <summary>
        /// Uses the accent colour when one is set. Otherwise it darkens the start colour by 45%
        /// with opaque alpha, so a channel value of 200 becomes (byte)(200 × 0.55) = 110.
        /// </summary>
        public Color ColorFin => Plataforma.ColorAcento.Length > 0
            ? (Color)ColorConverter.ConvertFromString(Plataforma.ColorAcento)
            : Oscurecer(ColorInicio, 0.45);

        private static Color Oscurecer(Color c, double f)
        {
            return System.Windows.Media.Color.FromRgb((byte)(c.R * (1 - f)), (byte)(c.G * (1 - f)), (byte)(c.B * (1 - f)));
        }
    }

    /// <summary>
    /// A binding object for a poster. The letter is "P" for movies and "S" for every other type,
    /// and the placeholder shows when the image string is empty.
    /// </summary>
    public sealed class PosterCarril
    {
        public Item Item
        {
            get;
            init;
        } = null!;

        public string Letra => Item.Tipo == TipoItem.Pelicula ? "P" : "S";

        public BitmapImage? Imagen => Imagenes.Obtener(Item.Imagen, 240);

        public Visibility SinImagen => Item.Imagen.Length > 0 ? Visibility.Collapsed : Visibility.Visible;
    }
}
