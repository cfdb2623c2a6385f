/*
 * Checks parental PIN input according to the mode. Every mode except Crear first checks the
 * current PIN against App.Prefs. Every mode except Pedir then requires the new PIN typed twice,
 * stores its hash and saves the preferences. A failed check leaves a message and returns without
 * setting DialogResult.
 */
using System.Windows;

namespace RalsaRex;

/// <summary>
/// PIN parental: crearlo (dos veces), cambiarlo (primero el actual) o pedirlo para
/// desbloquear. La respuesta va en DialogResult.
/// </summary>
public partial class PinDialog : Window
{
    public enum Modo { Crear, Cambiar, Pedir }

    private readonly Modo _modo;

    public PinDialog(Modo modo)
    {
        InitializeComponent();
        _modo = modo;
        Encabezado.Text = modo switch
        {
            Modo.Crear => "Crear PIN",
            Modo.Cambiar => "Cambiar PIN",
            _ => "Escribe el PIN para desbloquear",
        };
        PanelActual.Visibility = modo == Modo.Crear ? Visibility.Collapsed : Visibility.Visible;
        PanelNuevo.Visibility = modo == Modo.Pedir ? Visibility.Collapsed : Visibility.Visible;
        // Focus goes to the first visible field: the new PIN when creating, the current PIN
        // otherwise.
        Loaded += (_, _) => (modo == Modo.Crear ? Nuevo : Actual).Focus();
    }

    private void Aceptar_Click(object sender, RoutedEventArgs e)
    {
        if (_modo != Modo.Crear)
        {
            if (Actual.Password.Length == 0) { Aviso.Text = "Escribe el PIN."; return; }
            if (!App.Prefs.PinCorrecto(Actual.Password)) { Aviso.Text = "PIN incorrecto."; return; }
        }
        if (_modo != Modo.Pedir)
        {
            if (Nuevo.Password.Length == 0) { Aviso.Text = "Escribe el PIN nuevo."; return; }
            if (Nuevo.Password != Repetido.Password) { Aviso.Text = "Los PIN no coinciden."; return; }
            App.Prefs.PinHash = Servicios.Prefs.HashPin(Nuevo.Password);
            App.Prefs.Guardar();
        }
        DialogResult = true;
    }
}
