/*
 * Builds a Sesion from the server, user and password fields, turning the server text into a Uri.
 * It stores the session only after Xtream.CuentaAsync returns an account. On success it saves the
 * session in App.Prefs, sets App.Sesion and App.Catalogo, and replaces itself with MainWindow. On
 * failure it leaves a message in Aviso and stays open.
 */
using System.Windows;
using RalsaRex.Servicios;

namespace RalsaRex;

/// <summary>
/// Crea la sesión: servidor (de la configuración remota o escrito a mano), usuario y
/// contraseña, comprobados contra la cuenta antes de guardarlos.
/// </summary>
public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
        var cfg = Config.Actual;
        TituloApp.Text = cfg.Titulo;
        SubtituloApp.Text = cfg.Subtitulo;
        Logo.Source = Imagenes.Obtener(cfg.Logo, 400);
        Servidor.ItemsSource = App.Prefs.Servidores;
        if (App.Prefs.Servidores.Count > 0) Servidor.SelectedIndex = 0;
        Usuario.Text = App.Prefs.Usuario;
        Loaded += (_, _) => Usuario.Focus();
    }

    private async void Entrar_Click(object sender, RoutedEventArgs e)
    {
        string servidor = Servidor.Text.Trim(), usuario = Usuario.Text.Trim(), clave = Clave.Password;
        if (servidor.Length == 0 || usuario.Length == 0 || clave.Length == 0)
        {
            Aviso.Text = "Completa el servidor, el usuario y la contraseña.";
            return;
        }
        // Sin esquema se entiende http; sin puerto, el del esquema (como espera Sesion.Base).
        if (!servidor.Contains("://")) servidor = "http://" + servidor;
        if (!Uri.TryCreate(servidor, UriKind.Absolute, out var uri))
        {
            Aviso.Text = "La dirección del servidor no es válida.";
            return;
        }
        // Uri supplies the scheme's default port when none is written, so a bare host gives port
        // 80 and an https address gives 443.
        var sesion = new Sesion(uri.Host, uri.Port.ToString(), uri.Scheme, usuario, clave);

        BotonEntrar.IsEnabled = false;
        Aviso.Text = "Comprobando la cuenta…";
        var cuenta = await Xtream.CuentaAsync(sesion);
        // Re-enabled before the result is checked, so a failed attempt can be retried.
        BotonEntrar.IsEnabled = true;
        if (cuenta is null)
        {
            Aviso.Text = "No se pudo iniciar sesión: revisa el servidor, el usuario y la contraseña.";
            return;
        }

        App.Prefs.GuardarSesion(sesion);
        App.Sesion = sesion;
        App.Catalogo = new Catalogo(sesion);
        new MainWindow().Show();
        Close();
    }
}
