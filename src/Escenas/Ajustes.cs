/*
 * Builds the settings scene: chip rows that write playback preferences into App.Prefs, a per-type
 * list of categories for parental blocking, PIN creation and change dialogs, session relock,
 * history clearing, opening the settings folder and an update check. App.Prefs,
 * App.ParentalDesbloqueado and the selected type in _tipoParental are the shared state. Every
 * handler that changes them repaints the status line, the list, or both, so the controls always
 * match the saved state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using RalsaRex.Servicios;

namespace RalsaRex.Escenas;

public partial class Ajustes : UserControl, MainWindow.IEscena
{
    public string Titulo => "AJUSTES";
    public string Ayuda => "Esc regresar";

    /// <summary>
    /// The content type whose categories the parental list shows. It is changed only by the
    /// TiposParental chips and is never saved.
    /// </summary>
    private TipoItem _tipoParental = TipoItem.Canal;

    public Ajustes()
    {
        InitializeComponent();

        // Each chip row is built once with the current value already checked. Its callback stores
        // the chosen value in App.Prefs, and Opciones then saves the preferences.
        Opciones(Formato, new[] { ("auto", "Auto"), ("m3u8", "M3U8"), ("ts", "TS") }, App.Prefs.FormatoDirecto,
            v => App.Prefs.FormatoDirecto = v);
        Opciones(Decodificador, new[] { ("auto", "Auto"), ("hardware", "Hardware"), ("software", "Software") },
            App.Prefs.Decodificador, v => App.Prefs.Decodificador = v);
        // Chip values are fixed to "1", "2" and "3", so int.Parse always succeeds. If Prefs.Bufer
        // holds any other number, no chip starts checked.
        Opciones(Bufer, new[] { ("1", "1 · Rápido"), ("2", "2 · Balanceado"), ("3", "3 · Estable") },
            App.Prefs.Bufer.ToString(), v => App.Prefs.Bufer = int.Parse(v));
        // guardar is false because choosing a type only changes which list is shown. The callback
        // updates _tipoParental and repaints the list.
        Opciones(TiposParental, new[] { ("Canal", "TV en vivo"), ("Pelicula", "Películas"), ("Serie", "Series") },
            "Canal", v =>
            {
                _tipoParental = Enum.Parse<TipoItem>(v);
                PintarParental();
            }, guardar: false);

        PintarEstadoParental();
        PintarParental();
    }

    /// <summary>Pinta la fila de chips y llama a <paramref name="alElegir"/> sólo cuando el usuario elige un chip.</summary>
    private static void Opciones(Panel panel, (string Valor, string Texto)[] opciones, string actual,
        Action<string> alElegir, bool guardar = true)
    {
        // IsChecked is set in the initializer before the Checked handler is attached, so building
        // the row never calls alElegir or saves.
        panel.Children.Clear();
        foreach (var (valor, texto) in opciones)
        {
            var tb = new ToggleButton
            {
                Content = texto,
                Style = (Style)Application.Current.FindResource("Chip"),
                IsChecked = valor == actual,
                Tag = valor
            };
            // Makes the row exclusive. Unchecking the other chips fires their Unchecked handlers,
            // but tb is already checked by then, so none of them re-checks itself.
            tb.Checked += (_, _) =>
            {
                foreach (var otros in panel.Children.OfType<ToggleButton>())
                    if (!ReferenceEquals(otros, tb)) otros.IsChecked = false;
                alElegir(valor);
                if (guardar) App.Prefs.Guardar();
            };
            // A chip cannot be cleared by clicking it again. If no chip in the panel remains
            // checked, the one just unchecked is checked once more.
            tb.Unchecked += (_, _) =>
            {
                if (!panel.Children.OfType<ToggleButton>().Any(o => o.IsChecked == true))
                    tb.IsChecked = true;
            };
            panel.Children.Add(tb);
        }
    }

    // ─── Control parental ───────────────────────────────────────────────────

    private void PintarEstadoParental()
    {
        // The dialog mode in Pin_Click depends on the same HayPin test, so this label and that
        // mode always agree.
        BotonPin.Content = App.Prefs.HayPin ? "Cambiar PIN" : "Crear PIN";
        EstadoParental.Text = !App.Prefs.HayPin
            ? "Sin PIN: las categorías de adultos se ocultan pero cualquiera puede verlas con el PIN que se cree."
            : App.ParentalDesbloqueado ? "Estado parental: desbloqueado en esta sesión" : "Estado parental: protegido";
        // Relocking only makes sense while the session is unlocked.
        BotonBloquear.IsEnabled = App.ParentalDesbloqueado;
    }

    /// <summary>
    /// Throws away and rebuilds every row from the catalog and the blocked set for _tipoParental.
    /// Every toggle calls it again, so no row is ever updated in place.
    /// </summary>
    private void PintarParental()
    {
        ListaParental.Children.Clear();
        Catalogo cat = App.Catalogo;
        HashSet<string> bloqueadas = App.Prefs.Bloqueadas(_tipoParental);
        // Las categorías de sistema no se ofrecen para bloquear.
        List<Categoria> categorias = cat.Categorias(_tipoParental).Where(c => !c.EsSistema).ToList();

        // An empty catalog for this type shows a placeholder instead of rows.
        if (categorias.Count == 0)
        {
            ListaParental.Children.Add(new TextBlock
            {
                Text = "Todavía no se han cargado las categorías.",
                Style = (Style)FindResource("Apagado"),
                Margin = new Thickness(6)
            });
            return;
        }

        foreach (Categoria c in categorias)
        {
            // A category can be blocked automatically, by Xtream.EsCategoriaAdulta, or manually,
            // by its Id in the blocked set. Either one tints the row red.
            bool auto = Xtream.EsCategoriaAdulta(c);
            bool manual = bloqueadas.Contains(c.Id);

            var fila = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 6),
                Background = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                        auto || manual ? "#45B15E4C" : "#302C253E"))
            };

            var dentro = new Grid();
            dentro.ColumnDefinitions.Add(new ColumnDefinition());
            dentro.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var textos = new StackPanel();
            textos.Children.Add(new TextBlock { Text = c.Nombre, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            textos.Children.Add(new TextBlock
            {
                Text = auto ? "Bloqueo automático +18" : manual ? "Requiere PIN" : "Sin bloqueo",
                Style = (Style)FindResource("Apagado")
            });
            dentro.Children.Add(textos);

            FrameworkElement control;
            // Automatically blocked categories get a fixed AUTO badge and no button, so they
            // cannot be unblocked from this list.
            if (auto)
            {
                control = new Border
                {
                    CornerRadius = new CornerRadius(999),
                    Background = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF43375E")),
                    BorderBrush = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#AAE58CFF")),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(10, 3, 10, 3),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock { Text = "AUTO", FontSize = 11, FontWeight = FontWeights.Bold }
                };
            }
            else
            {
                var boton = new Button
                {
                    Content = manual ? "Quitar" : "Bloquear",
                    Style = (Style)FindResource("BotonSecundario"),
                    MinHeight = 32,
                    Padding = new Thickness(12, 0, 12, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Toggles the category in the blocked set and saves Prefs. With no PIN, the create
                // dialog opens first, and the toggle is dropped if the user closes it without
                // creating one.
                boton.Click += (_, _) =>
                {
                    if (!App.Prefs.HayPin)
                    {
                        // Sin PIN bloquear no serviría de nada: obliga a crear uno antes.
                        var crear = new PinDialog(PinDialog.Modo.Crear) { Owner = Window.GetWindow(this) };
                        crear.ShowDialog();
                        PintarEstadoParental();
                        if (!App.Prefs.HayPin) return;
                    }
                    else if (MainWindow.Instancia?.PermitirCategoria(_tipoParental, c.Id) == false)
                        return;   // quitar un bloqueo pide el PIN si la sesión no está desbloqueada

                    // Edits the set read when this list was painted, then saves and repaints,
                    // which reads the set again for the new rows.
                    if (bloqueadas.Contains(c.Id)) bloqueadas.Remove(c.Id);
                    else bloqueadas.Add(c.Id);
                    App.Prefs.Guardar();
                    PintarEstadoParental();
                    PintarParental();
                };
                control = boton;
            }

            Grid.SetColumn(control, 1);
            dentro.Children.Add(control);
            fila.Child = dentro;
            ListaParental.Children.Add(fila);
        }
    }

    private void Pin_Click(object sender, RoutedEventArgs e)
    {
        var modo = App.Prefs.HayPin ? PinDialog.Modo.Cambiar : PinDialog.Modo.Crear;
        var dialogo = new PinDialog(modo) { Owner = Window.GetWindow(this) };
        dialogo.ShowDialog();
        PintarEstadoParental();
    }

    private void Bloquear_Click(object sender, RoutedEventArgs e)
    {
        // Only clears the session unlock. The PIN and the blocked categories stay unchanged.
        App.ParentalDesbloqueado = false;
        PintarEstadoParental();
    }

    /// <summary>Recarga todo por completo.</summary>
    private void Recargar_Click(object sender, RoutedEventArgs e) => MainWindow.Instancia?.RecargarTodoAsync();

    private void BorrarHistorial_Click(object sender, RoutedEventArgs e)
    {
        MessageBoxResult resultado = MessageBox.Show(Window.GetWindow(this),
            "¿Borrar todo el historial de Continuar viendo y los capítulos vistos?",
            "RalsaRex", MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Nothing is cleared unless the user confirms. After confirming, the positions, watched
        // episodes and series entries are cleared and saved together.
        if (resultado != MessageBoxResult.Yes) return;

        App.Historial.Posiciones.Clear();
        App.Historial.Vistos.Clear();
        App.Historial.Series.Clear();
        App.Historial.Guardar();
    }

    private void Carpeta_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute lets the shell open the folder path. Any failure is ignored, so this
        // button never raises an error.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Prefs.Carpeta) { UseShellExecute = true }); }
        catch { /* sin explorador disponible */ }
    }

    /// <summary>
    /// Repaints both the parental status and the list, so they show the current Prefs and session
    /// state each time the scene appears.
    /// </summary>
    public void AlMostrar()
    {
        PintarEstadoParental();
        PintarParental();
    }

    public void AlOcultar() { }
    /// <summary>
    /// Only the category list depends on reloaded data, so only that is repainted.
    /// </summary>
    public void Recargar() => PintarParental();

    private async void Actualizar_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while the check runs, which blocks overlapping checks. The
        // finally block re-enables it even if BuscarAsync throws.
        BotonActualizar.IsEnabled = false;
        try { await Actualizador.BuscarAsync(Window.GetWindow(this)); }
        finally { BotonActualizar.IsEnabled = true; }
    }
}
