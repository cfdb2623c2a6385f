// Arranca el servidor Xtream de pruebas (sustituto del panel real): dotnet run -- [puerto]
using ServidorXtream;

int puerto = args.Length > 0 ? int.Parse(args[0]) : 8080;
using var servidor = new Servidor(puerto);
servidor.Iniciar();
Console.WriteLine($"Servidor Xtream de pruebas en {servidor.Base}  (configuración: {servidor.Base}/datos.php)");
Console.WriteLine($"Usuario de prueba: {servidor.Usuario}  Contraseña: {servidor.Clave}");
await Task.Delay(Timeout.Infinite);
