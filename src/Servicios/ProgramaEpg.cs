/*
 * A guide entry with times in Unix milliseconds; each computed property reads the current clock,
 * so its value changes between reads.
 */
namespace RalsaRex.Servicios;

public sealed record ProgramaEpg(string Titulo, string Descripcion, long InicioMs, long FinMs)
{
    public bool Ahora
    {
        get
        {
            long ahora = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The end is exclusive, so a programme whose end time has just been reached is no
            // longer current.
            return ahora >= InicioMs && ahora < FinMs;
        }
    }

    public string Rango =>
        $"{DateTimeOffset.FromUnixTimeMilliseconds(InicioMs).ToLocalTime():HH:mm} - " +
        $"{DateTimeOffset.FromUnixTimeMilliseconds(FinMs).ToLocalTime():HH:mm}";

    public double Progreso
    {
        get
        {
            long ahora = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (FinMs <= InicioMs) return 0;
            // Example: 30 of 60 minutes elapsed gives 0.5; before the start it clamps to 0, after
            // the end to 1.
            return Math.Clamp((double)(ahora - InicioMs) / (FinMs - InicioMs), 0, 1);
        }
    }
}
