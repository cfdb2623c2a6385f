/*
 * Holds the app's user settings and persists them as indented JSON in config.json under the user's
 * application-data folder, with enums written by name. Cargar falls back to defaults when the file
 * is missing or unreadable, and Guardar writes the whole object at once. GuardarSesion,
 * AlternarFavorito and AnotarCanal save right after changing state, but plain property setters do
 * not. The password is kept only as DPAPI-encrypted Base64 and is decrypted on each read of Clave.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalsaRex.Servicios;

public sealed class Prefs
{
    private static readonly JsonSerializerOptions Opciones = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string Carpeta => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalsaRex");
    private static string Ruta => Path.Combine(Carpeta, "config.json");

    // --- Sesión (host/puerto/usuario y contraseña cifrada con DPAPI) ---
    public string Host { get; set; } = "";
    public string Puerto { get; set; } = "80";
    public string Protocolo { get; set; } = "http";
    public string Usuario { get; set; } = "";
    /// <summary>
    /// Only this encrypted form is serialized. Clave is ignored by JSON, so the plain password
    /// never reaches the file.
    /// </summary>
    public string ClaveProtegida { get; set; } = "";

    [JsonIgnore]
    public string Clave
    {
        // Yields an empty string when the stored value cannot be decrypted, for instance under
        // another Windows account.
        get => Desproteger(ClaveProtegida);
        set => ClaveProtegida = Proteger(value);
    }

    /// <summary>
    /// A session needs only a host and a user; an empty password still counts.
    /// </summary>
    [JsonIgnore]
    public bool HaySesion => Host.Length > 0 && Usuario.Length > 0;

    // --- Interfaz ---
    public List<string> Servidores { get; set; } = [];
    public string Logo { get; set; } = "";
    public string Fondo { get; set; } = "";
    public string TituloApp { get; set; } = "RalsaRex";
    public string SubtituloApp { get; set; } = "Experiencia streaming moderna";
    public List<Favorito> Favoritos { get; set; } = [];
    public List<string> CanalesRecientes { get; set; } = [];
    public bool VentanaMaximizada { get; set; }
    public double VentanaAncho { get; set; } = 1280;
    public double VentanaAlto { get; set; } = 760;

    // --- Reproductor ---
    public int Volumen { get; set; } = 80;
    public string FormatoDirecto { get; set; } = "auto";
    public string Decodificador { get; set; } = "auto";
    public int Bufer { get; set; } = 2;

    // --- Control parental ---
    public bool ParentalPreguntado { get; set; }
    public string PinHash { get; set; } = "";
    [JsonIgnore]
    public bool HayPin => PinHash.Length > 0;
    public HashSet<string> BloqueadasVivo { get; set; } = [];
    public HashSet<string> BloqueadasPeliculas { get; set; } = [];
    public HashSet<string> BloqueadasSeries { get; set; } = [];

    /// <summary>
    /// Built anew on each access, which decrypts the password every time.
    /// </summary>
    [JsonIgnore]
    public Sesion? Sesion => HaySesion
        ? new Sesion(Host, Puerto, Protocolo, Usuario, Clave)
        : null;

    // --- Persistencia ---

    public void GuardarSesion(Sesion? s)
    {
        // Clearing restores the same defaults the property initializers use.
        if (s is null) { Host = ""; Puerto = "80"; Protocolo = "http"; Usuario = ""; ClaveProtegida = ""; }
        else { Host = s.Host; Puerto = s.Puerto; Protocolo = s.Protocolo; Usuario = s.Usuario; Clave = s.Clave; }
        Guardar();
    }

    public static Prefs Cargar()
    {
        try
        {
            // Fields absent from the JSON keep their initializer defaults, and a literal null
            // document also yields a fresh Prefs.
            if (File.Exists(Ruta))
                return JsonSerializer.Deserialize<Prefs>(File.ReadAllText(Ruta), Opciones) ?? new Prefs();
        }
        catch { /* config corrupta → arrancar de cero */ }
        return new Prefs();
    }

    public void Guardar()
    {
        try
        {
            Directory.CreateDirectory(Carpeta);
            // Writing to a temporary file and then moving it over config.json keeps the previous
            // file whole if the write fails partway. Failures are swallowed, so unsaved changes
            // then live only in memory.
            string tmp = Ruta + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Opciones));
            File.Move(tmp, Ruta, overwrite: true);
        }
        catch { /* disco lleno o sin permisos: no tumbar la app por guardar */ }
    }

    // --- Favoritos ---

    public bool EsFavorito(string id, TipoItem tipo)
        => Favoritos.Any(f => f.Id == id && f.Tipo == tipo);

    /// <returns>true si quedó como favorito.</returns>
    public bool AlternarFavorito(Item it)
    {
        // A favorite is identified by Id together with Tipo, so a movie and a series that share an
        // Id are separate entries.
        int i = Favoritos.FindIndex(f => f.Id == it.Id && f.Tipo == it.Tipo);
        bool queda;
        if (i >= 0) { Favoritos.RemoveAt(i); queda = false; }
        else
        {
            // New favorites go to the front, so the list runs newest first.
            Favoritos.Insert(0, new Favorito
            {
                Id = it.Id, Nombre = it.Nombre, Imagen = it.Imagen,
                Tipo = it.Tipo, Extension = it.Extension, CategoriaId = it.CategoriaId,
            });
            queda = true;
        }
        // Caps the list at 200 by dropping from the end, where the oldest entries are: a list of
        // 201 loses index 200.
        if (Favoritos.Count > 200) Favoritos.RemoveRange(200, Favoritos.Count - 200);
        Guardar();
        return queda;
    }

    public void AnotarCanal(string id)
    {
        // Removing first moves an already recent channel to the front instead of duplicating it.
        // The list keeps only the 20 latest.
        CanalesRecientes.Remove(id);
        CanalesRecientes.Insert(0, id);
        if (CanalesRecientes.Count > 20) CanalesRecientes.RemoveRange(20, CanalesRecientes.Count - 20);
        Guardar();
    }

    // --- Control parental ---

    /// Salt fijo + SHA256: evita guardar el PIN en claro en el JSON.
    public static string HashPin(string pin)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("ralsarex:" + pin)));

    /// <summary>
    /// With no PIN set, every input is rejected, including an empty one. The comparison is exact,
    /// so PinHash must hold HashPin's uppercase hex output.
    /// </summary>
    public bool PinCorrecto(string pin) => HayPin && HashPin(pin) == PinHash;

    /// <summary>
    /// Returns the live set, so edits made through it change Prefs but are saved only by a later
    /// Guardar. Any type other than Canal and Pelicula uses the series set.
    /// </summary>
    public HashSet<string> Bloqueadas(TipoItem tipo) => tipo switch
    {
        TipoItem.Canal => BloqueadasVivo,
        TipoItem.Pelicula => BloqueadasPeliculas,
        _ => BloqueadasSeries,
    };

    // --- DPAPI: cifra "para este usuario de Windows", sin clave maestra que
    // custodiar. No protege de malware corriendo bajo ese mismo usuario.
    private static string Proteger(string s)
        => s.Length == 0 ? ""
           : Convert.ToBase64String(
               ProtectedData.Protect(Encoding.UTF8.GetBytes(s), null, DataProtectionScope.CurrentUser));

    private static string Desproteger(string b64)
    {
        // Mirrors Proteger, which maps an empty password to an empty string.
        if (b64.Length == 0) return "";
        try
        {
            return Encoding.UTF8.GetString(
                ProtectedData.Unprotect(Convert.FromBase64String(b64), null, DataProtectionScope.CurrentUser));
        }
        catch { return ""; }
    }
}

public sealed class Favorito
{
    public string Id { get; set; } = "";
    public string Nombre { get; set; } = "";
    public string Imagen { get; set; } = "";
    public TipoItem Tipo { get; set; }
    public string Extension { get; set; } = "";
    public string CategoriaId { get; set; } = "";

    public Item ComoItem() => new(Id, Nombre, Imagen, Extension, CategoriaId, Tipo);
}
