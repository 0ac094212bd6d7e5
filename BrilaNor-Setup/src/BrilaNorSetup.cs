/*
 * Installs a game client from a zip archive that sits beside the executable. It checks that the
 * archive exists, settles the install folder through message boxes or a folder picker, then
 * unpacks on a worker thread while a small progress window runs on the UI thread. The worker and
 * UI thread share the error string and the progress controls. The worker posts every control
 * update and the final close through BeginInvoke, and Main reads error only after Application.Run
 * returns. Exit code is 1 when the archive is missing or unpacking throws, otherwise 0, even when
 * the user backs out.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Windows.Forms;

// BrilaNor's installer. Shipped as BrilaNor-Setup.exe next to BrilaNor-Client.zip.
// Asks where to install (C:\BrilaNor by default), unpacks the bundled client, and
// puts a BrilaNor shortcut on the desktop.
static class BrilaNorSetup
{
    /// <summary>
    /// FolderBrowserDialog and the COM shell object need a single-threaded apartment.
    /// </summary>
    [STAThread]
    static int Main()
    {
        Application.EnableVisualStyles();

        var setupDir = AppDomain.CurrentDomain.BaseDirectory;
        var zip = Path.Combine(setupDir, "BrilaNor-Client.zip");
        if (!File.Exists(zip)) {
            MessageBox.Show("BrilaNor-Client.zip must be in the same folder as this setup program:\n" + setupDir,
                "BrilaNor Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        // Where to install: default C:\BrilaNor, or pick another folder.
        var target = @"C:\BrilaNor";
        var ask = MessageBox.Show("BrilaNor will be installed to:\n\n" + target +
            "\n\nIt needs about 6 GB free. Click OK to install, or Cancel to pick another folder.",
            "BrilaNor Setup", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
        if (ask == DialogResult.Cancel) {
            using (var fb = new FolderBrowserDialog { Description = "Choose the folder to install BrilaNor into (a new 'BrilaNor' folder is created inside it)." })
            {
                if (fb.ShowDialog() != DialogResult.OK) return 0;
                // A "BrilaNor" subfolder is appended, so picking D:\Games installs into
                // D:\Games\BrilaNor.
                target = Path.Combine(fb.SelectedPath, "BrilaNor");
            }
        }

        // The overwrite prompt appears only when BrilaNor.exe is present; a folder without it is
        // installed into without asking.
        if (Directory.Exists(target) && File.Exists(Path.Combine(target, "BrilaNor.exe")))
            if (MessageBox.Show("BrilaNor is already installed in " + target + ".\nInstall over it? (your settings stay)",
                "BrilaNor Setup", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;

        // With ControlBox off the user cannot close the window, so it stays up until the worker
        // posts Close.
        var form = new Form {
            Text = "BrilaNor Setup", Width = 460, Height = 140, StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ControlBox = false
        };
        var label = new Label { Left = 15, Top = 15, Width = 420, Text = "Unpacking the game files..." };
        var bar = new ProgressBar { Left = 15, Top = 45, Width = 415, Height = 22, Minimum = 0, Maximum = 1000 };
        form.Controls.Add(label); form.Controls.Add(bar);

        string error = null;
        var worker = new Thread(delegate() {
            try {
                Directory.CreateDirectory(target);
                using (var arch = ZipFile.OpenRead(zip))
                {
                    // Total is the sum of uncompressed entry sizes, the denominator for progress.
                    long total = 0, done = 0;
                    foreach (var e in arch.Entries) total += e.Length;
                    foreach (var e in arch.Entries)
                    {
                        var dest = Path.GetFullPath(Path.Combine(target, e.FullName.Replace('/', Path.DirectorySeparatorChar)));
                        // An entry whose resolved path does not start with the target's full path
                        // and a separator is skipped instead of written, so a sibling folder with
                        // the same prefix (C:\BrilaNor2) stays out too.
                        if (!dest.StartsWith(Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
                        // Zip directory entries end in '/' and carry no data.
                        if (e.FullName.EndsWith("/")) { Directory.CreateDirectory(dest); continue; }
                        // Parent folders are created here because an archive need not list
                        // directory entries.
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        using (var s = e.Open())
                        using (var outf = new FileStream(dest, FileMode.Create, FileAccess.Write))
                        {
                            var buf = new byte[1 << 20];
                            int n;
                            while ((n = s.Read(buf, 0, buf.Length)) > 0) {
                                outf.Write(buf, 0, n);
                                done += n;
                                // For example, 250 MB done of 1000 MB gives 250, shown as 25%. An
                                // empty archive counts as complete instead of dividing by zero.
                                int pct = total == 0 ? 1000 : (int)(done * 1000 / total);
                                // Because pct is declared inside the loop, each queued update
                                // keeps its own value. Math.Min keeps bar.Value within Maximum.
                                form.BeginInvoke(new Action(() => { bar.Value = Math.Min(1000, pct); label.Text = "Unpacking the game files... " + (pct / 10) + "%"; }));
                            }
                        }
                    }
                }
                // Shortcut to BrilaNor.exe on the desktop.
                try {
                    // Failures while making the shortcut are caught here and never set error, so
                    // the install still reports success.
                    dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                    string lnkPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "BrilaNor.lnk");
                    dynamic lnk = shell.CreateShortcut(lnkPath);
                    lnk.TargetPath = Path.Combine(target, "BrilaNor.exe");
                    lnk.WorkingDirectory = target;
                    lnk.Description = "BrilaNor";
                    lnk.Save();
                } catch { }
            } catch (Exception ex) {
                // Only the message is kept for the failure dialog shown after the window closes.
                error = ex.Message;
            }
            // Posted on both the success and failure paths so Application.Run returns.
            form.BeginInvoke(new Action(() => form.Close()));
        });
        // Starting on Shown ensures the form's handle exists before the worker calls BeginInvoke.
        form.Shown += (s, e) => worker.Start();
        Application.Run(form);

        if (error != null) { MessageBox.Show("Setup failed:\n" + error, "BrilaNor Setup", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
        MessageBox.Show("BrilaNor is installed in:\n" + target +
            "\n\nUse the BrilaNor shortcut on your desktop. Windows will ask for permission when you start it; click Yes.",
            "BrilaNor Setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return 0;
    }
}
