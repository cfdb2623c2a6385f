using RalsaRex.Servicios;

namespace RalsaRex;

/// <summary>
/// Lo que sabe reproducir un reproductor: una lista de direcciones y,
/// si la fuente es una lista (un canal), una función para obtener la siguiente.
/// </summary>
public sealed record Reproducible
{
    /// <summary>Antes de reproducir se salta hasta esta posición (segundos).</summary>
    public int Desde { get; set; }
    /// <summary>
    /// Parameter names match the properties, so callers can pass named arguments as DeCanal does.
    /// Desde, Siguiente, Canal and Subtitulo are not in the constructor and are set afterwards or
    /// through an initializer.
    /// </summary>
    public Reproducible(string Titulo, List<string> Urls, bool EnVivo,
                        Historial.Entrada? Entrada, int DuracionSeg)
    {
        this.Titulo = Titulo;
        this.Urls = Urls;
        this.EnVivo = EnVivo;
        this.Entrada = Entrada;
        this.DuracionSeg = DuracionSeg;
    }

    public string Titulo { get; init; }
    public List<string> Urls { get; init; }
    public bool EnVivo { get; init; }
    public Historial.Entrada? Entrada { get; init; }
    public int DuracionSeg { get; init; }

    /// <summary>Si no es null, el reproductor la usa para pedir la siguiente.</summary>
    public Func<Reproducible>? Siguiente { get; set; }

    /// <summary>Canal que se reproduce, si lo es.</summary>
    public Item? Canal { get; set; }

    /// <summary>Aviso corto bajo el título.</summary>
    public string Subtitulo { get; set; } = "";
}
