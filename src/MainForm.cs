/*
 * Runs a small window for choosing the archive path and then installing or restoring the
 * translation. Each job runs on a background thread through RunJob. That thread calls ARC1Patcher
 * with Log and SetProgress as callbacks, and both callbacks marshal back to the UI thread with
 * Invoke. Install first decrypts every file in the data folder beside the executable into a map
 * from archive path to bytes. The patcher receives that map. Both job buttons stay disabled until
 * the running job ends, so jobs never overlap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ChronoTriggerCZ
{
    internal class MainForm : Form
    {
        private readonly TextBox pathBox = new TextBox { Location = new Point(12, 14), Width = 380 };
        private readonly Button browseButton = new Button { Text = "Vybrat...", Location = new Point(400, 12), Width = 100 };
        private readonly Button installButton = new Button { Text = "Instalovat preklad", Location = new Point(12, 44), Width = 240 };
        private readonly Button restoreButton = new Button { Text = "Obnovit original", Location = new Point(260, 44), Width = 240 };
        private readonly ProgressBar progressBar = new ProgressBar { Location = new Point(12, 78), Width = 488 };
        private readonly TextBox logBox = new TextBox
        {
            Location = new Point(12, 108), Size = new Size(488, 220), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical
        };

        public MainForm()
        {
            Text = "Cesky preklad - instalace";
            ClientSize = new Size(512, 340);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            Controls.AddRange(new Control[] { pathBox, browseButton, installButton, restoreButton, progressBar, logBox });
            browseButton.Click += (s, e) => Browse();
            installButton.Click += (s, e) =>
            {
                // Read on the UI thread before the job starts, because the worker thread must not
                // touch the TextBox.
                string path = pathBox.Text;
                string dataDir = Path.Combine(Application.StartupPath, "data");
                // LoadTranslation runs inside the job, so a missing data folder or a bad bundled
                // file throws on the worker and is logged by RunJob before any patching starts.
                RunJob(() => ARC1Patcher.Patch(path, LoadTranslation(dataDir), Log, SetProgress));
            };
            restoreButton.Click += (s, e) =>
            {
                string path = pathBox.Text;
                RunJob(() => ARC1Patcher.Restore(path, Log));
            };
        }

        /// <summary>
        /// Reads and decrypts every bundled file under dataDir, subfolders included. A file's path
        /// relative to dataDir, with '/' separators, is its path inside the archive.
        /// </summary>
        internal static Dictionary<string, byte[]> LoadTranslation(string dataDir)
        {
            // Normalises the root to end in exactly one separator, so that Substring strips the
            // prefix whether or not dataDir had one. For example, "C:\app\data\text\menu.txt"
            // becomes "text/menu.txt".
            string root = Path.GetFullPath(dataDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var replacements = new Dictionary<string, byte[]>();
            foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                string archivePath = file.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/');
                // A decryption failure propagates and aborts the whole load, so no partial map is
                // returned.
                replacements[archivePath] = CryptoHelper.Decrypt(File.ReadAllBytes(file));
            }
            return replacements;
        }

        private void Browse()
        {
            using (var dialog = new OpenFileDialog { Filter = "resources.bin|resources.bin|Vsechny soubory|*.*" })
            {
                // Cancelling leaves the current path unchanged.
                if (dialog.ShowDialog(this) == DialogResult.OK) pathBox.Text = dialog.FileName;
            }
        }

        /// <summary>Runs a job off the UI thread with both job buttons disabled until it ends.</summary>
        private void RunJob(Action job)
        {
            installButton.Enabled = restoreButton.Enabled = false;
            progressBar.Value = 0;
            // A background thread does not keep the process alive after the window closes.
            new Thread(() =>
            {
                try
                {
                    job();
                }
                catch (Exception ex)
                {
                    Log("[CHYBA] " + ex.Message);
                }
                // Re-enables the buttons after success and after failure alike.
                Invoke((Action)(() => installButton.Enabled = restoreButton.Enabled = true));
            }) { IsBackground = true }.Start();
        }

        private void Log(string line)
        {
            // Invoke blocks the worker until the line is appended, so lines appear in the order
            // they were logged.
            Invoke((Action)(() => logBox.AppendText(line + Environment.NewLine)));
        }

        private void SetProgress(int percent)
        {
            // Values outside the bar's default range of 0 to 100 make the setter throw. Invoke
            // rethrows that on the worker, where RunJob logs it.
            Invoke((Action)(() => progressBar.Value = percent));
        }
    }
}
