// Sustituto de la App de WPF para las pruebas: solo el estado estático que lee Catalogo.
using RalsaRex.Servicios;

namespace RalsaRex;

public static class App
{
    /// <summary>
    /// Static and shared by every test; TrabajosTests resets these before each test.
    /// </summary>
    public static Prefs Prefs { get; set; } = new();
    public static Historial Historial { get; set; } = new();
    public static bool ParentalDesbloqueado { get; set; }
}
