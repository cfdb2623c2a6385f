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

    /// <summary>Cómo estaba cada ventana antes de pasar a pantalla completa.</summary>
    private sealed record Antes(WindowStyle Estilo, WindowState Estado, ResizeMode Tamano, Rect Marco);

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Window, Antes> Completas = new();

    public static bool EnCompleta(Window ventana) => Completas.TryGetValue(ventana, out _);

    /// <summary>Pasa la ventana a pantalla completa sobre su monitor, o la devuelve a como estaba.</summary>
    public static void AlternarCompleta(Window ventana)
    {
        if (Completas.TryGetValue(ventana, out var antes))
        {
            Completas.Remove(ventana);
            ventana.WindowStyle = antes.Estilo;
            ventana.ResizeMode = antes.Tamano;
            (ventana.Left, ventana.Top, ventana.Width, ventana.Height) = (antes.Marco.Left, antes.Marco.Top, antes.Marco.Width, antes.Marco.Height);
            ventana.WindowState = antes.Estado;
            return;
        }
        var monitor = MonitorDe(ventana);
        Completas.Add(ventana, new Antes(ventana.WindowStyle, ventana.WindowState, ventana.ResizeMode,
            new Rect(ventana.Left, ventana.Top, ventana.Width, ventana.Height)));
        ventana.WindowState = WindowState.Normal;
        ventana.WindowStyle = WindowStyle.None;
        ventana.ResizeMode = ResizeMode.NoResize;
        (ventana.Left, ventana.Top, ventana.Width, ventana.Height) = (monitor.Left, monitor.Top, monitor.Width, monitor.Height);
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
