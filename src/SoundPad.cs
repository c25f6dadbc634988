/*
 * Immutable snapshot of one pad: its number, title and audio path, where a null path means the pad
 * has no sound.
 */
namespace Ixtatec.Botonera {
    public sealed class SoundPad {
        internal SoundPad(int number, string title, string filePath) {
            Number = number;
            Title = title;
            FilePath = filePath;
        }

        public int Number { get; private set; }
        public string Title { get; private set; }
        public string FilePath { get; private set; }
        public bool HasSound { get { return FilePath != null; } }
    }
}
