/*
 * Runs a modal dialog that edits one pad's title and audio, where audio comes either from a picked
 * file or from a microphone recording written to a temporary WAV. The field source holds the new
 * audio path, and null means keep the pad's existing sound, which decides whether Save renames or
 * assigns. Library writes happen only in Save and Remove, each after the caller's beforeSave
 * callback, and a DialogResult of true tells the caller to refresh. Every temporary recording is
 * listed in temporaryAudio and deleted when the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Ixtatec.Botonera {
    internal sealed class PadEditor {
        private readonly Window dialog;
        private readonly SoundLibrary library;
        private readonly SoundPad pad;
        private readonly TextBox name;
        private readonly TextBlock audioLabel;
        private readonly TextBlock status;
        private readonly Button fileButton;
        private readonly Button recordButton;
        private readonly Button saveButton;
        private readonly Button removeButton;
        private readonly MicRecorder recorder = new MicRecorder();
        private readonly Stopwatch recordingTime = new Stopwatch();
        private readonly DispatcherTimer recordingTimer;
        private readonly Action beforeSave;
        private readonly Action beforeRecord;
        /// <summary>
        /// Every recording path started here, including failed or superseded takes, so Cleanup can
        /// delete them all.
        /// </summary>
        private readonly List<string> temporaryAudio = new List<string>();
        /// <summary>
        /// New audio path chosen in this session; null keeps the pad's current sound.
        /// </summary>
        private string source;
        private string recordingFile;

        public PadEditor(Window owner, SoundLibrary library, SoundPad pad, string defaultTitle, Action beforeSave, Action beforeRecord) {
            this.library = library;
            this.pad = pad;
            this.beforeSave = beforeSave;
            this.beforeRecord = beforeRecord;
            using (Stream layout = Program.ReadResource("Editor.xaml")) {
                dialog = (Window)XamlReader.Load(layout);
            }
            dialog.Owner = owner;
            name = (TextBox)dialog.FindName("PadName");
            audioLabel = (TextBlock)dialog.FindName("ChosenAudio");
            status = (TextBlock)dialog.FindName("EditorStatus");
            fileButton = (Button)dialog.FindName("PickFile");
            recordButton = (Button)dialog.FindName("Record");
            saveButton = (Button)dialog.FindName("SavePad");
            removeButton = (Button)dialog.FindName("RemoveAudio");
            name.MaxLength = 64;
            // An untitled pad gets the suggested default, which may be empty.
            name.Text = string.IsNullOrWhiteSpace(pad.Title) ? defaultTitle : pad.Title;
            audioLabel.Text = pad.HasSound ? "El botón ya tiene un sonido guardado." : "Elegí un archivo o grabá un sonido.";
            removeButton.Visibility = pad.HasSound ? Visibility.Visible : Visibility.Collapsed;
            fileButton.Click += delegate { SelectFile(); };
            recordButton.Click += delegate { ToggleRecording(); };
            saveButton.Click += delegate { Save(); };
            removeButton.Click += delegate { Remove(); };
            recordingTimer = new DispatcherTimer(DispatcherPriority.Background);
            recordingTimer.Interval = TimeSpan.FromMilliseconds(250);
            recordingTimer.Tick += delegate { ShowRecordingTime(); };
            // Focus is set once the dialog has rendered and the text box can accept it.
            dialog.ContentRendered += delegate { name.Focus(); name.SelectAll(); };
            dialog.Closed += delegate { Cleanup(); };
            SetRecordingControls(false);
        }

        public bool? ShowDialog() { return dialog.ShowDialog(); }

        private void SelectFile() {
            OpenFileDialog picker = new OpenFileDialog {
                Title = "Elegir sonido",
                CheckFileExists = true,
                Filter = "Archivos de audio|*.mp3;*.wav;*.m4a;*.aac"
            };
            // Cancelling the picker leaves source and the label unchanged.
            if (picker.ShowDialog(dialog) != true) return;
            source = picker.FileName;
            audioLabel.Text = Path.GetFileName(source);
            if (string.IsNullOrWhiteSpace(name.Text)) {
                string suggestion = Path.GetFileNameWithoutExtension(source);
                // MaxLength only limits typed input, so a name taken from the file is cut to the
                // same 64 characters.
                name.Text = suggestion.Substring(0, Math.Min(suggestion.Length, 64));
            }
            ClearStatus();
            // Re-evaluates the save button now that source is set.
            SetRecordingControls(false);
        }

        private void ToggleRecording() {
            if (recorder.IsRecording) FinishRecording();
            else StartRecording();
        }

        private void StartRecording() {
            try {
                beforeRecord();
                // A fresh GUID name per take, so each recording gets its own file and earlier
                // takes stay on disk until Cleanup.
                recordingFile = Path.Combine(Path.GetTempPath(), "privetor-" + Guid.NewGuid().ToString("N") + ".wav");
                // Listed before Start, so a file left by a failed start is still deleted on close.
                temporaryAudio.Add(recordingFile);
                recorder.Start(recordingFile);
                recordingTime.Restart();
                ShowRecordingTime();
                recordingTimer.Start();
                SetRecordingControls(true);
            } catch (Exception ex) {
                ShowStatus(ex.Message);
            }
        }

        private void FinishRecording() {
            // Timers stop first so a late tick cannot replace the final status.
            recordingTimer.Stop();
            recordingTime.Stop();
            try {
                recorder.Stop();
                // Only a successful stop makes the recording the source; on failure source keeps
                // its earlier value.
                source = recordingFile;
                audioLabel.Text = "Grabación lista para guardar.";
                ClearStatus();
            } catch (Exception ex) {
                ShowStatus(ex.Message);
            } finally {
                // Runs even when stopping fails, so the controls never stay in recording mode.
                SetRecordingControls(false);
            }
        }

        private void ShowRecordingTime() {
            TimeSpan elapsed = recordingTime.Elapsed;
            // Minutes come from TotalMinutes truncated, seconds from the seconds part; 75 seconds
            // shows 01:15.
            ShowStatus(string.Format("Grabando · {0:00}:{1:00}", (int)elapsed.TotalMinutes, elapsed.Seconds));
        }

        private void SetRecordingControls(bool active) {
            fileButton.IsEnabled = !active;
            // Save needs new audio or an existing sound, and is off while recording.
            saveButton.IsEnabled = !active && (source != null || pad.HasSound);
            removeButton.IsEnabled = !active;
            recordButton.Content = active ? "Detener grabación" : "Grabar con micrófono";
            recordButton.SetResourceReference(Control.BackgroundProperty, active ? "Stop" : "Panel");
        }

        private void Save() {
            // Applies the same rule that enables the button.
            if (!saveButton.IsEnabled) return;
            try {
                if (string.IsNullOrWhiteSpace(name.Text)) {
                    name.Focus();
                    ShowStatus("Escribí un nombre para reconocer el sonido en el aire.");
                    return;
                }
                beforeSave();
                // With no new audio only the title changes; otherwise the new source is assigned
                // together with the title.
                if (source == null) library.Rename(pad.Number, name.Text);
                else library.Assign(pad.Number, source, name.Text);
                // Setting DialogResult closes the dialog and makes ShowDialog return true.
                dialog.DialogResult = true;
            } catch (Exception ex) {
                ShowStatus(ex.Message);
            }
        }

        private void Remove() {
            // No is the default button, and any answer but Yes leaves the pad untouched.
            if (MessageBox.Show(dialog, "¿Querés quitar el sonido de este botón?", "Quitar audio",
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            try {
                beforeSave();
                library.Clear(pad.Number);
                dialog.DialogResult = true;
            } catch (Exception ex) {
                ShowStatus(ex.Message);
            }
        }

        private void ShowStatus(string text) { status.Text = text; status.Visibility = Visibility.Visible; }
        private void ClearStatus() { status.Text = ""; status.Visibility = Visibility.Collapsed; }
        private void Cleanup() {
            recordingTimer.Stop();
            recorder.Dispose();
            foreach (string file in temporaryAudio) {
                // I/O and permission failures are ignored so closing the dialog always finishes.
                try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }
}
