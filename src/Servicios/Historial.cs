/*
 * Keeps resume positions per item, a list of finished item ids and the last episode reached in
 * each series, stored as one JSON file in Prefs.Carpeta. Cargar reads it once. Borrar, MarcarVisto
 * and Guardar(Entrada, ...) change the in-memory state and then rewrite the whole file through
 * Guardar(), which first trims old positions and watched ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalsaRex.Servicios;

/// <summary>
/// Retomar por detrás. A 25 s del final ya es casi seguro que lo viste
/// entero: se borra el punto y no vuelve a salir.
/// </summary>
public sealed class Historial
{
    /// <summary>
    /// Enums such as TipoItem are written by name, so the file depends on member names.
    /// </summary>
    private static readonly JsonSerializerOptions Opciones = new()
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() },
    };

    private static string Ruta => Path.Combine(Prefs.Carpeta, "historial.json");

    public Dictionary<string, Entrada> Posiciones { get; set; } = new();
    public List<string> Vistos { get; set; } = new();

    /// <summary>Último episodio de cada serie, con su temporada y su capítulo.</summary>
    public Dictionary<string, UltimoCapitulo> Series { get; set; } = new();

    /// <summary>
    /// An exception, a missing file or JSON that deserializes to null all give an empty history, so
    /// an unreadable file is silently ignored.
    /// </summary>
    public static Historial Cargar()
    {
        try
        {
            if (File.Exists(Ruta))
            {
                return JsonSerializer.Deserialize<Historial>(File.ReadAllText(Ruta), Opciones) ?? new Historial();
            }
        }
        catch
        {
        }
        return new Historial();
    }

    public void Guardar()
    {
        try
        {
            Directory.CreateDirectory(Prefs.Carpeta);

            // Keeps the 250 entries with the newest Ts, so with 253 the three oldest go. Keys are
            // copied to a list first because removing from the dictionary while enumerating it
            // would throw.
            if (Posiciones.Count > 250)
            {
                foreach (var clave in Posiciones.OrderBy(p => p.Value.Ts).Take(Posiciones.Count - 250).Select(p => p.Key).ToList())
                {
                    Posiciones.Remove(clave);
                }
            }
            if (Vistos.Count > 800)
            {
                // Keeps the last 800 ids, and MarcarVisto appends, so the oldest marks are
                // dropped.
                Vistos = Vistos.Skip(Vistos.Count - 800).ToList();
            }

            // Writing a temporary file and moving it over the real one keeps the previous history
            // if the write fails. All errors are swallowed.
            var temporal = Ruta + ".tmp";
            File.WriteAllText(temporal, JsonSerializer.Serialize(this, Opciones));
            File.Move(temporal, Ruta, overwrite: true);
        }
        catch
        {
        }
    }

    public bool Visto(string id) => Vistos.Contains(id);

    public int PosicionGuardada(string id)
    {
        // A watched item resumes from 0 even if a stale position remains.
        if (Vistos.Contains(id) || !Posiciones.TryGetValue(id, out var entrada))
        {
            return 0;
        }
        return entrada.Pos;
    }

    public int DuracionGuardada(string id) =>
        Posiciones.TryGetValue(id, out var entrada) ? entrada.Dur : 0;

    public void Borrar(string id)
    {
        Posiciones.Remove(id);
        Vistos.Remove(id);
        Guardar();
    }

    /// <summary>Marca como visto y borra la posición.</summary>
    public void MarcarVisto(string id)
    {
        Posiciones.Remove(id);
        // Removing before adding moves an already-watched id to the end, so the 800-id trim keeps
        // it longest.
        Vistos.Remove(id);
        Vistos.Add(id);
        Guardar();
    }

    /// <summary>Anota la posición. Devuelve qué ha pasado: "visto", "pos" o "nada".</summary>
    public string Guardar(Entrada e, int posSeg, int durSeg, bool terminado)
    {
        if (e.Id.Length == 0)
        {
            return "nada";
        }

        AnotarSerie(e);

        // With durSeg 3600, any posSeg from 3575 counts as finished. With a duration of 0 only
        // terminado does.
        if (terminado || (durSeg > 0 && posSeg >= durSeg - 25))
        {
            MarcarVisto(e.Id);
            return "visto";
        }
        // Under 10 seconds there is nothing worth resuming, so any earlier position is dropped.
        if (posSeg < 10)
        {
            Posiciones.Remove(e.Id);
            Guardar();
            return "nada";
        }

        // Saving a position for a watched item takes it off the watched list.
        Vistos.Remove(e.Id);
        e.Pos = posSeg;
        e.Dur = durSeg;
        e.Ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        Posiciones[e.Id] = e;
        Guardar();
        return "pos";
    }

    /// <summary>De qué serie es y dónde va.</summary>
    private void AnotarSerie(Entrada e)
    {
        if (e.Tipo != TipoItem.Serie || e.SerieId.Length == 0)
        {
            return;
        }

        Series[e.SerieId] = new UltimoCapitulo
        {
            EpisodioId = e.Id,
            Temporada = e.Temporada,
            Capitulo = e.Capitulo,
            Ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        };
    }

    /// <summary>
    /// Up to 40 unfinished items with at least 10 seconds played, newest first.
    /// </summary>
    public List<Entrada> Recientes() =>
        Posiciones.Values.Where(e => e.Pos >= 10 && !Vistos.Contains(e.Id))
            .OrderByDescending(e => e.Ts).Take(40).ToList();

    public static string HMS(int seg)
    {
        if (seg < 0)
        {
            seg = 0;
        }
        // 3725 seconds gives 1:02:05. Below an hour the hours are left out, so 125 gives 02:05.
        var h = seg / 3600;
        var m = (seg % 3600) / 60;
        var s = seg % 60;
        return h > 0 ? $"{h}:{m:00}:{s:00}" : $"{m:00}:{s:00}";
    }

    public sealed class Entrada
    {
        public string Id { get; set; } = "";
        public TipoItem Tipo { get; set; }
        public string Titulo { get; set; } = "";
        public string Imagen { get; set; } = "";
        public string Extension { get; set; } = "";
        public int Pos { get; set; }
        public int Dur { get; set; }
        public long Ts { get; set; }

        // Datos de la serie: solo cuentan en capítulos de una serie.
        public string SerieId { get; set; } = "";
        public string SerieNombre { get; set; } = "";
        public int Temporada { get; set; }
        public int Capitulo { get; set; }
    }

    /// <summary>Adónde ha ido en una serie.</summary>
    public sealed class UltimoCapitulo
    {
        public string EpisodioId { get; set; } = "";
        public int Temporada { get; set; }
        public int Capitulo { get; set; }
        public long Ts { get; set; }
    }
}
