using System.Windows;
using RalsaRex.Servicios;

namespace RalsaRex;

/// <summary>
/// Orquesta la apertura de un reproductor: comprueba si hay progreso guardado
/// (15 s o más) y ofrece continuar o empezar; y abre el resto.
/// </summary>
public static class Reproductor
{
    /// <summary>
    /// The returned task completes only when the player window closes, or at once if the user
    /// cancels the resume question.
    /// </summary>
    public static async Task AbrirAsync(Window duena, Reproducible r)
    {
        if (r.Entrada is { } e)
        {
            int pos = App.Historial.PosicionGuardada(e.Id);
            // Below 15 seconds the item opens from the start without asking, and the saved
            // position is kept.
            if (pos >= 15)
            {
                var ask = new ReanudarDialog(r.Titulo, pos) { Owner = duena };
                ask.ShowDialog();
                switch (ask.Resultado)
                {
                    case ReanudarDialog.Opcion.Cancelar:
                        return;
                    case ReanudarDialog.Opcion.Reanudar:
                        r.Desde = pos;
                        break;
                    // Any answer other than cancel or resume starts from zero and deletes the
                    // saved position, so it is not offered again.
                    default:
                        App.Historial.Borrar(e.Id);
                        break;
                }
            }
        }
        // A null list with index -1 means there is no previous or next item to move to.
        var w = new PlayerWindow(r, null, -1) { Owner = duena };
        w.Show();
        await w.Cerrada;
    }

    /// <summary>Construye el reproductor directo de un canal.</summary>
    public static Reproducible DeCanal(Item canal) => new(
        Titulo: canal.Nombre,
        Urls: App.Sesion.UrlsCanal(canal.Id, App.Prefs.FormatoDirecto),
        EnVivo: true,
        Entrada: null,
        DuracionSeg: 0) { Canal = canal };

    /// <summary>
    /// Abre un canal en directo junto con la lista en la que está, para poder
    /// pasar al siguiente o al anterior. No abre nada si la categoría no está permitida.
    /// </summary>
    public static Task AbrirCanalAsync(Window duena, Item canal, List<Item> lista)
    {
        // Only an explicit false blocks. With no main window the comparison sees null, and the
        // channel opens anyway.
        if (MainWindow.Instancia?.PermitirCategoria(TipoItem.Canal, canal.CategoriaId) == false)
            return Task.CompletedTask;
        App.Prefs.AnotarCanal(canal.Id);
        // FindIndex gives -1 when the channel is not in lista.
        var w = new PlayerWindow(DeCanal(canal), lista, lista.FindIndex(c => c.Id == canal.Id)) { Owner = duena };
        w.Show();
        return w.Cerrada;
    }

    // MARK: - Historial

    public static Historial.Entrada EntradaPelicula(Item it, string ext, string titulo = "") => new()
    {
        Id = it.Id,
        Tipo = TipoItem.Pelicula,
        Titulo = titulo.Length > 0 ? titulo : it.Nombre,
        Imagen = it.Imagen,
        Extension = string.IsNullOrWhiteSpace(ext) ? it.Extension : ext,
    };

    /// <summary>
    /// When the episode has no image, the series image is used instead.
    /// </summary>
    public static Historial.Entrada EntradaEpisodio(Item serie, Episodio e, string nombreSerie, string imagenSerie) => new()
    {
        Id = e.Id,
        Tipo = TipoItem.Serie,
        Titulo = nombreSerie + " - " + e.Etiqueta,
        Imagen = e.Imagen.Length > 0 ? e.Imagen : imagenSerie,
        Extension = e.Extension,
        SerieId = serie.Id,
        SerieNombre = nombreSerie,
        Temporada = e.Temporada,
        Capitulo = e.Numero,
    };

    /// <summary>Abre la ficha adecuada (película o serie). No abre nada si la categoría no está permitida.</summary>
    public static void AbrirFicha(Window duena, Item it)
    {
        // As in AbrirCanalAsync, a null main window does not block. Types other than movie or
        // series open nothing.
        if (MainWindow.Instancia?.PermitirCategoria(it.Tipo, it.CategoriaId) == false) return;
        if (it.Tipo == TipoItem.Pelicula)
            new DetallePeliculaWindow(it) { Owner = duena }.ShowDialog();
        else if (it.Tipo == TipoItem.Serie)
            new DetalleSerieWindow(it) { Owner = duena }.ShowDialog();
    }
}
