// Sustituto de LibVLCSharp.WPF, que NuGet no sirve aquí: solo el VideoView que usan
// Inicio y TvEnVivo. Una ventana nativa hija (HwndHost) donde libVLC pinta el vídeo,
// con el contenido del control encima (la ventana nativa lo tapa mientras hay vídeo).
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

    public VideoView()
    {
        var raiz = new FrameworkElementFactory(typeof(Grid), "Raiz");
        raiz.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        Template = new ControlTemplate(typeof(VideoView)) { VisualTree = raiz };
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
            _raiz.Children.Insert(0, _anfitrion);   // debajo del contenido
        }
        if (_anfitrion.Handle != IntPtr.Zero) _mediaPlayer.Hwnd = _anfitrion.Handle;
    }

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
