using System.Windows;
using LibVLCSharp.Shared;
using RalsaRex.Servicios;

namespace RalsaRex;

/// <summary>
/// Arranque y estado compartido: preferencias, historial, sesión, catálogo y libVLC.
/// Con una sesión guardada entra directo a la ventana principal; si no, al login.
/// </summary>
public partial class App : Application
{
    public static Prefs Prefs { get; private set; } = new();
    public static Historial Historial { get; private set; } = new();

    /// <summary>La sesión en uso; no es null una vez que se muestra una escena.</summary>
    public static Sesion Sesion { get; set; } = null!;
    public static Catalogo Catalogo { get; set; } = null!;
    public static bool ParentalDesbloqueado { get; set; }

    private static LibVLC? _vlc;

    /// <summary>libVLC, creado al primer uso (falla si faltan sus archivos nativos).</summary>
    public static LibVLC Vlc
    {
        get
        {
            if (_vlc is null)
            {
                Core.Initialize();
                _vlc = new LibVLC();
            }
            return _vlc;
        }
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Prefs = Prefs.Cargar();
        Historial = Historial.Cargar();
        await Config.CargarAsync(Prefs);
        if (Prefs.Sesion is { } sesion)
        {
            Sesion = sesion;
            Catalogo = new Catalogo(sesion);
            new MainWindow().Show();
        }
        else
        {
            new LoginWindow().Show();
        }
    }
}
