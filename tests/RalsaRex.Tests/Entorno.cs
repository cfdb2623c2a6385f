using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using RalsaRex.Servicios;
using ServidorXtream;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RalsaRex.Tests;

/// <summary>Carpeta de datos temporal y servidor Xtream de pruebas, comunes a todas las pruebas.</summary>
internal static class Entorno
{
    public static Servidor Servidor { get; private set; } = null!;
    public static Sesion Sesion { get; private set; } = null!;

    /// <summary>
    /// Runs once when the test assembly loads, so Servidor and Sesion are set before any test reads
    /// them.
    /// </summary>
    [ModuleInitializer]
    internal static void Preparar()
    {
        // Prefs e Historial guardan en ApplicationData: una carpeta propia, que debe existir.
        string carpeta = Path.Combine(Path.GetTempPath(), "ralsarex-pruebas-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(carpeta);
        // On Unix, .NET takes ApplicationData from XDG_CONFIG_HOME. A new GUID folder per run
        // keeps files from earlier runs out.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", carpeta);

        Servidor = new Servidor(PuertoLibre());
        Servidor.Iniciar();
        var uri = new Uri(Servidor.Base);
        Sesion = new Sesion(uri.Host, uri.Port.ToString(), "http", Servidor.Usuario, Servidor.Clave);
    }

    public static int PuertoLibre()
    {
        // Port 0 lets the OS choose. Once the listener stops, nothing listens there, and tests
        // also use that as an unreachable address.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return puerto;
    }

    /// <summary>Lo que hace la app al entrar: configuración remota y catálogo.</summary>
    public static async Task<Catalogo> CatalogoAsync()
    {
        // This setting is process-wide and Config_SinServidor_MantieneLoDePrefs changes it too.
        // Test parallelization is disabled for the assembly, so the two never overlap.
        Environment.SetEnvironmentVariable("RALSAREX_CONFIG", Servidor.Base + "/datos.php");
        await Config.CargarAsync(App.Prefs);
        var cat = new Catalogo(Sesion);
        await cat.CargarVivoAsync();
        await cat.CargarVodAsync();
        return cat;
    }
}
