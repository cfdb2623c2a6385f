/*
 * Immutable record of a movie's full sheet, including rating, trailer, extension and duration in
 * seconds.
 */
namespace RalsaRex.Servicios;

public sealed record FichaPelicula(
    string Nombre,
    string Imagen,
    string Fondo,
    string Plot,
    string Reparto,
    string Director,
    string Genero,
    string Anio,
    double Rating,
    string Trailer,
    int DuracionSeg,
    string Extension);
