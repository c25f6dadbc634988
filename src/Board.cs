/*
 * Builds the main window from embedded XAML and fills its grid with 40 pad tiles, each playing its
 * sound or opening the PadEditor dialog when empty. The field playing holds the number of the pad
 * currently sounding, with 0 meaning silence. SetPlaying is the one place that changes it, and it
 * redraws tile borders, the stop button and the status line together. Volume changes go to
 * playback at once but reach the library only after a 300 ms pause or on close. After any saved
 * edit the whole grid is rebuilt, so click handlers capture the new pad data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Automation;

namespace Ixtatec.Botonera {
    internal sealed class Board {
        private readonly SoundLibrary library;
        private readonly PadPlayback playback = new PadPlayback();
        /// <summary>
        /// Maps pad number (1 to 40) to its tile border, so HighlightPlaying can restyle tiles
        /// without walking the visual tree; ReloadPads refills it.
        /// </summary>
        private readonly Dictionary<int, Border> tiles = new Dictionary<int, Border>();
        private readonly UniformGrid grid;
        private readonly TextBlock status;
        private readonly Slider volume;
        private readonly TextBlock volumeText;
        private readonly Button stopButton;
        private readonly DispatcherTimer saveVolume;
        /// <summary>
        /// Default labels for empty pads 1 to 4, also passed to the editor as the suggested title;
        /// pads past this array's length get none.
        /// </summary>
        private static readonly string[] StarterNames = new[] { "Aplausos", "Risas", "Meme", "Música" };
        /// <summary>
        /// Number of the pad now playing, or 0 when nothing plays.
        /// </summary>
        private int playing;

        public Window Window { get; private set; }

        public Board(SoundLibrary library) {
            this.library = library;
            using (Stream layout = Program.ReadResource("Board.xaml")) {
                Window = (Window)XamlReader.Load(layout);
            }
            Image ixtatecLogo = (Image)Window.FindName("IxtatecLogo");
            using (Stream logo = Program.ReadResource("Ixtatec.png")) {
                BitmapImage logoImage = new BitmapImage();
                logoImage.BeginInit();
                // OnLoad decodes the image while the stream is still open, so disposing the stream
                // after EndInit leaves the bitmap usable.
                logoImage.CacheOption = BitmapCacheOption.OnLoad;
                logoImage.StreamSource = logo;
                logoImage.DecodePixelWidth = 240;
                logoImage.EndInit();
                ixtatecLogo.Source = logoImage;
            }
            grid = (UniformGrid)Window.FindName("PadGrid");
            ScrollViewer scroll = (ScrollViewer)Window.FindName("PadScroll");
            scroll.SizeChanged += delegate(object sender, SizeChangedEventArgs args) {
                // Fits as many 125-pixel columns as the width minus a scroll bar allows, clamped
                // to 4..8; e.g. a width of 742 with a 17-pixel scroll bar gives 725/125 = 5.8,
                // cast to 5 columns, while a width of 400 gives 3 and is raised to 4.
                int columns = Math.Min(8, Math.Max(4, (int)((args.NewSize.Width - SystemParameters.VerticalScrollBarWidth) / 125.0)));
                // Assigning only on change avoids relayout on every resize.
                if (grid.Columns != columns) grid.Columns = columns;
            };
            status = (TextBlock)Window.FindName("StatusLine");
            volume = (Slider)Window.FindName("VolumeSlider");
            volumeText = (TextBlock)Window.FindName("VolumeText");
            stopButton = (Button)Window.FindName("StopButton");
            stopButton.Click += delegate { StopSound(); };
            // Set before ValueChanged is hooked, so the initial value neither starts the save
            // timer nor calls playback.
            volume.Value = library.Volume;
            UpdateVolumeText();
            saveVolume = new DispatcherTimer(DispatcherPriority.Background);
            saveVolume.Interval = TimeSpan.FromMilliseconds(300);
            saveVolume.Tick += delegate { PersistVolume(); };
            // Each change restarts the timer, so a quick slider drag leads to a single save 300 ms
            // after the last movement.
            volume.ValueChanged += delegate {
                UpdateVolumeText();
                playback.SetVolume(CurrentVolume);
                saveVolume.Stop();
                saveVolume.Start();
            };
            playback.Ended += delegate { SetPlaying(0, "Listo para reproducir."); };
            // Both events clear the playing state; a failure shows its message in the warning
            // colour.
            playback.Failed += delegate(string message) { SetPlaying(0, message, true); };
            Window.PreviewKeyDown += delegate(object sender, KeyEventArgs args) {
                // Escape is consumed only while something plays; otherwise it reaches the window
                // as usual.
                if (args.Key == Key.Escape && playing != 0) {
                    StopSound();
                    args.Handled = true;
                }
            };
            // Saves any volume change still waiting on the timer before playback is released.
            Window.Closed += delegate { PersistVolume(); playback.Dispose(); };
            ReloadPads();
            // The ready message appears only when at least one of the 40 pads has a sound;
            // otherwise the status line keeps its text from the XAML.
            if (Enumerable.Range(1, 40).Any(delegate(int number) { return library.Get(number).HasSound; })) {
                ShowStatus("Listo para reproducir.");
            }
        }

        private int CurrentVolume {
            // Math.Round uses half-to-even, so 49.5 becomes 50 and 50.5 also becomes 50.
            get { return (int)Math.Round(volume.Value); }
        }

        private void UpdateVolumeText() {
            volumeText.Text = CurrentVolume + "%";
        }
        private void PersistVolume() {
            // Stopping the timer makes each pause produce one save, and cancels a pending tick
            // when called from Closed.
            saveVolume.Stop();
            // Skips the write when the rounded value already matches the library's.
            if (CurrentVolume == library.Volume) return;
            try {
                library.SetVolume(CurrentVolume);
            } catch (Exception ex) {
                ShowStatus(ex.Message, true);
            }
        }
        private void ReloadPads() {
            // Clearing first matters, since Dictionary.Add throws on a duplicate pad number.
            tiles.Clear();
            grid.Children.Clear();
            for (int number = 1; number <= 40; number++) {
                SoundPad pad = library.Get(number);
                Border tile = new Border();
                tile.Margin = new Thickness(5);
                tile.Padding = new Thickness(6);
                tile.MinHeight = 94;
                tile.CornerRadius = new CornerRadius(11);
                tile.Background = (Brush)Window.FindResource("Panel");
                tile.BorderThickness = new Thickness(1);
                tiles.Add(number, tile);
                Grid content = new Grid();
                content.RowDefinitions.Add(new RowDefinition());
                content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Button main = new Button();
                main.Padding = new Thickness(4);
                main.MinHeight = 45;
                main.SetResourceReference(Control.BackgroundProperty, "Base");
                main.SetResourceReference(Control.BorderBrushProperty, "Base");
                main.Content = PadFace(pad);
                if (pad.HasSound) main.ToolTip = pad.Title;
                AutomationProperties.SetName(main, pad.HasSound ? "Reproducir " + pad.Title : "Cargar sonido en botón " + number);
                // The handler captures this pad snapshot; that stays correct because Edit rebuilds
                // every tile after a save.
                main.Click += delegate {
                    if (pad.HasSound) Play(pad);
                    else Edit(pad);
                };
                content.Children.Add(main);
                if (pad.HasSound) {
                    Button edit = new Button();
                    edit.Content = "Editar";
                    edit.FontSize = 12;
                    edit.MinHeight = 25;
                    edit.Padding = new Thickness(10, 2, 10, 2);
                    edit.HorizontalAlignment = HorizontalAlignment.Right;
                    edit.Margin = new Thickness(0, 5, 0, 0);
                    AutomationProperties.SetName(edit, "Editar " + pad.Title);
                    edit.Click += delegate { Edit(pad); };
                    Grid.SetRow(edit, 1);
                    content.Children.Add(edit);
                }
                tile.Child = content;
                grid.Children.Add(tile);
            }
            // New tiles start with a 1-pixel border and no brush, so the playing pad's highlight
            // must be reapplied.
            HighlightPlaying();
        }

        private StackPanel PadFace(SoundPad pad) {
            StackPanel face = new StackPanel();
            if (pad.HasSound) {
                TextBlock play = new TextBlock();
                play.Text = "▶";
                play.FontFamily = new FontFamily("Segoe UI Symbol");
                play.FontSize = 15;
                play.TextAlignment = TextAlignment.Center;
                play.Margin = new Thickness(0, 0, 0, 2);
                play.SetResourceReference(TextBlock.ForegroundProperty, "Orange");
                face.Children.Add(play);
                face.Children.Add(new TextBlock {
                    Text = pad.Title,
                    FontSize = 16,
                    FontWeight = FontWeights.Bold,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.NoWrap,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                return face;
            }
            // Pad numbers start at 1, so pad 1 uses StarterNames[0].
            if (pad.Number <= StarterNames.Length) {
                face.Children.Add(new TextBlock {
                    Text = StarterNames[pad.Number - 1],
                    FontSize = 16,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 0, 0, 5),
                    TextAlignment = TextAlignment.Center
                });
            }
            TextBlock load = new TextBlock();
            load.Text = "+ Cargar sonido";
            load.FontSize = 13;
            load.TextAlignment = TextAlignment.Center;
            load.SetResourceReference(TextBlock.ForegroundProperty, "Aqua");
            face.Children.Add(load);
            return face;
        }

        private void Edit(SoundPad pad) {
            string suggested = pad.Number <= StarterNames.Length ? StarterNames[pad.Number - 1] : "";
            // beforeSave stops playback only when this pad is the one playing; beforeRecord stops
            // any sound before the microphone starts.
            PadEditor editor = new PadEditor(Window, library, pad, suggested,
                delegate { if (playing == pad.Number) StopSound(); },
                StopSound);
            if (editor.ShowDialog() == true) {
                ReloadPads();
                SoundPad current = library.Get(pad.Number);
                // Leaves the status alone while a pad plays, so its now-playing message is not
                // overwritten.
                if (playing == 0) ShowStatus(current.HasSound ? "Guardado · " + current.Title : "Botón disponible.");
            }
        }

        private void Play(SoundPad pad) {
            try {
                // Marks the pad before starting so highlight and status are in place; on failure
                // the state falls back to 0 with the error shown.
                SetPlaying(pad.Number, "Reproduciendo · " + pad.Title);
                playback.Play(pad.FilePath, CurrentVolume);
            } catch (Exception ex) {
                playback.Stop();
                SetPlaying(0, ex.Message, true);
            }
        }

        private void StopSound() {
            playback.Stop();
            SetPlaying(0, "Listo para reproducir.");
        }
        private void SetPlaying(int number, string message, bool error = false) {
            playing = number;
            HighlightPlaying();
            ShowStatus(message, error);
        }

        private void HighlightPlaying() {
            foreach (KeyValuePair<int, Border> tile in tiles) {
                // The playing tile gets the Orange brush at 2 pixels, all others the Edge brush at
                // 1 pixel.
                tile.Value.SetResourceReference(Border.BorderBrushProperty, tile.Key == playing ? "Orange" : "Edge");
                tile.Value.BorderThickness = new Thickness(tile.Key == playing ? 2 : 1);
            }
            // Stop is enabled only while a pad is playing.
            stopButton.IsEnabled = playing != 0;
        }

        private void ShowStatus(string message, bool error = false) {
            status.Text = message;
            // Resource references let the colour follow the merged theme dictionary.
            status.SetResourceReference(TextBlock.ForegroundProperty, error ? "Warn" : "Ink");
        }
    }
}
