using System.Windows;
using RalsaRex.Servicios;

namespace RalsaRex;

/// <summary>Hay progreso guardado: continuar donde se quedó o empezar de nuevo.</summary>
public partial class ReanudarDialog : Window
{
    public enum Opcion { Reanudar, Empezar, Cancelar }

    /// <summary>Lo elegido; Cancelar si se cierra de otra forma.</summary>
    public Opcion Resultado { get; private set; } = Opcion.Cancelar;

    public ReanudarDialog(string titulo, int pos)
    {
        InitializeComponent();
        Titulo.Text = titulo;
        Posicion.Text = "Te quedaste en " + Historial.HMS(pos);
        BotonReanudar.Content = "▶  Continuar desde " + Historial.HMS(pos);
    }

    private void Reanudar_Click(object sender, RoutedEventArgs e) => Elegir(Opcion.Reanudar);
    private void Empezar_Click(object sender, RoutedEventArgs e) => Elegir(Opcion.Empezar);

    private void Elegir(Opcion opcion)
    {
        Resultado = opcion;
        Close();
    }
}
