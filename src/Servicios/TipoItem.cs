/*
 * Defines three item kinds, each with an explicit integer value starting at zero.
 */
namespace RalsaRex.Servicios;

public enum TipoItem
{
    Canal = 0,
    Pelicula = 1,
    Serie = 2,
}
