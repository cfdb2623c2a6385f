using System.Text.RegularExpressions;
using System.Diagnostics;
using System;
using System.Threading.Tasks;
using System.Windows;
using Key = System.Windows.Input.Key;

namespace RalsaRex;

/// <summary>
/// Reproduce un tráiler dentro de la app con el control Microsoft Edge WebView2 para
/// evitar el cambio al navegador.
/// Si la URL es de YouTube, el vídeo se reproduce envuelto en un iframe de embed; cualquier
/// otra URL se carga tal cual. Si la carga falla, se avisa de que el botón
/// permite abrirlo en el navegador.
/// </summary>
public partial class TrailerWindow : Window
{
    private readonly string _url;
    private readonly string? _id;   // vídeo de YouTube, si lo es

    public TrailerWindow(string url, string titulo)
    {
        InitializeComponent();
        _url = url.Contains("://") ? url : "https://www.youtube.com/watch?v=" + url;
        _id = IdYoutube(_url);
        Titulo.Text = titulo;
        Loaded += async (_, _) => await CargarAsync();
    }

    // MARK: -

    /// <summary>Saca el id de las URL de YouTube (<c>watch?v=…</c>, <c>youtu.be/…</c> y <c>embed/…</c>).</summary>
    private static string? IdYoutube(string url)
    {
        var m = Regex.Match(url, @"(?:watch\?v=|youtu\.be/|/embed/)([A-Za-z0-9_-]{6,})");
        return m.Success ? m.Groups[1].Value : null;
    }

    private async Task CargarAsync()
    {
        try
        {
            await Web.EnsureCoreWebView2Async();
            Web.CoreWebView2.Settings.UserAgent += " RalsaRex/Windows";
            if (_id is { } id)
            {
                // Se mete el vídeo dentro de un iframe de embed y se le pasa el id directamente.
                string html = "<!doctype html><html><head><meta name=viewport content='width=device-width,initial-scale=1'>"
                    + "<style>html,body{margin:0;background:#000;height:100%;overflow:hidden}"
                    + "iframe{position:absolute;inset:0;width:100%;height:100%;border:0}</style></head><body>"
                    + "<iframe src='https://www.youtube.com/embed/" + id
                    + "?autoplay=1&playsinline=1&rel=0&modestbranding=1'"
                    + " allow='autoplay; encrypted-media; fullscreen' allowfullscreen></iframe></body></html>";
                Web.CoreWebView2.NavigateToString(html);
            }
            else
            {
                Web.CoreWebView2.Navigate(_url);
            }
        }
        catch (Exception ex)
        {
            Aviso.Text = "No se pudo cargar el tráiler en la vista interna (" + ex.Message +
                         "). Usa \"Abrir en el navegador\".";
            Aviso.Visibility = Visibility.Visible;
        }
    }

    // MARK: - Interfaz

    private void Volver_Click(object sender, RoutedEventArgs e) => Close();

    private void Externo_Click(object sender, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo(_url) { UseShellExecute = true }); }
        catch { /* el sistema no abre el tráiler */ }
    }

    private void Ventana_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Liberar el WebView2 (y el proceso de navegador que lo acompaña).
        try { Web?.Dispose(); } catch { }
        base.OnClosed(e);
    }
}
