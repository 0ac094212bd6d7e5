/*
 * Starts the built launcher and installer as separate processes and checks what a player would
 * meet. The checks cover exit codes, message boxes accepted by window title, clicks at fixed
 * window coordinates, the processes they start, and the files and log they leave. The launcher is
 * pointed at a patch URL, usually one with no server behind it, and one test serves a signed
 * manifest from a local HttpListener. The installer tests copy the built setup exe into a new
 * folder, beside a client zip built per test or none.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>Both programs started as a player starts them, under Mono on the Xvfb display.</summary>
public class Programs
{
    /// <summary>
    /// The port comes from Desktop.ClosedPort and nothing listens on it here, so update requests to
    /// this URL find no server.
    /// </summary>
    private static readonly string NoServer = "http://127.0.0.1:" + Desktop.ClosedPort() + "/";

    private static Process Launch(string game, string args, string patchUrl)
    {
        // The game folder is both the exe's location and its working folder.
        return Desktop.Start(Path.Combine(game, "BrilaNor.exe"), args, game, patchUrl);
    }

    [Fact]
    public void LauncherWithoutTheGameShowsAnErrorAndExits1()
    {
        string game = Desktop.NewGame(false);
        // Without the game the launcher shows an error box, and accepting it lets the process exit
        // with 1.
        Process p = Launch(game, "", NoServer);
        Desktop.Accept("BrilaNor");
        Assert.Equal(1, Desktop.Exit(p));
    }

    [Fact]
    public void LauncherOpensAndXClosesItWithoutPlaying()
    {
        string game = Desktop.NewGame(true);
        // Neither server file's port answers. The closing assert shows that no account file is
        // written in that case.
        File.WriteAllText(Path.Combine(game, "brilanor-home.xml"), "<address>127.0.0.1</address><port>1</port>");
        File.WriteAllText(Path.Combine(game, "brilanor-away.xml"), "<address>127.0.0.1</address><port>1</port>");
        Process p = Launch(game, "", NoServer);
        string window = Desktop.Window("BrilaNor");
        Desktop.Click(window, 60, 60);                  // a press on the header starts a drag
        Desktop.Click(window, 772, 25);                 // X
        // Closing with X ends the launcher with 0 and starts no game.
        Assert.Equal(0, Desktop.Exit(p));
        Assert.False(File.Exists(Path.Combine(game, "brilanor.xml")));
    }

    [Fact]
    public void PlayStartsTheGameWithTheAwayAccountFileAndWaitsForIt()
    {
        string game = Desktop.NewGame(true);
        File.WriteAllText(Path.Combine(game, "brilanor-home.xml"), "<address>127.0.0.1</address><port>" + Desktop.ClosedPort() + "</port>");
        File.WriteAllText(Path.Combine(game, "brilanor-away.xml"), "<clientinfo><address>localhost</address><port>6900</port></clientinfo>");
        Process p = Launch(game, "", NoServer);
        string window = Desktop.Window("BrilaNor");
        // PLAY is enabled once the update has given up.
        for (int i = 0; i < 40 && Desktop.Visible("BrilaNor").Length > 0; i++)
        {
            Desktop.Click(window, 150, 505);
            Thread.Sleep(500);
        }
        string args, cwd;
        int gamePid = Desktop.FindProcess(game, "RagexeRE.exe", out args, out cwd);
        // The client is started from the game folder with that argument and the account file name.
        Assert.Equal("1sak1 /account:brilanor.xml", args);
        Assert.Equal(game, cwd);
        foreach (string account in new[] { "brilanor.xml", "data/brilanor.xml" })
            Assert.Equal("<clientinfo><address>127.0.0.1</address><port>6900</port></clientinfo>",
                         File.ReadAllText(Path.Combine(game, account)));
        // After a second the launcher must still be running, and killing the game then lets it
        // exit with 0.
        Thread.Sleep(1000);
        Assert.False(p.HasExited, "the launcher must wait for the game");
        Process.GetProcessById(gamePid).Kill();
        Assert.Equal(0, Desktop.Exit(p));
    }

    [Fact]
    public void UpdateOnlyRefusesAForeignSignatureAndDownloadsNothing()
    {
        string site = Desktop.NewFolder();
        byte[] file = Encoding.ASCII.GetBytes("patched");
        string hash;
        // The manifest lists the file by its lowercase hex SHA-256, and the file is served under
        // that hash, so only the signature is wrong.
        using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
        byte[] manifest = Encoding.ASCII.GetBytes("5\n" + hash + "\tdata/news.txt\n");
        File.WriteAllBytes(Path.Combine(site, "patch.txt"), manifest);
        // The signature comes from a newly generated 2048-bit key that the launcher does not know.
        using (RSACryptoServiceProvider foreign = new RSACryptoServiceProvider(2048))
            File.WriteAllBytes(Path.Combine(site, "patch.txt.sig"), foreign.SignData(manifest, "SHA256"));
        Directory.CreateDirectory(Path.Combine(site, "files"));
        File.WriteAllBytes(Path.Combine(site, "files", hash), file);

        int port = Desktop.ClosedPort();
        List<string> asked = new List<string>();
        HttpListener http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        http.Start();
        // The file server records every requested path and answers 404 for files it lacks.
        // Exceptions, such as those thrown after Stop, are swallowed.
        new Thread(() =>
        {
            while (http.IsListening)
            {
                try
                {
                    HttpListenerContext c = http.GetContext();
                    lock (asked) asked.Add(c.Request.Url.AbsolutePath);
                    string path = Path.Combine(site, c.Request.Url.AbsolutePath.TrimStart('/'));
                    if (File.Exists(path)) { byte[] b = File.ReadAllBytes(path); c.Response.OutputStream.Write(b, 0, b.Length); }
                    else c.Response.StatusCode = 404;
                    c.Response.Close();
                }
                catch (Exception) { }
            }
        }) { IsBackground = true }.Start();

        string game = Desktop.NewGame(true);
        // --update-only exits with 2 when the update fails. The listener is stopped in the finally
        // block even when the assert fails.
        try { Assert.Equal(2, Desktop.Exit(Launch(game, "--update-only", "http://127.0.0.1:" + port + "/"))); }
        finally { http.Stop(); }
        string log = File.ReadAllText(Path.Combine(game, "launcher.log"));
        Assert.Contains("patch.txt signature is NOT valid", log);
        Assert.Contains("could not be verified", log);
        // Only the manifest and its signature were requested, so nothing was downloaded after
        // verification failed.
        lock (asked) Assert.Equal(new[] { "/patch.txt", "/patch.txt.sig" }, asked);
        Assert.False(File.Exists(Path.Combine(game, "data", "news.txt")));
        // Neither the listed file nor the version file was written.
        Assert.False(File.Exists(Path.Combine(game, "patch-version.txt")));
    }

    [Fact]
    public void UpdateOnlyWithoutAServerSaysSoAndExits2()
    {
        string game = Desktop.NewGame(true);
        Assert.Equal(2, Desktop.Exit(Launch(game, "--update-only", NoServer)));
        Assert.Contains("update-only: Could not reach the update server", File.ReadAllText(Path.Combine(game, "launcher.log")));
    }

    [Fact]
    public void ScreenshotSavesTheWindowAsAn800x560Png()
    {
        string game = Desktop.NewGame(false);
        string shot = Path.Combine(game, "shot.png");
        // --screenshot saves the window to the given path and exits with 0, even without the game
        // files.
        Assert.Equal(0, Desktop.Exit(Launch(game, "--screenshot " + shot, NoServer)));
        using (Image png = Image.FromFile(shot))
        {
            Assert.Equal(new Size(800, 560), png.Size);
            Assert.Equal(System.Drawing.Imaging.ImageFormat.Png.Guid, png.RawFormat.Guid);
        }
    }

    private static string Installer(Action<ZipArchive> client)
    {
        string folder = Desktop.NewFolder();
        // The setup exe is taken from the sibling project's build output under the same
        // configuration folder as this assembly. For example, tests/bin/Release/net48/ is trimmed,
        // its parent directory is bin/Release, and the configuration name is Release.
        string built = Path.Combine(Desktop.Root, "BrilaNor-Setup", "bin", Path.GetFileName(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'))), "net48");
        File.Copy(Path.Combine(built, "BrilaNor-Setup.exe"), Path.Combine(folder, "BrilaNor-Setup.exe"));
        // A null action makes no zip, which the missing-zip test relies on.
        if (client != null)
            using (ZipArchive zip = ZipFile.Open(Path.Combine(folder, "BrilaNor-Client.zip"), ZipArchiveMode.Create))
                client(zip);
        return folder;
    }

    private static Process Setup(string folder)
    {
        return Desktop.Start(Path.Combine(folder, "BrilaNor-Setup.exe"), "", folder, "");
    }

    private static void Add(ZipArchive zip, string name, string text)
    {
        // Each entry holds the given text, written through a StreamWriter.
        using (StreamWriter w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(text);
    }

    [Fact]
    public void InstallerUnpacksTheClientOverAnOldOneAndSkipsEntriesOutsideItsFolder()
    {
        string folder = Installer(zip =>
        {
            Add(zip, "BrilaNor.exe", "new launcher");
            Add(zip, "data/clientinfo.txt", "client");
            // Under Mono C:\BrilaNor is a folder of that name in the working folder, so this
            // entry lands in its sibling C:\BrilaNor2.
            Add(zip, @"../C:\BrilaNor2/evil.txt", "outside");
        });
        // Under Mono, the installer's C:\BrilaNor is this folder's child of that name. The old exe
        // placed there is the one the second prompt offers to replace.
        string target = Path.Combine(folder, @"C:\BrilaNor");
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(target, "BrilaNor.exe"), "old launcher");
        Process p = Setup(folder);
        Desktop.Accept("BrilaNor Setup");               // install to C:\BrilaNor
        Desktop.Accept("BrilaNor Setup");               // over the BrilaNor that is there
        Desktop.Accept("BrilaNor Setup");               // BrilaNor is installed in
        Assert.Equal(0, Desktop.Exit(p));
        Assert.Equal("new launcher", File.ReadAllText(Path.Combine(target, "BrilaNor.exe")));
        Assert.Equal("client", File.ReadAllText(Path.Combine(target, "data", "clientinfo.txt")));
        // The entry that climbs out with ".." is skipped, so its sibling folder never appears.
        Assert.False(Directory.Exists(Path.Combine(folder, @"C:\BrilaNor2")));
    }

    [Fact]
    public void InstallerWithoutItsZipOrWithABrokenOneFailsWith1()
    {
        string folder = Installer(null);
        Process p = Setup(folder);
        Desktop.Accept("BrilaNor Setup");               // the zip must be beside it
        Assert.Equal(1, Desktop.Exit(p));
        // No folder is created when the zip is missing.
        Assert.Empty(Directory.GetDirectories(folder));

        // A file that is not a zip passes the first prompt and fails afterwards, again with exit
        // code 1.
        File.WriteAllText(Path.Combine(folder, "BrilaNor-Client.zip"), "not a zip");
        p = Setup(folder);
        Desktop.Accept("BrilaNor Setup");               // install to C:\BrilaNor
        Desktop.Accept("BrilaNor Setup");               // Setup failed
        Assert.Equal(1, Desktop.Exit(p));
    }
}
