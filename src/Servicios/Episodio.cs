/*
 * Immutable record of one series episode, its display data and seconds.
 */
namespace RalsaRex.Servicios;

public sealed record Episodio(
    string Id,
    int Numero,
    int Temporada,
    string Etiqueta,
    string Imagen,
    string Extension,
    string Plot,
    int DuracionSeg);
