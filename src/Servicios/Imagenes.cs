using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace RalsaRex.Servicios;

/// <summary>
/// Carga perezosa de imágenes. DecodePixelWidth es lo que mantiene esto
/// fluido: sin ello, un escaparate de cientos de pósters remotos a resolución
/// real revienta la memoria y la CPU.
/// </summary>
public static class Imagenes
{
    private static readonly Dictionary<string, BitmapImage> Cache = new();

    public static BitmapImage? Obtener(string? url, int ancho)
    {
        // The prefix check also admits https. Anything else returns null and caches nothing.
        if (string.IsNullOrWhiteSpace(url) || !url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Una BitmapImage se crea en el hilo del dispatcher; desde otro hilo
        // se salta a él.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            // Invoke blocks the calling thread until the dispatcher has built or found the image.
            return dispatcher.Invoke(() => Obtener(url, ancho));
        }

        // Width is part of the key, so one poster at two widths is downloaded and decoded twice.
        var clave = url + "|" + ancho;
        lock (Cache)
        {
            if (Cache.TryGetValue(clave, out var existente))
            {
                // Misma instancia: no descarga dos veces.
                return existente;
            }

            try
            {
                var imagen = new BitmapImage();
                imagen.BeginInit();
                imagen.UriSource = new Uri(url);
                // Widths of 400 or more decode at full resolution.
                if (ancho < 400)
                {
                    imagen.DecodePixelWidth = ancho;
                }
                // OnLoad keeps the decoded pixels in memory, so the image does not depend on the
                // stream after loading.
                imagen.CacheOption = BitmapCacheOption.OnLoad;
                imagen.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                imagen.EndInit();

                // EndInit no falla si el host no responde: la descarga pasa en
                // segundo plano, así que los errores quedan escritos aquí.
                imagen.DownloadFailed += (_, e) =>
                {
                    lock (Cache) Cache.Remove(clave);   // que la próxima vez se intente de nuevo
                    Registrar("descarga fallida", url, e.ErrorException?.Message);
                };
                imagen.DecodeFailed += (_, e) => Registrar("decodificacion fallida", url, e.ErrorException?.Message);

                // Past 4000 the whole cache is dropped at once. Images already handed out stay
                // usable, but they will be downloaded again.
                if (Cache.Count > 4000)
                {
                    Cache.Clear();
                }
                Cache[clave] = imagen;
                return imagen;
            }
            catch (Exception error)
            {
                Registrar("no se pudo crear", url, error.Message);
                return null;
            }
        }
    }

    private static void Registrar(string que, string url, string? detalle)
    {
        try
        {
            Directory.CreateDirectory(Prefs.Carpeta);
            File.AppendAllText(
                Path.Combine(Prefs.Carpeta, "imagenes.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {que}: {url} {detalle}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
