using System.Net.Http;
using System.Text.Json;

namespace RalsaRex.Servicios;

public sealed class ErrorXtream(string m) : Exception(m);

public sealed record Sesion(string Host, string Puerto, string Protocolo, string Usuario, string Clave)
{
    private bool PuertoPorDefecto =>
        (Protocolo == "http" && Puerto == "80") || (Protocolo == "https" && Puerto == "443");

    public string Base => PuertoPorDefecto ? Protocolo + "://" + Host : $"{Protocolo}://{Host}:{Puerto}";

    public string Api(string? accion = null, string extra = "")
    {
        string u = Uri.EscapeDataString(Usuario), p = Uri.EscapeDataString(Clave);
        string act = accion is null ? "" : "&action=" + accion;
        return $"{Base}/player_api.php?username={u}&password={p}{act}{extra}";
    }

    public List<string> UrlsCanal(string id, string formato = "auto")
    {
        string m3u8 = $"{Base}/live/{Usuario}/{Clave}/{id}.m3u8";
        string ts = $"{Base}/live/{Usuario}/{Clave}/{id}.ts";
        return formato == "ts" ? [ts, m3u8] : [m3u8, ts];
    }

    public string UrlPelicula(string id, string ext) =>
        $"{Base}/movie/{Usuario}/{Clave}/{id}.{(string.IsNullOrWhiteSpace(ext) ? "mp4" : ext)}";

    public string UrlEpisodio(string id, string ext) =>
        $"{Base}/series/{Usuario}/{Clave}/{id}.{(string.IsNullOrWhiteSpace(ext) ? "mp4" : ext)}";
}

public sealed record InfoCuenta(string Usuario, string Estado, string Conexiones, string Expira);
