/*
 * Builds a single fixed-size WPF window whose Install button runs the whole setup in one async
 * pass. InstallAsync hands extraction and the install step to a worker thread. Meanwhile a
 * UI-thread timer polls the progress file through ShowProgress, and the same method is called once
 * more after the worker returns so the final line is not missed. The four control fields are
 * shared by the constructor, which lays them out, and by both methods, which update them.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace SelteNia
{
    /// <summary>
    /// Installs the embedded agent into a per-user folder, so no elevation is needed. The payload
    /// is extracted into a new temporary folder, install-mini.ps1 copies it, and its progress file
    /// ("percent|text", or "ERROR|message") is shown while it runs.
    /// </summary>
    internal sealed class InstallerWindow : Window
    {
        /// <summary>
        /// Holds the target folder. InstallAsync reads its text once when a run starts, so edits
        /// made during a run have no effect on it.
        /// </summary>
        private readonly TextBox folder = new TextBox { Height = 42, Padding = new Thickness(11, 9, 11, 7), FontSize = 13 };
        private readonly ProgressBar progress = new ProgressBar { Height = 9, Maximum = 100, Foreground = new SolidColorBrush(Color.FromRgb(22, 163, 106)), Margin = new Thickness(0, 22, 0, 10) };
        private readonly TextBlock status = new TextBlock { FontSize = 11, Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// Disabled for the length of a run and enabled again only on failure, so a finished
        /// install cannot be started a second time from the same window.
        /// </summary>
        private readonly Button install = new Button { Content = "Instalar", Height = 40, MinWidth = 150, Background = new SolidColorBrush(Color.FromRgb(243, 108, 33)), Foreground = Brushes.White, BorderThickness = new Thickness(0), FontWeight = FontWeights.SemiBold };

        public InstallerWindow()
        {
            Title = "Instalar WELTELOR Conector Mini";
            Width = 520; Height = 400; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterScreen; Background = Brushes.White;
            // The default target sits under the user's local application data folder, in line with
            // the per-user install that needs no elevation.
            folder.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs\\WELTELOR\\SyncAgent20Mini");
            var root = new StackPanel { Margin = new Thickness(42, 32, 42, 28) };
            root.Children.Add(new TextBlock { Text = "WELTELOR CONECTOR MINI", Foreground = new SolidColorBrush(Color.FromRgb(243, 108, 33)), FontSize = 10, FontWeight = FontWeights.Bold });
            root.Children.Add(new TextBlock { Text = "Instala el agente de sincronización", Foreground = new SolidColorBrush(Color.FromRgb(15, 32, 54)), FontSize = 24, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 7, 0, 6) });
            root.Children.Add(new TextBlock { Text = "El agente se copia en tu carpeta de usuario; no se requieren permisos de administrador.", Foreground = Brushes.SlateGray, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 22) });
            root.Children.Add(new TextBlock { Text = "Carpeta de instalación", FontSize = 11, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 6), Foreground = new SolidColorBrush(Color.FromRgb(23, 32, 51)) });
            root.Children.Add(folder);
            root.Children.Add(progress);
            // The star-sized first column pushes the button to the right edge.
            var row = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(install, 1);
            row.Children.Add(install);
            root.Children.Add(row);
            root.Children.Add(status);
            // InstallAsync catches its own exceptions, so this awaited handler does not let an
            // install failure escape to the dispatcher.
            install.Click += async (_, __) => await InstallAsync();
            Content = root;
        }

        private async Task InstallAsync()
        {
            install.IsEnabled = false;
            progress.Value = 0;
            status.Text = "Preparando la instalación…";
            string target = folder.Text;
            // A fresh GUID name keeps two runs from sharing a folder. The progress path is a
            // sibling file rather than a file inside it, so the recursive folder delete in finally
            // does not remove it and it needs its own delete.
            string temporary = Path.Combine(Path.GetTempPath(), "weltelor-mini-setup-" + Guid.NewGuid().ToString("N"));
            string progressPath = temporary + ".progress";
            // DispatcherTimer ticks on the UI thread, which lets ShowProgress set the bar and
            // status text directly every 200 ms.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            timer.Tick += delegate { ShowProgress(progressPath); };
            timer.Start();
            try
            {
                // Extraction and the script run off the UI thread. The await resumes on the UI
                // thread, so the lines after it may touch controls.
                int code = await Task.Run(() =>
                {
                    Program.ExtractPayload(temporary);
                    return Program.Install(temporary, target, progressPath);
                });
                // One last read after the worker ends, because the final write can land between
                // timer ticks. Its text is reused in the failure message below.
                string text = ShowProgress(progressPath);
                if (code == 0)
                {
                    progress.Value = 100;
                    status.Text = "Instalación completada en " + Path.GetFullPath(target) + ".";
                }
                else
                {
                    // Replaces what ShowProgress just wrote. For a file holding "ERROR|disco
                    // lleno" the status becomes the code sentence followed by "disco lleno".
                    status.Text = "La instalación no se completó (código " + code + "). " + text;
                    install.IsEnabled = true;
                }
            }
            catch (Exception error)
            {
                status.Text = "No se pudo instalar: " + error.Message;
                install.IsEnabled = true;
            }
            finally
            {
                timer.Stop();
                // Cleanup errors are swallowed so they never replace the result already on screen.
                try { Directory.Delete(temporary, true); } catch { }
                try { File.Delete(progressPath); } catch { }
            }
        }

        /// <summary>
        /// Shows the script's last step and returns its text. The file may be missing or being
        /// rewritten, so a read that fails leaves the display as it was.
        /// </summary>
        private string ShowProgress(string path)
        {
            try
            {
                // Splitting into at most two parts keeps any '|' inside the message. "45|Copiando"
                // gives 45 and "Copiando". "ERROR|x" does not parse as a number, so the bar keeps
                // its value and only the text changes.
                string[] parts = File.ReadAllText(path).Trim().Split(new[] { '|' }, 2);
                double percent;
                if (double.TryParse(parts[0], out percent))
                {
                    progress.Value = percent;
                }
                // A line with no '|' leaves the status empty.
                string text = parts.Length > 1 ? parts[1] : "";
                status.Text = text;
                return text;
            }
            catch (IOException)
            {
                // A file not written yet throws FileNotFoundException, a kind of IOException, so
                // ticks before the script's first write end here with the display unchanged.
                return "";
            }
        }
    }
}
