using System;
using System.Collections.Generic;
using System.IO;

namespace Ixtatec.Botonera {
    /// <summary>
    /// The forty pads and the volume, kept in one folder: each pad's own copy of its audio, and
    /// botonera.txt with a line for the volume and a line a pad ("number file title"; the title
    /// goes last, so it may hold spaces). Every change is written at once.
    /// </summary>
    public sealed class SoundLibrary {
        private const int PadCount = 40;
        private readonly string folder;
        private readonly string listFile;
        private readonly string[] titles = new string[PadCount];
        private readonly string[] files = new string[PadCount];

        public SoundLibrary(string folder) {
            this.folder = folder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRIVETOR", "Botonera");
            Directory.CreateDirectory(this.folder);
            listFile = Path.Combine(this.folder, "botonera.txt");
            Volume = 80;
            if (!File.Exists(listFile)) return;
            foreach (string line in File.ReadAllLines(listFile)) {
                string[] parts = line.Split(new[] { ' ' }, 3);
                if (parts[0] == "volumen") {
                    Volume = int.Parse(parts[1]);
                } else {
                    int index = int.Parse(parts[0]) - 1;
                    files[index] = parts[1];
                    titles[index] = parts.Length > 2 ? parts[2] : "";
                }
            }
        }

        public int Volume { get; private set; }

        public SoundPad Get(int number) {
            string file = files[number - 1];
            return new SoundPad(number, titles[number - 1], file == null ? null : Path.Combine(folder, file));
        }
        /// <summary>
        /// Copies the source as the pad's own file, so the pad keeps it after the source is gone.
        /// The copy comes first: a source that can't be read throws and leaves the pad as it was.
        /// </summary>
        public void Assign(int number, string source, string title) {
            string file = "pad" + number.ToString("00") + Path.GetExtension(source).ToLowerInvariant();
            File.Copy(source, Path.Combine(folder, file), true);
            string older = files[number - 1];
            if (older != null && older != file) File.Delete(Path.Combine(folder, older));
            files[number - 1] = file;
            titles[number - 1] = title;
            Save();
        }

        public void Rename(int number, string title) {
            titles[number - 1] = title;
            Save();
        }

        public void Clear(int number) {
            string file = files[number - 1];
            if (file != null) File.Delete(Path.Combine(folder, file));
            files[number - 1] = null;
            titles[number - 1] = null;
            Save();
        }

        public void SetVolume(int volume) {
            Volume = volume;
            Save();
        }

        private void Save() {
            List<string> lines = new List<string> { "volumen " + Volume };
            for (int index = 0; index < PadCount; index++) {
                if (files[index] != null) lines.Add((index + 1) + " " + files[index] + " " + titles[index]);
            }
            File.WriteAllLines(listFile, lines);
        }
    }
}
