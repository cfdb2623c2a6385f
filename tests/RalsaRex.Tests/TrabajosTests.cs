/*
 * Integration tests that run each job against the test Xtream server started by Entorno. Expected
 * values come from that server's data. Tests run one at a time and share the static App state, so
 * the constructor resets that state before each test.
 */
using RalsaRex.Servicios;
using Xunit;

namespace RalsaRex.Tests;

/// <summary>Cada trabajo de la app contra el servidor Xtream de pruebas.</summary>
public class TrabajosTests
{
    /// <summary>
    /// Catalogo reads App.Prefs, App.Historial and ParentalDesbloqueado.
    /// Navegar_FiltrarBuscarYBloqueos changes them, so every test starts from fresh values.
    /// </summary>
    public TrabajosTests()
    {
        App.Prefs = new Prefs();
        App.Historial = new Historial();
        App.ParentalDesbloqueado = false;
    }

    [Fact]
    public async Task Cuenta_DaEstadoConexionesYCaducidad_YNullConClaveMala()
    {
        // Conexiones reads as "active / max", and Expira is the Unix-seconds expiry shown as a
        // local dd/MM/yyyy date. A wrong password makes CuentaAsync return null instead of
        // throwing.
        var c = await Xtream.CuentaAsync(Entorno.Sesion);
        Assert.NotNull(c);
        Assert.Equal("Active", c.Estado);
        Assert.Equal("0 / 2", c.Conexiones);
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1924905600).ToLocalTime().ToString("dd/MM/yyyy"), c.Expira);

        Assert.Null(await Xtream.CuentaAsync(Entorno.Sesion with { Clave = "mala" }));
    }

    [Fact]
    public async Task Carga_ConfigRemotaYCatalogo()
    {
        // CatalogoAsync repeats the app's startup order: remote configuration from datos.php
        // first, then live and VOD loading.
        var cat = await Entorno.CatalogoAsync();

        string b = Entorno.Servidor.Base;
        Assert.Equal([b], Config.Actual.Servidores);
        Assert.Equal("RalsaRex Demo", Config.Actual.Titulo);
        Assert.Equal(b + "/most_viewed.php?limit=120", Config.Actual.EndpointsMasVistos[0]);
        Assert.Equal("RalsaRex Demo", Prefs.Cargar().TituloApp);   // guardada para la próxima vez

        // Las de sistema primero; "Música" no tiene canales y no sale.
        Assert.Equal(["", "Fav", "MostViewed", "1", "2", "3"], cat.CategoriasVivo.Select(c => c.Id));
        // El ranking del servidor, sin el canal de adultos.
        Assert.Equal(["201", "202", "101", "102"], cat.MasVistos.Select(c => c.Id));
        // Movie and series categories also start with the system ids "" and "Fav", followed by the
        // server's ids.
        Assert.Equal(["", "Fav", "353", "377"], cat.CategoriasPeliculas.Select(c => c.Id));
        Assert.Equal(["", "Fav", "300", "326"], cat.CategoriasSeries.Select(c => c.Id));
        // Both flags must be set once both loads have finished.
        Assert.True(cat.CanalesListos && cat.VodListo);
    }

    [Fact]
    public async Task Carga_ConClaveMala_LanzaErrorXtream()
    {
        // A wrong password makes the live load throw ErrorXtream. MainWindow.CargarAsync catches
        // that type and shows a message.
        var cat = new Catalogo(Entorno.Sesion with { Clave = "mala" });
        await Assert.ThrowsAsync<ErrorXtream>(() => cat.CargarVivoAsync());
    }

    [Fact]
    public async Task Config_SinServidor_MantieneLoDePrefs()
    {
        // The port comes from PuertoLibre and is already closed, so the configuration request
        // fails. Config must then fall back to the servers and title stored in Prefs, while still
        // providing default EndpointsMasVistos.
        Environment.SetEnvironmentVariable("RALSAREX_CONFIG", $"http://127.0.0.1:{Entorno.PuertoLibre()}/datos.php");
        var prefs = new Prefs { Servidores = ["http://guardado.example"], TituloApp = "Guardado" };

        var cfg = await Config.CargarAsync(prefs);

        Assert.Equal(["http://guardado.example"], cfg.Servidores);
        Assert.Equal("Guardado", cfg.Titulo);
        Assert.NotEmpty(cfg.EndpointsMasVistos);
    }

    [Fact]
    public async Task Navegar_FiltrarBuscarYBloqueos()
    {
        var cat = await Entorno.CatalogoAsync();

        // Filtrar matches the main category or any entry in category_ids. Buscar ignores
        // surrounding spaces and letter case, as "  CAMARA " finding 1002 shows.
        Assert.Equal(["101", "102"], cat.Filtrar(TipoItem.Canal, "1").Select(c => c.Id));
        // category_ids: la película 1001 está también en "Acción".
        Assert.Equal(["1001", "1002"], cat.Filtrar(TipoItem.Pelicula, "377").Select(c => c.Id));
        Assert.Equal(["1002"], cat.Buscar(TipoItem.Pelicula, "  CAMARA ").Select(c => c.Id));
        Assert.Equal(["202"], cat.Buscar(TipoItem.Canal, "futbol").Select(c => c.Id));

        // Adultos fuera de "Todos" y de la búsqueda hasta desbloquear.
        Assert.DoesNotContain(cat.Filtrar(TipoItem.Canal, ""), c => c.Id == "301");
        Assert.Empty(cat.Buscar(TipoItem.Canal, "noche"));
        // Adding "2" to BloqueadasVivo takes that category's channels out of the "" list and makes
        // Bloqueada true.
        App.Prefs.BloqueadasVivo.Add("2");
        Assert.Equal(["101", "102"], cat.Filtrar(TipoItem.Canal, "").Select(c => c.Id));
        Assert.True(cat.Bloqueada("2", TipoItem.Canal));

        // Once unlocked, all 5 channels show, and the adult channel 301 becomes searchable.
        App.ParentalDesbloqueado = true;
        Assert.Equal(5, cat.Filtrar(TipoItem.Canal, "").Count);
        Assert.Equal(["301"], cat.Buscar(TipoItem.Canal, "noche").Select(c => c.Id));
    }

    [Fact]
    public async Task Detalles_SerieEnOrden_PeliculaYGuia()
    {
        // Seasons are keyed 1 and 2, with season 1's episodes in order. TotalEpisodios counts all
        // 4 across seasons. An unknown id gives null rather than an error.
        var serie = await Xtream.FichaSerieAsync(Entorno.Sesion, "2001");
        Assert.NotNull(serie);
        Assert.Equal([1, 2], serie.Temporadas.Keys);
        Assert.Equal(["5001", "5002", "5003"], serie.Temporadas[1].Select(e => e.Id));
        Assert.Equal(4, serie.TotalEpisodios);
        Assert.Equal(("La Casa del Río", 2640), (serie.Nombre, serie.Temporadas[1][0].DuracionSeg));
        Assert.Null(await Xtream.FichaSerieAsync(Entorno.Sesion, "9999"));

        var peli = await Xtream.FichaPeliculaAsync(Entorno.Sesion, "1001");
        Assert.NotNull(peli);
        Assert.Equal(("mkv", 6480, "Ana Ruiz", "dQw4w9WgXcQ"), (peli.Extension, peli.DuracionSeg, peli.Director, peli.Trailer));
        Assert.Null(await Xtream.FichaPeliculaAsync(Entorno.Sesion, "9999"));

        // The guide must start on the hour, with each entry lasting 3,600,000 ms and ending where
        // the next begins. The first entry is the one airing now.
        var epg = await Xtream.EpgAsync(Entorno.Sesion, "101", default);
        Assert.Equal(["Edición matinal", "Economía al día", "Entrevista"], epg.Select(p => p.Titulo));
        Assert.Equal("Las noticias del día.", epg[0].Descripcion);
        Assert.Equal(0, epg[0].InicioMs % 3_600_000);             // desde la hora en punto
        Assert.Equal(3_600_000, epg[0].FinMs - epg[0].InicioMs);
        Assert.Equal(epg[0].FinMs, epg[1].InicioMs);
        Assert.True(epg[0].Ahora);
    }

    [Fact]
    public async Task Guia_FallaVacia_PeroLaCancelacionSeLanza()
    {
        // An unreachable port yields an empty guide, but a token that is already cancelled must
        // still throw OperationCanceledException.
        Assert.Empty(await Xtream.EpgAsync(Entorno.Sesion with { Puerto = Entorno.PuertoLibre().ToString() }, "101", default));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => Xtream.EpgAsync(Entorno.Sesion, "101", new CancellationToken(true)));
    }
}
