using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Ixtatec.Botonera {
    /// <summary>
    /// Records the default input to a WAV file through Windows' MCI (winmm). Every command goes to
    /// one device opened under Alias; a failed command throws with MCI's own error text.
    /// </summary>
    internal sealed class MicRecorder : IDisposable {
        private const string Alias = "botonera";
        private string path;

        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern int mciSendString(string command, StringBuilder returnText, int returnLength, IntPtr callback);

        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern bool mciGetErrorString(int error, StringBuilder text, int length);

        public bool IsRecording { get; private set; }

        public void Start(string path) {
            Send("open new type waveaudio alias " + Alias);
            try {
                Send("record " + Alias);
            } catch {
                Close();
                throw;
            }
            this.path = path;
            IsRecording = true;
        }
        /// <summary>
        /// Ends the recording and saves it; the device is closed even when stop or save fails.
        /// </summary>
        public void Stop() {
            IsRecording = false;
            try {
                Send("stop " + Alias);
                Send("save " + Alias + " \"" + path + "\"");
            } finally {
                Close();
            }
        }

        public void Dispose() {
            IsRecording = false;
            Close();
        }

        private static void Close() {
            // Closing a device that isn't open only returns an error code, which is ignored.
            mciSendString("close " + Alias, null, 0, IntPtr.Zero);
        }

        private static void Send(string command) {
            int error = mciSendString(command, null, 0, IntPtr.Zero);
            if (error == 0) return;
            StringBuilder text = new StringBuilder(256);
            mciGetErrorString(error, text, text.Capacity);
            throw new InvalidOperationException(text.ToString());
        }
    }
}
