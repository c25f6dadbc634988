/*
 * Starts the WPF application with the theme merged and the board as main window, allowing one
 * running copy per session through a named mutex.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Markup;

namespace Ixtatec.Botonera {
    internal static class Program {
        [STAThread]
        public static void Main() {
            bool created;
            // created is false when another process already owns the mutex; it is held until Main
            // returns.
            using (new Mutex(true, "Local\\PRIVETOR.Botonera", out created)) {
                if (!created) {
                    MessageBox.Show("La botonera ya está abierta.", "PRIVETOR Botonera");
                    return;
                }
                try {
                    Application app = new Application();
                    // The theme must be merged before Board is built, since tiles look up its
                    // brushes with FindResource.
                    LoadTheme(app);
                    Board board = new Board(new SoundLibrary(null));
                    app.Run(board.Window);
                } catch (Exception ex) {
                    MessageBox.Show(ex.Message, "PRIVETOR Botonera", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        internal static Stream ReadResource(string name) {
            // Returns null when no embedded resource has that name.
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        }
        internal static void LoadTheme(Application app) {
            using (Stream stream = ReadResource("Theme.xaml")) {
                app.Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Load(stream));
            }
        }
    }
}
