/*
 * Builds an HttpClient that follows up to five redirects, decompresses every supported encoding,
 * applies the given timeout to each request and sends Config.UserAgent.
 */
using System;
using System.Net;
using System.Net.Http;

namespace RalsaRex.Servicios;

public static class Http
{
    public static HttpClient Nuevo(TimeSpan lectura)
    {
        var cliente = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 5,
            AutomaticDecompression = DecompressionMethods.All,
        })
        {
            Timeout = lectura,
        };
        cliente.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", Config.UserAgent);
        return cliente;
    }
}
