/*
 * Declares an immutable record of version fields and a mutable settings class whose lists start
 * empty and whose strings start empty, except the title and subtitle.
 */
namespace RalsaRex.Servicios;

public sealed record VersionWindows(
    int Codigo,
    string Nombre,
    string UrlDescarga,
    string Mensaje,
    bool Forzar);

public sealed class ConfigRemota
{
    /// <summary>
    /// Stays null until assigned, since no default record is created for it, unlike the list
    /// properties.
    /// </summary>
    public VersionWindows? Version { get; set; }
    public List<string> Servidores { get; set; } = new();
    public string Logo { get; set; } = "";
    public string Fondo { get; set; } = "";
    public string ColorVelo { get; set; } = "";
    public string Titulo { get; set; } = "RalsaRex";
    public string Subtitulo { get; set; } = "Experiencia streaming moderna";
    public string MensajeArranque { get; set; } = "";
    public List<string> EndpointsMasVistos { get; set; } = new();
    public string FormatoDirecto { get; set; } = "";
}
