using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace RalsaRex.Servicios;

/// <summary>
/// Lo que se mide es el monitor donde está la ventana, no el principal.
/// </summary>
public static class Pantallas
{
    private const uint MonitorMasCercano = 2;

    public static Rect MonitorDe(Window ventana)
    {
        var ventanaNativa = new WindowInteropHelper(ventana).Handle;
        var datos = new InfoMonitor { Tamano = Marshal.SizeOf<InfoMonitor>() };
        if (ventanaNativa == IntPtr.Zero || !GetMonitorInfo(MonitorFromWindow(ventanaNativa, MonitorMasCercano), ref datos))
        {
            return new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);
        }

        // Las coordenadas vienen en píxeles físicos. Hay que escalarlas por el
        // DPI del monitor al que saldrá la ventana: si no, a 150 % de escala
        // saldría fuera de la pantalla y la ventana cae al monitor equivocado.
        var destino = PresentationSource.FromVisual(ventana)?.CompositionTarget?.TransformFromDevice
            ?? System.Windows.Media.Matrix.Identity;
        var izquierda = destino.Transform(new Point(datos.Monitor.Izq, datos.Monitor.Arriba));
        var derecha = destino.Transform(new Point(datos.Monitor.Der, datos.Monitor.Abajo));

        return new Rect(izquierda, derecha);
    }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr ventana, uint opciones);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref InfoMonitor info);

    [StructLayout(LayoutKind.Sequential)]
    private struct Rectangulo
    {
        public int Izq, Arriba, Der, Abajo;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct InfoMonitor
    {
        public int Tamano;
        public Rectangulo Monitor;
        public Rectangulo AreaTrabajo;
        public uint Opciones;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Nombre;
    }
}
