/*
 * Builds a fixed-size WPF activation dialog entirely in code and asks for a control number and a
 * password. Pressing the button passes both values to ActivationStore.ActivateElevatedAsync and
 * shows the returned message below the button. The window closes with a true dialog result only
 * when activation succeeds. Otherwise it stays open so the user can try again.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Weltelor.SyncAgent20 {
internal sealed class ActivationWindow : Window {
  private readonly TextBox control = new TextBox { Height = 42, Padding = new Thickness(11, 9, 11, 7), FontSize = 13 };
  private readonly PasswordBox password = new PasswordBox { Height = 42, Padding = new Thickness(11, 9, 11, 7), FontSize = 13 };
  private readonly TextBlock status = new TextBlock { FontSize = 11, Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap };
  private readonly Button activate = new Button { Content = "Validar y activar", Height = 40, MinWidth = 150, Background = new SolidColorBrush(Color.FromRgb(243, 108, 33)), Foreground = Brushes.White, BorderThickness = new Thickness(0), FontWeight = FontWeights.SemiBold };
  public ActivationWindow() {
    Title = "Activar WELTELOR Conector Mini";
    Width = 520; Height = 430; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterScreen; Background = Brushes.White;
    // If the icon file is missing or cannot be read, the error is ignored and the window opens
    // without an icon.
    try { Icon = BitmapFrame.Create(new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "weltelor-mini.ico"))); } catch {}
    var root = new StackPanel { Margin = new Thickness(42, 32, 42, 28) };
    root.Children.Add(new TextBlock { Text = "WELTELOR CONECTOR MINI", Foreground = new SolidColorBrush(Color.FromRgb(243,108,33)), FontSize = 10, FontWeight = FontWeights.Bold });
    root.Children.Add(new TextBlock { Text = "Activa tu licencia de facturación", Foreground = new SolidColorBrush(Color.FromRgb(15,32,54)), FontSize = 24, FontWeight = FontWeights.Bold, Margin = new Thickness(0,7,0,6) });
    root.Children.Add(new TextBlock { Text = "Ingresa el número de control y contraseña entregados por WELTELOR. La contraseña sólo se usa durante esta validación y no se guarda.", Foreground = Brushes.SlateGray, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,22) });
    root.Children.Add(Label("Número de control")); root.Children.Add(control);
    root.Children.Add(Label("Contraseña")); root.Children.Add(password);
    // The first column is star-sized and fills the spare width, so the button in the Auto-sized
    // second column sits at the right edge.
    var row = new Grid { Margin = new Thickness(0,22,0,12) }; row.ColumnDefinitions.Add(new ColumnDefinition()); row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); Grid.SetColumn(activate, 1); row.Children.Add(activate);
    root.Children.Add(row); root.Children.Add(status);
    // The button stays disabled during the await to block repeat submissions. The password box is
    // cleared after every attempt, whether it succeeds or fails. On success, setting DialogResult
    // to true makes ShowDialog return true to the caller.
    activate.Click += async (_, __) => { activate.IsEnabled = false; status.Text = "Validando licencia con WELTELOR Cloud…"; var result = await ActivationStore.ActivateElevatedAsync(control.Text, password.Password); password.Clear(); status.Text = result.Message; activate.IsEnabled = true; if (result.Ok) { DialogResult = true; Close(); } };
    Content = root;
  }
  /// <summary>
  /// Builds the caption placed above each input box.
  /// </summary>
  private TextBlock Label(string value) { return new TextBlock { Text = value, FontSize = 11, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,10,0,6), Foreground = new SolidColorBrush(Color.FromRgb(23,32,51)) }; }
}
}
