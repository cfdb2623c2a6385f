/*
 * Drives the update download from this dialog. The click starts Actualizador.DescargarAsync with a
 * fresh cancellation source kept in _descarga, shows progress in the bar, and then hands the
 * downloaded path to Actualizador.Instalar. While _descarga is set, the second button cancels
 * instead of closing. The finally block clears it and restores both buttons so the user can retry.
 * Closing the window cancels any running download and, when the version is forced, shuts the
 * application down.
 */
using System.Windows;
using RalsaRex.Servicios;

namespace RalsaRex;

/// <summary>
/// Ofrece la versión nueva: la descarga con progreso (se puede cancelar y reintentar) y
/// lanza el instalador. Si la actualización es obligatoria, salir de aquí cierra la app.
/// </summary>
public partial class ActualizarDialog : Window
{
    private readonly VersionWindows _v;
    private CancellationTokenSource? _descarga;

    public ActualizarDialog(VersionWindows v)
    {
        InitializeComponent();
        _v = v;
        Nombre.Text = "Nueva versión " + v.Nombre;
        Mensaje.Text = v.Mensaje;
        BotonMasTarde.Content = v.Forzar ? "Salir" : "Más tarde";
    }

    private async void Actualizar_Click(object sender, RoutedEventArgs e)
    {
        BotonActualizar.IsEnabled = false;
        BotonMasTarde.Content = "Cancelar";
        Progreso.Value = 0;
        Progreso.Visibility = Visibility.Visible;
        Estado.Text = "Descargando…";
        _descarga = new CancellationTokenSource();
        try
        {
            string ruta = await Actualizador.DescargarAsync(_v, new Progress<double>(p => Progreso.Value = p), _descarga.Token);
            Estado.Text = "Instalando…";
            Actualizador.Instalar(ruta);
        }
        catch (OperationCanceledException) when (_descarga.IsCancellationRequested)
        {
            Estado.Text = "Descarga cancelada.";
        }
        catch (Exception ex)
        {
            Estado.Text = "No se pudo descargar la actualización (" + ex.Message + "). Puedes intentarlo otra vez.";
        }
        finally
        {
            // Clearing the source first makes MasTarde_Click close the window again instead of
            // cancelling.
            _descarga = null;
            BotonActualizar.IsEnabled = true;
            BotonMasTarde.Content = _v.Forzar ? "Salir" : "Más tarde";
        }
    }

    private void MasTarde_Click(object sender, RoutedEventArgs e)
    {
        if (_descarga is { } d) d.Cancel();
        else Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        _descarga?.Cancel();
        base.OnClosed(e);
        if (_v.Forzar) Application.Current.Shutdown();   // sin la versión obligatoria no se sigue
    }
}
