/*
 * Checks that SoundLibrary saves its state by changing pads and volume in one instance, then
 * opening a second instance on the same folder and reading back. Each test gets its own temporary
 * folder from the field initializer, and Dispose deletes it with all its contents. Source writes
 * throwaway input files into a "sources" subfolder, so they stay apart from the copies the library
 * keeps.
 */
using System;
using System.IO;
using Xunit;

namespace Ixtatec.Botonera.Tests {
    public sealed class SoundLibraryTests : IDisposable {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "botonera-" + Guid.NewGuid().ToString("N"));

        public void Dispose() {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        private string Source(string name, string content) {
            string sources = Directory.CreateDirectory(Path.Combine(folder, "sources")).FullName;
            // The name argument is only an extension such as ".wav", and the GUID in front keeps
            // every source file unique.
            string path = Path.Combine(sources, Guid.NewGuid().ToString("N") + name);
            File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void PadsAndVolumeSurviveARestart() {
            SoundLibrary library = new SoundLibrary(folder);
            string recording = Source(".wav", "first");
            library.Assign(1, recording, "Aplausos");
            library.Assign(40, Source(".mp3", "last"), "Risas");
            // The editor deletes its recordings when it closes; the pad keeps its own copy.
            File.Delete(recording);
            library.Rename(1, "Aplausos · ¡otra vez!");
            // The path is read before Clear, so the test can later check that the cleared pad's
            // copy was deleted.
            string cleared = library.Get(40).FilePath;
            library.Clear(40);
            library.SetVolume(35);

            SoundLibrary reopened = new SoundLibrary(folder);
            SoundPad first = reopened.Get(1);
            Assert.Equal("Aplausos · ¡otra vez!", first.Title);
            Assert.Equal(".wav", Path.GetExtension(first.FilePath));
            // The copy must sit directly in the library folder, not in the deleted source's
            // folder.
            Assert.Equal(folder, Path.GetDirectoryName(first.FilePath));
            Assert.Equal("first", File.ReadAllText(first.FilePath));
            Assert.False(reopened.Get(40).HasSound);
            Assert.False(File.Exists(cleared));
            Assert.Equal(35, reopened.Volume);
        }

        [Fact]
        public void AFreshFolderHasFortyEmptyPadsAndAnAudibleVolume() {
            SoundLibrary library = new SoundLibrary(folder);
            for (int number = 1; number <= 40; number++) {
                Assert.False(library.Get(number).HasSound);
            }
            Assert.InRange(library.Volume, 1, 100);
        }

        [Fact]
        public void AssignWithAnotherExtensionDropsTheOlderCopy() {
            SoundLibrary library = new SoundLibrary(folder);
            library.Assign(3, Source(".wav", "old"), "Meme");
            string older = library.Get(3).FilePath;
            // ".M4A" differs from ".wav", so the new copy gets a new path and the old file must be
            // removed.
            library.Assign(3, Source(".M4A", "new"), "Meme");
            Assert.False(File.Exists(older));
            Assert.Equal("new", File.ReadAllText(new SoundLibrary(folder).Get(3).FilePath));
        }

        [Fact]
        public void AssignOfAMissingFileThrowsAndKeepsThePad() {
            SoundLibrary library = new SoundLibrary(folder);
            library.Assign(2, Source(".aac", "kept"), "Música");
            // The missing path must raise an IOException or a subclass, and the reopened library
            // must still show pad 2 as it was.
            Assert.ThrowsAny<IOException>(delegate { library.Assign(2, Path.Combine(folder, "missing.mp3"), "Otro"); });
            SoundPad pad = new SoundLibrary(folder).Get(2);
            Assert.Equal("Música", pad.Title);
            Assert.Equal("kept", File.ReadAllText(pad.FilePath));
        }
    }
}
