using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using RalsaRex.Servicios;

namespace RalsaRex;

/// <summary>
/// Ventana principal: cabecera con el título de la escena, la escena en el centro y su
/// ayuda abajo. Cada escena se crea una vez (se suscriben al catálogo) y se conserva.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Lo que muestra la ventana principal en su centro.</summary>
    public interface IEscena
    {
        string Titulo { get; }
        string Ayuda { get; }
        void AlMostrar();
        void AlOcultar();
        void Recargar();
    }

    public static MainWindow? Instancia { get; private set; }

    private readonly Dictionary<string, IEscena> _escenas = new();
    private IEscena? _actual;

    public MainWindow()
    {
        InitializeComponent();
        Instancia = this;

        var p = App.Prefs;
        Width = p.VentanaAncho;
        Height = p.VentanaAlto;
        if (p.VentanaMaximizada) WindowState = WindowState.Maximized;

        var cfg = Config.Actual;
        Title = cfg.Titulo;
        Fondo.Source = Imagenes.Obtener(cfg.Fondo, 1920);
        if (cfg.ColorVelo.Length > 0)
        {
            try { Velo.Fill = (Brush)new BrushConverter().ConvertFromString(cfg.ColorVelo)!; }
            catch (FormatException) { /* color mal escrito en la configuración: sin velo */ }
        }

        Loaded += async (_, _) => await ArrancarAsync();
    }

    private async Task ArrancarAsync()
    {
        // Los canales hacen falta antes de la primera escena (vista previa, TV en vivo).
        await CargarAsync(App.Catalogo.CargarVivoAsync);
        Cargando.Visibility = Visibility.Collapsed;
        AbrirInicio();
        _ = CargarAsync(App.Catalogo.CargarVodAsync);

        if (Config.Actual.MensajeArranque.Length > 0)
        {
            MessageBox.Show(this, Config.Actual.MensajeArranque, Config.Actual.Titulo,
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        Actualizador.Ofrecer(this);
    }

    /// <summary>Carga una parte del catálogo; si falla lo dice, sin lanzar.</summary>
    private async Task CargarAsync(Func<CancellationToken, Task> carga)
    {
        try
        {
            await carga(default);
        }
        catch (Exception ex) when (ex is ErrorXtream or HttpRequestException or TaskCanceledException)
        {
            MessageBox.Show(this, "No se pudo cargar el catálogo: " + ex.Message, Config.Actual.Titulo,
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // MARK: - Escenas

    private void Mostrar(string clave, Func<IEscena> crear)
    {
        if (!_escenas.TryGetValue(clave, out var escena)) _escenas[clave] = escena = crear();
        if (ReferenceEquals(escena, _actual)) return;
        _actual?.AlOcultar();
        _actual = escena;
        Escena.Content = escena;
        Escena.UpdateLayout();   // la escena ya en el árbol (y su vídeo con ventana) antes de mostrarse
        ActualizarCabecera();
        escena.AlMostrar();
    }

    public void AbrirInicio() => Mostrar("inicio", () => new Escenas.Inicio());
    public void AbrirTvEnVivo() => Mostrar("vivo", () => new Escenas.TvEnVivo());
    public void AbrirCatalogo(TipoItem tipo) => Mostrar(tipo.ToString(), () => new Escenas.CatalogoVod(tipo));
    public void AbrirPlataformas() => Mostrar("plataformas", () => new Escenas.Plataformas());
    public void AbrirCuenta() => Mostrar("cuenta", () => new Escenas.Cuenta());
    public void AbrirAjustes() => Mostrar("ajustes", () => new Escenas.Ajustes());

    /// <summary>Repinta la cabecera y la ayuda con los de la escena actual.</summary>
    public void ActualizarCabecera()
    {
        string titulo = _actual?.Titulo ?? "";
        TituloEscena.Text = titulo;
        Cabecera.Visibility = titulo.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        Pie.Text = _actual?.Ayuda ?? "";
    }

    public void Ayudar(string texto) => Pie.Text = texto;

    /// <summary>Vuelve a pedir todo al servidor y repinta las escenas ya creadas.</summary>
    public async Task RecargarTodoAsync()
    {
        App.Catalogo.Epg.Clear();
        await CargarAsync(App.Catalogo.CargarVivoAsync);
        await CargarAsync(App.Catalogo.CargarVodAsync);
        foreach (var escena in _escenas.Values)
            if (escena is not Escenas.Inicio) escena.Recargar();
        // Inicio.Recargar es quien llama aquí: a Inicio se le repinta mostrándolo otra vez.
        if (_actual is Escenas.Inicio) _actual.AlMostrar();
    }

    // MARK: - Control parental

    /// <summary>true si se puede entrar en la categoría; si está bloqueada pide el PIN (o que se cree).</summary>
    public bool PermitirCategoria(TipoItem tipo, string categoriaId)
    {
        if (App.ParentalDesbloqueado || !App.Catalogo.Bloqueada(categoriaId, tipo)) return true;
        var modo = App.Prefs.HayPin ? PinDialog.Modo.Pedir : PinDialog.Modo.Crear;
        if (new PinDialog(modo) { Owner = this }.ShowDialog() != true) return false;
        App.ParentalDesbloqueado = true;
        return true;
    }

    public void CerrarSesion()
    {
        App.Prefs.GuardarSesion(null);
        App.ParentalDesbloqueado = false;
        new LoginWindow().Show();
        Close();
    }

    // MARK: - Teclado y ventana

    private void Volver_Click(object sender, RoutedEventArgs e) => AbrirInicio();

    private void Ventana_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape when _actual is not null and not Escenas.Inicio:
                AbrirInicio();
                break;
            case Key.F5:
                _actual?.Recargar();
                break;
            case Key.F11:
                Pantallas.AlternarCompleta(this);
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        if (Pantallas.EnCompleta(this)) Pantallas.AlternarCompleta(this);
        var p = App.Prefs;
        p.VentanaMaximizada = WindowState == WindowState.Maximized;
        var marco = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        p.VentanaAncho = marco.Width;
        p.VentanaAlto = marco.Height;
        p.Guardar();
    }

    protected override void OnClosed(EventArgs e)
    {
        _actual?.AlOcultar();
        if (Instancia == this) Instancia = null;
        base.OnClosed(e);
    }
}
