// Sustituto de LibVLCSharp.WPF, que NuGet no sirve aquí: solo el VideoView que usan
// Inicio y TvEnVivo. Una ventana nativa hija (HwndHost) donde libVLC pinta el vídeo; el
// contenido del control va en una ventana WPF transparente aparte, colocada encima del vídeo.
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl
{
    private Grid? _raiz;
    private Anfitrion? _anfitrion;
    private MediaPlayer? _mediaPlayer;
    private object? _contenido;
    private Window? _encima;

    public VideoView()
    {
        var raiz = new FrameworkElementFactory(typeof(Grid), "Raiz");
        Template = new ControlTemplate(typeof(VideoView)) { VisualTree = raiz };
        Loaded += (_, _) => AbrirEncima();
        Unloaded += (_, _) => _encima?.Close();
        LayoutUpdated += (_, _) => Colocar();
        IsVisibleChanged += (_, _) => Colocar();
    }

    /// <summary>Reproductor que pinta en esta vista; al darlo se crea la ventana nativa.</summary>
    public MediaPlayer? MediaPlayer
    {
        get => _mediaPlayer;
        set
        {
            _mediaPlayer = value;
            Enlazar();
        }
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _raiz = GetTemplateChild("Raiz") as Grid;
        Enlazar();
    }

    private void Enlazar()
    {
        if (_mediaPlayer is null || _raiz is null) return;
        if (_anfitrion is null)
        {
            _anfitrion = new Anfitrion(this);
            _raiz.Children.Add(_anfitrion);
        }
        if (_anfitrion.Handle != IntPtr.Zero) _mediaPlayer.Hwnd = _anfitrion.Handle;
    }

    /// <summary>Pasa el contenido a una ventana transparente, sin barra de tareas ni activación, sobre el vídeo.</summary>
    private void AbrirEncima()
    {
        if (Content is { } c) { Content = null; _contenido = c; }
        if (_contenido is null || _encima is not null || Window.GetWindow(this) is not { } duena) return;
        var encima = _encima = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            ShowInTaskbar = false, ShowActivated = false, Owner = duena, Content = _contenido,
        };
        EventHandler mover = (_, _) => Colocar();
        duena.LocationChanged += mover;
        encima.SourceInitialized += (_, _) =>
        {
            IntPtr hwnd = new WindowInteropHelper(encima).Handle;
            SetWindowLong(hwnd, GwlEstiloEx, GetWindowLong(hwnd, GwlEstiloEx) | WsExNoActivar);
        };
        encima.Closed += (_, _) =>
        {
            duena.LocationChanged -= mover;
            encima.Content = null;   // el contenido queda libre para la próxima ventana
            if (_encima == encima) _encima = null;
        };
        Colocar();
    }

    /// <summary>Ajusta la ventana de encima al área del control (de píxeles del dispositivo a unidades WPF).</summary>
    private void Colocar()
    {
        if (_encima is null) return;
        if (!IsVisible || PresentationSource.FromVisual(this) is not { CompositionTarget: { } destino })
        {
            _encima.Hide();
            return;
        }
        Point arriba = destino.TransformFromDevice.Transform(PointToScreen(new Point(0, 0)));
        Point abajo = destino.TransformFromDevice.Transform(PointToScreen(new Point(ActualWidth, ActualHeight)));
        _encima.Left = arriba.X;
        _encima.Top = arriba.Y;
        _encima.Width = abajo.X - arriba.X;
        _encima.Height = abajo.Y - arriba.Y;
        if (!_encima.IsVisible) _encima.Show();
    }

    private const int GwlEstiloEx = -20, WsExNoActivar = 0x08000000;

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hwnd, int indice);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hwnd, int indice, int valor);

    /// <summary>Ventana nativa hija; los clics la atraviesan hasta WPF.</summary>
    private sealed class Anfitrion(VideoView vista) : HwndHost
    {
        private const int WsChild = 0x40000000, WsVisible = 0x10000000, WsClipChildren = 0x02000000;
        private const int WmNcHitTest = 0x0084, HtTransparente = -1;

        protected override HandleRef BuildWindowCore(HandleRef padre)
        {
            IntPtr hwnd = CreateWindowEx(0, "static", "", WsChild | WsVisible | WsClipChildren,
                0, 0, 0, 0, padre.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            if (vista.MediaPlayer is { } mp) mp.Hwnd = hwnd;
            return new HandleRef(this, hwnd);
        }

        protected override void DestroyWindowCore(HandleRef hwnd) => DestroyWindow(hwnd.Handle);

        protected override IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WmNcHitTest)
            {
                handled = true;
                return HtTransparente;
            }
            return base.WndProc(hwnd, msg, wParam, lParam, ref handled);
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateWindowEx(int estiloEx, string clase, string nombre, int estilo,
            int x, int y, int ancho, int alto, IntPtr padre, IntPtr menu, IntPtr instancia, IntPtr parametro);

        [DllImport("user32.dll")]
        private static extern bool DestroyWindow(IntPtr hwnd);
    }
}
