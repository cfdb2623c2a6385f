/*
 * Plays a Reproducible through one libVLC MediaPlayer, which is created on first use and reused
 * when Empezar moves to the next episode or channel. Each item's URLs are tried in order: a libVLC
 * error, or the end of a live stream, moves to the next URL. libVLC events are marshalled onto the
 * UI thread through the Dispatcher. A half-second timer repaints the seek bar. Progress is written
 * to App.Historial once per item, on end or on close, and closing completes Cerrada.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using RalsaRex.Servicios;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace RalsaRex;

/// <summary>
/// Reproductor con libVLC: prueba las direcciones en orden, guarda el progreso al cerrar o
/// al terminar, encadena el episodio siguiente en la misma ventana y, en directo con una
/// lista, cambia de canal con ↑↓.
/// </summary>
public partial class PlayerWindow : Window
{
    private readonly TaskCompletionSource _cerrada = new();
    private readonly DispatcherTimer _reloj = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly List<Item>? _lista;
    private int _indice;
    /// <summary>
    /// Replaced on each Empezar; _url, _empezo and _guardado all refer to this current item.
    /// </summary>
    private Reproducible _r;
    private MediaPlayer? _mp;
    private int _url;
    /// <summary>
    /// _empezo is set only after libVLC reports Playing, _guardado blocks a second save of the same
    /// item, and _pintando marks bar updates made by the timer.
    /// </summary>
    private bool _empezo, _guardado, _pintando;

    /// <summary>Se completa cuando se cierra la ventana.</summary>
    public Task Cerrada => _cerrada.Task;

    public PlayerWindow(Reproducible r, List<Item>? lista, int indice)
    {
        InitializeComponent();
        _r = r;
        _lista = lista;
        _indice = indice;
        Volumen.Value = App.Prefs.Volumen;
        _reloj.Tick += (_, _) => PintarTiempo();
        Loaded += (_, _) => Empezar(r);
    }

    private void Empezar(Reproducible r)
    {
        _r = r;
        _empezo = _guardado = false;
        Title = r.Titulo;
        Titulo.Text = r.Titulo;
        Subtitulo.Text = r.Subtitulo;
        Aviso.Text = "";
        BotonPausa.Content = "❚❚";   // lo nuevo empieza sonando aunque lo anterior estuviera en pausa
        Barra.Visibility = Mandos.Visibility = r.EnVivo ? Visibility.Collapsed : Visibility.Visible;
        try
        {
            if (_mp is null)
            {
                _mp = new MediaPlayer(App.Vlc)
                {
                    EnableHardwareDecoding = App.Prefs.Decodificador != "software",
                    Volume = App.Prefs.Volumen,
                    EnableMouseInput = false,
                    EnableKeyInput = false,
                };
                _mp.Playing += (_, _) => Dispatcher.BeginInvoke(() => { _empezo = true; Aviso.Text = ""; });
                _mp.EncounteredError += (_, _) => Dispatcher.BeginInvoke(SiguienteUrl);
                _mp.EndReached += (_, _) => Dispatcher.BeginInvoke(AlTerminar);
                Video.MediaPlayer = _mp;
            }
            Abrir(0);
            _reloj.Start();
        }
        catch (Exception ex)
        {
            Aviso.Text = "No se pudo iniciar el reproductor: " + ex.Message;
        }
    }

    private void Abrir(int i)
    {
        _url = i;
        using var media = new Media(App.Vlc, new Uri(_r.Urls[i]));
        // Bufer is multiplied by 1000 because libVLC's network-caching option is in milliseconds;
        // a value of 3 gives 3000.
        media.AddOption(":network-caching=" + App.Prefs.Bufer * 1000);
        if (_r.Desde > 0) media.AddOption(":start-time=" + _r.Desde);
        _mp!.Play(media);
    }

    /// <summary>La dirección actual falló: prueba la siguiente, o avisa si no queda ninguna.</summary>
    private void SiguienteUrl()
    {
        if (_mp is null) return;
        // With two URLs, an error on the first opens the second; an error on the second leaves the
        // message and stops trying.
        if (_url + 1 < _r.Urls.Count) Abrir(_url + 1);
        else Aviso.Text = "No se pudo reproducir este contenido.";
    }

    private void AlTerminar()
    {
        if (_mp is null) return;
        if (_r.EnVivo)
        {
            SiguienteUrl();   // en directo, el final es un corte de la señal
            return;
        }
        GuardarProgreso(terminado: true);
        // Siguiente is a callback. If it returns another item, the same window and player continue
        // with it; otherwise the window closes.
        if (_r.Siguiente?.Invoke() is { } siguiente) Empezar(siguiente);
        else Close();
    }

    /// <summary>Anota en el historial dónde se quedó (una vez por cada reproducible).</summary>
    private void GuardarProgreso(bool terminado)
    {
        // Nothing is saved before Playing was reported, for items without a history entry, or
        // after an earlier save of the same item.
        if (_guardado || !_empezo || _mp is null || _r.Entrada is not { } entrada) return;
        _guardado = true;
        // libVLC times are in milliseconds and a negative Time is clamped to zero, so 95400 gives
        // position 95.
        int pos = (int)(Math.Max(0, _mp.Time) / 1000);
        // When libVLC does not know the length yet, the duration carried by the Reproducible is
        // used.
        int dur = _mp.Length > 0 ? (int)(_mp.Length / 1000) : _r.DuracionSeg;
        App.Historial.Guardar(entrada, pos, dur, terminado);
    }

    private void PintarTiempo()
    {
        if (_mp is null || _r.EnVivo) return;
        int dur = _mp.Length > 0 ? (int)(_mp.Length / 1000) : _r.DuracionSeg;
        int pos = (int)(Math.Max(0, _mp.Time) / 1000);
        // Barra_ValueChanged ignores changes made while this flag is set, so repainting the bar
        // never seeks.
        _pintando = true;
        // Kept at least 1 so a zero duration still gives the slider a valid range.
        Barra.Maximum = Math.Max(1, dur);
        Barra.Value = Math.Min(pos, Barra.Maximum);
        _pintando = false;
        Tiempo.Text = Historial.HMS(pos) + " / " + Historial.HMS(dur);
    }

    // MARK: - Mandos

    private void Barra_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Only user moves seek here; the slider works in seconds and libVLC Time in milliseconds.
        if (!_pintando && _mp is not null) _mp.Time = (long)(e.NewValue * 1000);
    }

    private void Volumen_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        int v = (int)e.NewValue;
        if (_mp is not null) _mp.Volume = v;
        // Preferences are written only when the volume differs from the stored value.
        if (v == App.Prefs.Volumen) return;
        App.Prefs.Volumen = v;
        App.Prefs.Guardar();
    }

    private void Pausa_Click(object sender, RoutedEventArgs e)
    {
        if (_mp is null) return;
        bool pausar = _mp.IsPlaying;
        _mp.SetPause(pausar);
        BotonPausa.Content = pausar ? "▶" : "❚❚";
    }

    private void Atras_Click(object sender, RoutedEventArgs e) => Saltar(-10);
    private void Adelante_Click(object sender, RoutedEventArgs e) => Saltar(10);

    private void Saltar(int segundos)
    {
        // Clamped at zero so skipping back near the start never gives a negative time.
        if (_mp is not null) _mp.Time = Math.Max(0, _mp.Time + segundos * 1000L);
    }

    private void CambiarCanal(int paso)
    {
        int n = _lista!.Count;
        // Wraps in both directions: with 5 channels, index 4 plus 1 gives 0, and index 0 minus 1
        // gives ((-1 % 5) + 5) % 5 = 4.
        _indice = ((_indice + paso) % n + n) % n;
        var canal = _lista[_indice];
        App.Prefs.AnotarCanal(canal.Id);
        Empezar(Reproductor.DeCanal(canal));
    }

    private void Ventana_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.F11:
                Pantallas.AlternarCompleta(this);
                break;
            case Key.Escape:
                if (Pantallas.EnCompleta(this)) Pantallas.AlternarCompleta(this);
                else Close();
                break;
            // Only live playback with a non-empty list switches channel; other arrow presses reach
            // default and stay unhandled.
            case Key.Up or Key.Down when _r.EnVivo && _lista is { Count: > 0 }:
                CambiarCanal(e.Key == Key.Down ? 1 : -1);
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    private void Ventana_DobleClick(object sender, MouseButtonEventArgs e)
    {
        // Solo sobre el vídeo, no sobre los mandos.
        if (e.GetPosition(Video).Y <= Video.ActualHeight) Pantallas.AlternarCompleta(this);
    }

    protected override void OnClosed(EventArgs e)
    {
        _reloj.Stop();
        GuardarProgreso(terminado: false);
        if (_mp is { } mp)
        {
            // The field is cleared first, so Dispatcher callbacks still queued find no player and
            // return.
            _mp = null;
            Video.MediaPlayer = null;
            // Stop and Dispose run on a pool thread so closing does not wait on libVLC; any
            // exception there is ignored.
            _ = Task.Run(() => { try { mp.Stop(); mp.Dispose(); } catch { } });
        }
        _cerrada.TrySetResult();
        base.OnClosed(e);
    }
}
