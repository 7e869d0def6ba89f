/*
 * Tests the patcher end to end on a sample archive written into a fresh temporary folder.
 * Replacement files are encrypted into that folder's data subfolder. They are loaded through the
 * same LoadTranslation call the form uses, so decryption and path mapping are covered too. Each
 * test then checks archive entries, the backup file, and the last log and progress values. Dispose
 * deletes the folder afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Stubs;
using Xunit;

namespace ChronoTriggerCZ.Tests
{
    public class PatcherTests : IDisposable
    {
        /// <summary>
        /// A new GUID per test instance keeps each test's files apart.
        /// </summary>
        private readonly string work = Path.Combine(Path.GetTempPath(), "patcher-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> log = new List<string>();
        private readonly List<int> progress = new List<int>();
        private readonly string archive;
        private readonly byte[] original;

        public PatcherTests()
        {
            archive = SampleGame.Write(work);
            // Snapshot of the untouched archive, compared later against the backup and the
            // restored file.
            original = File.ReadAllBytes(archive);
        }

        public void Dispose()
        {
            Directory.Delete(work, true);
        }

        /// <summary>Encrypts a bundled file the way CryptoHelper expects: AES-CBC, PKCS7, all-zero key and IV.</summary>
        private void Bundle(string archivePath, byte[] content)
        {
            // Placed under work/data so that archivePath becomes the relative path LoadTranslation
            // maps it to.
            string file = Path.Combine(work, "data", archivePath);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (var aes = Aes.Create())
            using (var encryptor = aes.CreateEncryptor(new byte[32], new byte[16]))
            {
                File.WriteAllBytes(file, encryptor.TransformFinalBlock(content, 0, content.Length));
            }
        }

        private void Install()
        {
            // log.Add and progress.Add record every callback in order, so the tests can inspect
            // the last values.
            ARC1Patcher.Patch(archive, MainForm.LoadTranslation(Path.Combine(work, "data")), log.Add, progress.Add);
        }

        [Fact]
        public void InstallReplacesBundledEntriesAndKeepsTheRest()
        {
            Bundle("text/menu.txt", Encoding.UTF8.GetBytes("Nova hra\nPokracovat\nNastaveni"));
            Bundle("text/items.txt", Encoding.UTF8.GetBytes("Lektvar"));

            Install();

            var entries = SampleGame.Read(archive);
            Assert.Equal("Nova hra\nPokracovat\nNastaveni", entries["text/menu.txt"]);
            Assert.Equal("Lektvar", entries["text/items.txt"]);
            // Entries with no bundled replacement must come through unchanged.
            Assert.Equal("Good morning! Did you sleep well?", entries["text/dialog.txt"]);
            Assert.Equal("Press Start", entries["ui/title.txt"]);
            Assert.Equal(original, File.ReadAllBytes(archive + ".backup"));
            Assert.Equal("Hotovo!", log[log.Count - 1]);
            Assert.Equal(100, progress[progress.Count - 1]);
        }

        [Fact]
        public void RestoreBringsBackTheOriginalOnceOnly()
        {
            Bundle("text/menu.txt", Encoding.UTF8.GetBytes("Nova hra"));
            Install();

            Assert.True(ARC1Patcher.Restore(archive, log.Add));
            Assert.Equal(original, File.ReadAllBytes(archive));

            // The first Restore uses up the backup, so the second is expected to fail, return
            // false and log the prefixed message.
            Assert.False(ARC1Patcher.Restore(archive, log.Add));
            Assert.Contains("[CHYBA] Zaloha nenalezena!", log);
        }

        [Fact]
        public void SecondInstallKeepsTheFirstBackup()
        {
            Bundle("text/menu.txt", Encoding.UTF8.GetBytes("Nova hra"));
            Install();
            // A second install must not replace the backup with the already patched archive, or
            // Restore could no longer return the original.
            Install();

            Assert.Equal(original, File.ReadAllBytes(archive + ".backup"));
            Assert.Equal("Nova hra", SampleGame.Read(archive)["text/menu.txt"]);
        }

        [Fact]
        public void PatchRejectsAFileThatIsNotArc1()
        {
            byte[] notArchive = Encoding.ASCII.GetBytes("this is not an archive at all");
            File.WriteAllBytes(archive, notArchive);

            // With an empty map, only the format check can fail. Throws<Exception> demands exactly
            // that type, not a subclass.
            var error = Assert.Throws<Exception>(() => ARC1Patcher.Patch(archive, new Dictionary<string, byte[]>(), log.Add, progress.Add));

            Assert.Equal("Neplatny resources.bin (spatny ARC1 magic)", error.Message);
            // Rejection must happen before any write or backup.
            Assert.Equal(notArchive, File.ReadAllBytes(archive));
            Assert.False(File.Exists(archive + ".backup"));
        }

        [Fact]
        public void LoadTranslationRejectsABundledFileOfPartialBlocks()
        {
            Directory.CreateDirectory(Path.Combine(work, "data", "text"));
            // Twenty bytes is not a whole number of 16-byte AES blocks, so decryption is expected
            // to fail. ThrowsAny accepts whatever exception type results.
            File.WriteAllBytes(Path.Combine(work, "data", "text", "menu.txt"), new byte[20]);

            Assert.ThrowsAny<Exception>(() => MainForm.LoadTranslation(Path.Combine(work, "data")));
        }
    }
}
