using System;
using System.Windows.Media;

namespace Ixtatec.Botonera {
    /// <summary>
    /// Plays one pad's file at a time through WPF's MediaPlayer. The file is closed whenever a
    /// sound stops, ends or fails, so the editor may then overwrite or delete the pad's copy.
    /// </summary>
    internal sealed class PadPlayback : IDisposable {
        private readonly MediaPlayer player = new MediaPlayer();

        public event EventHandler Ended;
        public event Action<string> Failed;

        public PadPlayback() {
            player.MediaEnded += delegate {
                player.Close();
                if (Ended != null) Ended(this, EventArgs.Empty);
            };
            player.MediaFailed += delegate(object sender, ExceptionEventArgs args) {
                player.Close();
                if (Failed != null) Failed(args.ErrorException.Message);
            };
        }

        public void Play(string path, int volume) {
            player.Open(new Uri(path, UriKind.Absolute));
            SetVolume(volume);
            player.Play();
        }

        public void Stop() {
            player.Stop();
            player.Close();
        }

        public void SetVolume(int volume) {
            player.Volume = volume / 100.0;
        }

        public void Dispose() {
            player.Close();
        }
    }
}
