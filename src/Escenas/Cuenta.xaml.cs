/*
 * Shows the current session's account details. The constructor fills the user, server and version
 * fields straight from App.Sesion. The status, connections and expiry are fetched asynchronously
 * once the control is loaded. The reload and logout buttons are handed off to the main window
 * instance.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RalsaRex.Servicios;

namespace RalsaRex.Escenas
{
    /// <summary>
    /// Cuenta del cliente: usuario, estado, conexiones, caducidad, servidor y versión del programa,
    /// con recarga y cierre de sesión.
    /// </summary>
    public partial class Cuenta : UserControl, MainWindow.IEscena
    {
        public string Titulo => "MI CUENTA";
        public string Ayuda => "Esc regresar";

        public Cuenta()
        {
            InitializeComponent();
            var s = App.Sesion;
            Usuario.Text = s.Usuario;
            VUsuario.Text = s.Usuario;
            VServidor.Text = s.Base;
            // The version is cut to three parts (for example 1.2.3). If the version is null, only
            // the prefix text remains.
            Version.Text = Config.Actual.Titulo + " para Windows " + typeof(App).Assembly.GetName().Version?.ToString(3);

            // Estado de la cuenta consultado al mostrarse.
            Loaded += async (_, _) =>
            {
                // Loaded runs each time the control enters the visual tree, so the query repeats.
                var cuenta = await Xtream.CuentaAsync(s);
                // On a null result, the connections and expiry fields keep their previous text.
                if (cuenta == null) { VEstado.Text = "No se pudo consultar"; return; }
                VEstado.Text = cuenta.Estado;
                VConexiones.Text = cuenta.Conexiones;
                VExpira.Text = cuenta.Expira;
            };
        }

        public void AlMostrar() { }
        public void AlOcultar() { }
        public void Recargar() { }

        /// <summary>
        /// The returned task is not awaited. Without a main window instance, nothing happens.
        /// </summary>
        private void Recargar_Click(object sender, RoutedEventArgs e) =>
            MainWindow.Instancia?.RecargarTodoAsync();

        private void Salir_Click(object sender, RoutedEventArgs e) =>
            MainWindow.Instancia?.CerrarSesion();
    }
}
