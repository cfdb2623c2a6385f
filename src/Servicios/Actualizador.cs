using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;

namespace RalsaRex.Servicios;

/// <summary>
/// Comprueba si hay una versión nueva y, si la hay, ofrece instalarla sin salir
/// de la aplicación: descarga el instalador en TEMP, lo lanza y se cierra para
/// que el asistente pueda sustituir los archivos. La versión se lee de la
/// configuración (<c>UrlDescarga</c>, <c>Codigo</c>, <c>Nombre</c>) y el
/// instalador se lanza con <c>/ALLUSERS</c> o <c>/CURRENTUSER</c> según la
/// carpeta en la que esté esta copia.
/// </summary>
public static class Actualizador
{
    private static bool _ofrecida;   // como mucho una vez por sesión, para que no estorbe

    /// <summary>Código (1.2.3 → 10203) de la versión que se está ejecutando.</summary>
    public static int CodigoActual
    {
        get
        {
            var v = typeof(App).Assembly.GetName().Version ?? new Version(1, 0, 0);
            // Example: 1.2.3 gives 10203, and the 1.0.0 fallback gives 10000. Minor and Build must
            // stay below 100, or codes collide: 1.100.0 and 2.0.0 both give 20000.
            return v.Major * 10000 + v.Minor * 100 + v.Build;
        }
    }

    public static string VersionActual =>
        (typeof(App).Assembly.GetName().Version ?? new Version(1, 0, 0)).ToString(3);

    /// <summary>La versión de Windows que toca instalar, o <c>null</c> si está al día.</summary>
    public static VersionWindows? Pendiente()
    {
        var v = Config.Actual.Version;
        // A missing version, or a code not above the running one, counts as up to date.
        if (v is null || v.Codigo <= CodigoActual) return null;
        // Only HTTPS download addresses are offered. Any other address is treated as nothing
        // pending.
        if (!v.UrlDescarga.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return null;
        return v;
    }

    /// <summary>Ofrece la actualización (le pregunta si hace falta).</summary>
    public static void Ofrecer(Window duena, bool manual = false)
    {
        var v = Pendiente();
        if (v is null)
        {
            if (manual) MessageBox.Show(duena, "Ya tienes la última versión (" + VersionActual + ").",
                                        "RalsaRex", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Automatic offers appear at most once per session, even if the user declined. A manual
        // check always shows the dialog.
        if (_ofrecida && !manual) return;
        _ofrecida = true;
        new ActualizarDialog(v) { Owner = duena }.ShowDialog();
    }

    /// <summary>Consulta la configuración de nuevo y propone lo mismo.</summary>
    public static async Task BuscarAsync(Window duena)
    {
        await Config.CargarAsync(App.Prefs);
        Ofrecer(duena, manual: true);
    }

    /// <summary>Baja el instalador a TEMP (<c>progreso</c> de 0 a 1); devuelve su ruta.</summary>
    public static async Task<string> DescargarAsync(VersionWindows v, IProgress<double> progreso,
                                                    CancellationToken ct)
    {
        // Uses Nombre, or Codigo when Nombre is empty. FileMode.Create overwrites an earlier
        // download with the same name.
        string destino = Path.Combine(Path.GetTempPath(), "RalsaRex-Setup-" + (v.Nombre.Length > 0 ? v.Nombre : v.Codigo.ToString()) + ".exe");
        using var http = Http.Nuevo(TimeSpan.FromMinutes(10));
        // ResponseHeadersRead returns before the body arrives, so the body is streamed and
        // progress can be reported as it is read.
        using var resp = await http.GetAsync(v.UrlDescarga, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        long total = resp.Content.Headers.ContentLength ?? -1;
        await using var entrada = await resp.Content.ReadAsStreamAsync(ct);
        await using var salida = new FileStream(destino, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true);
        var buf = new byte[65536];
        long leidos = 0;
        int n;
        while ((n = await entrada.ReadAsync(buf, ct)) > 0)
        {
            await salida.WriteAsync(buf.AsMemory(0, n), ct);
            leidos += n;
            // Without Content-Length nothing is reported, and the completeness check below is
            // skipped.
            if (total > 0) progreso.Report((double)leidos / total);
        }
        if (total > 0 && leidos != total) throw new IOException("Descarga incompleta");
        return destino;
    }

    /// <summary>Lanza el instalador silencioso y se cierra para que el asistente actualice.</summary>
    public static void Instalar(string ruta)
    {
        // Lo que manda es en qué carpeta estaba instalada esta copia: en Program Files se
        // reinstala por todo el equipo, en otro sitio en la carpeta del usuario.
        string? actual = Environment.ProcessPath;
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // An empty pf would make StartsWith match every path, hence the length check.
        bool local = pf.Length > 0 && actual?.StartsWith(pf, StringComparison.OrdinalIgnoreCase) == true;
        string alcance = local ? "/ALLUSERS" : "/CURRENTUSER";
        // /ACTUALIZACION=1 indica al instalador que se trata de una actualización.
        Process.Start(new ProcessStartInfo(ruta,
            $"/SILENT /SP- /NOCANCEL /CLOSEAPPLICATIONS {alcance} /ACTUALIZACION=1")
        { UseShellExecute = true });
        // Exits without waiting for the installer, so this process no longer holds its files.
        Application.Current.Shutdown();
    }
}
