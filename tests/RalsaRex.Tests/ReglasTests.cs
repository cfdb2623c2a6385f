/*
 * Unit tests for the rules in Historial, Prefs, Sesion and Catalogo's event-name parsing, run with
 * no server. Each test builds its own objects. Saves from Historial and Prefs go to the temporary
 * data folder that Entorno prepares before any test runs.
 */
using RalsaRex.Servicios;
using Xunit;

namespace RalsaRex.Tests;

/// <summary>Las reglas en las que se apoyan las pantallas.</summary>
public class ReglasTests
{
    [Fact]
    public void Historial_Guardar_PosicionVistoNadaYSerie()
    {
        var h = new Historial();
        var peli = new Historial.Entrada { Id = "1001", Tipo = TipoItem.Pelicula };

        // 600 of 6480 s returns "pos" and keeps the position. 6460 is 20 s from the end, inside
        // the 25 s margin, so it returns "visto" and the stored position falls back to 0.
        Assert.Equal("pos", h.Guardar(peli, 600, 6480, false));
        Assert.Equal(600, h.PosicionGuardada("1001"));
        Assert.Equal("visto", h.Guardar(peli, 6460, 6480, false));   // a menos de 25 s del final
        Assert.True(h.Visto("1001"));
        Assert.Equal(0, h.PosicionGuardada("1001"));
        // 9 s into 5400 returns "nada", so nothing is kept. With the last argument true, a zero
        // duration still returns "visto".
        Assert.Equal("nada", h.Guardar(new Historial.Entrada { Id = "1002" }, 9, 5400, false));
        Assert.Equal("visto", h.Guardar(new Historial.Entrada { Id = "1003" }, 30, 0, true));

        // An episode also records series progress under its SerieId. Only 5002 appears in
        // Recientes, even though 1001, 1002 and 1003 were saved earlier.
        var ep = new Historial.Entrada { Id = "5002", Tipo = TipoItem.Serie, SerieId = "2001", Temporada = 1, Capitulo = 2 };
        h.Guardar(ep, 120, 2700, false);
        Assert.Equal(("5002", 1, 2), (h.Series["2001"].EpisodioId, h.Series["2001"].Temporada, h.Series["2001"].Capitulo));
        Assert.Equal(["5002"], h.Recientes().Select(e => e.Id));

        // A fresh Historial.Cargar sees the episode position, so Guardar must already have written
        // it to disk.
        Assert.Equal(120, Historial.Cargar().PosicionGuardada("5002"));   // se guardó en disco
    }

    [Fact]
    public void Prefs_FavoritosYCanalesRecientes()
    {
        var p = new Prefs();
        var canal = new Item("101", "Noticias 24", "", "", "1", TipoItem.Canal);

        // AlternarFavorito returns true when it adds and false when it removes. Favorites match on
        // both id and type.
        Assert.True(p.AlternarFavorito(canal));
        Assert.True(p.EsFavorito("101", TipoItem.Canal));
        Assert.False(p.EsFavorito("101", TipoItem.Pelicula));
        Assert.Equal(canal, p.Favoritos[0].ComoItem());
        Assert.False(p.AlternarFavorito(canal));
        Assert.Empty(p.Favoritos);

        // After 25 channels the list keeps 20, newest first. Noting "10" again moves it to the
        // front without duplicating it, giving 10, 24, 23.
        for (int i = 0; i < 25; i++) p.AnotarCanal(i.ToString());
        p.AnotarCanal("10");
        Assert.Equal(20, p.CanalesRecientes.Count);
        Assert.Equal(["10", "24", "23"], p.CanalesRecientes.Take(3));
    }

    [Fact]
    public void Prefs_Guardar_NoEscribeLaClaveEnClaro()
    {
        // The saved JSON must have no "Clave" key, yet the other fields still load back.
        new Prefs { Host = "servidor.example", Usuario = "demo" }.Guardar();

        Assert.DoesNotContain("\"Clave\"", File.ReadAllText(Path.Combine(Prefs.Carpeta, "config.json")));
        Assert.Equal("demo", Prefs.Cargar().Usuario);
    }

    [Fact]
    public void Prefs_Pin()
    {
        var p = new Prefs();
        // With no PinHash set, even an empty PIN is rejected. PinCorrecto compares against the
        // HashPin output stored in PinHash.
        Assert.False(p.PinCorrecto(""));           // sin PIN nada vale
        p.PinHash = Prefs.HashPin("1234");
        Assert.True(p.PinCorrecto("1234"));
        Assert.False(p.PinCorrecto("4321"));
    }

    [Fact]
    public void Sesion_UrlsDeVideo_LlevanUsuarioYClaveEscapados()
    {
        // The user name and password contain a space, '/', '#' and '?'. They must be escaped so
        // that each stays a single path segment: segments 2 and 3 after unescaping, in every
        // channel, movie and episode URL.
        var s = new Sesion("servidor.example", "8080", "http", "ana maria", "c/l#a?ve");
        foreach (string url in s.UrlsCanal("101").Append(s.UrlPelicula("1001", "mkv")).Append(s.UrlEpisodio("5001", "")))
        {
            string[] segmentos = new Uri(url).Segments.Select(x => Uri.UnescapeDataString(x.TrimEnd('/'))).ToArray();
            Assert.Equal(["ana maria", "c/l#a?ve"], segmentos[2..4]);
        }
    }

    [Fact]
    public void HoraEvento_MesEnTextoYEnNumero()
    {
        // HoraEvento takes the current year. "22-mar 7:00 PM" gives March 22 at 19:00, and "12/25
        // 12:30 am" gives December 25 at 00:30. A name with no date gives null, and NombreEvento
        // drops only the bracketed prefix.
        int anio = DateTime.Now.Year;
        Assert.Equal(new DateTime(anio, 3, 22, 19, 0, 0), Catalogo.HoraEvento("[LIGA] | 22-mar 7:00 PM - Final"));
        Assert.Equal(new DateTime(anio, 12, 25, 0, 30, 0), Catalogo.HoraEvento("Navidad 12/25 12:30 am"));
        Assert.Null(Catalogo.HoraEvento("Noticias 24"));
        Assert.Equal("| 22-mar 7:00 PM - Final", Catalogo.NombreEvento("[LIGA] | 22-mar 7:00 PM - Final"));
    }
}
