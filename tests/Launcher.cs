/*
 * Exercises the launcher's internal rules inside the test process. Each test reaches a private
 * static method or field of the launcher by name through Desktop, sets the static state that
 * method reads, and asserts on the result. The form tests build the non-public nested LauncherForm
 * with reflection and drive its controls directly, without a player. Static fields such as pingMs,
 * pingHost, gamePid and logFile are shared by every test, so tests that change them set them back
 * in finally blocks or before they return.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>The rules the launcher's jobs rest on, called in this process through reflection.</summary>
public class Launcher
{
    /// <summary>
    /// LauncherForm is nested and non-public, so it is looked up once with BindingFlags.NonPublic,
    /// and every form test builds on this Type.
    /// </summary>
    private static readonly Type FormType = Desktop.Launcher.GetNestedType("LauncherForm", BindingFlags.NonPublic);

    /// <summary>
    /// Passes the game folder and true to the form's two-argument constructor, and Activator picks
    /// the constructor that matches those argument types.
    /// </summary>
    private static Form NewForm(string dir) { return (Form)Activator.CreateInstance(FormType, dir, true); }

    private static void Press(object form, string button)
    {
        // OnClick is protected on Control, so it is invoked through reflection on the named
        // member. This raises the button's Click handler as a real press would, without the window
        // being shown.
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(Desktop.Member(form, button), new object[] { EventArgs.Empty });
    }

    private static string Target(string dir, string rel, out bool launcher)
    {
        // The third argument is an out parameter, and reflection writes its new value back into
        // the args array. The flag is therefore read from args[2] after the call.
        object[] args = { dir, rel, false };
        string target = (string)Desktop.Call("PatchTarget", args);
        launcher = (bool)args[2];
        return target;
    }

    [Fact]
    public void VerifyManifestRefusesAMissingOrWrongSignature()
    {
        // The manifest is only a version line. Both a null signature and a 384-byte signature of
        // zeros must be refused.
        byte[] manifest = Encoding.ASCII.GetBytes("7\n");
        Assert.False((bool)Desktop.Call("VerifyManifest", manifest, null));
        Assert.False((bool)Desktop.Call("VerifyManifest", manifest, new byte[384]));
    }

    [Fact]
    public void PatchTargetKeepsEveryEntryInsideTheGameFolder()
    {
        string dir = Desktop.NewFolder() + Path.DirectorySeparatorChar;   // as BaseDirectory gives it
        bool launcher;
        // Names are trimmed and matched without regard to case, so " ragexere.exe" resolves to the
        // folder's RagexeRE.exe. The launcher's own exe is redirected to a .new file, and the out
        // flag reports that redirection.
        Assert.Equal(dir + "RagexeRE.exe", Target(dir, " ragexere.exe", out launcher));
        Assert.False(launcher);
        Assert.Equal(dir + "Setup.exe", Target(dir, "Setup.exe", out launcher));
        Assert.Equal(dir + "BrilaNor.exe.new", Target(dir, "BrilaNor.exe", out launcher));
        Assert.True(launcher);
        // A name given with forward slashes comes back under the folder with backslashes.
        Assert.Equal(dir + @"data\sprite\a.spr", Target(dir, "data/sprite/a.spr", out launcher));
        Assert.False(launcher);
        Assert.Equal(dir + @"system\iteminfo.lub", Target(dir, @"system\iteminfo.lub", out launcher));
        // Each of these yields null: a blank name, a parent step, a drive or rooted path, a folder
        // other than data or system, an executable or script inside those folders in any letter
        // case, and the launcher's exe anywhere but the root.
        foreach (string refused in new[] { " ", @"data\..\x.txt", "C:/data/x.txt", "/data/x.txt", "save/x.txt",
                                           "data/x.dll", "data/X.EXE", "System/run.bat", "data/BrilaNor.exe" })
            Assert.Null(Target(dir, refused, out launcher));
    }

    [Fact]
    public void AnsiNameRestoresOnlyNamesThatConvertBothWays()
    {
        // The system code page under Mono is the locale's, UTF-8 (.ci/run sets C.UTF-8): the
        // Latin-1 reading of its bytes C3 A9 is é.
        Assert.Equal("data/\u00E9.txt", Desktop.Call("AnsiName", "data/\u00C3\u00A9.txt", 28591));
        // Plain ASCII reads the same under both code pages and is returned unchanged.
        Assert.Equal("data/a.txt", Desktop.Call("AnsiName", "data/a.txt", 28591));
        Assert.Equal("data/\u00E9.txt", Desktop.Call("AnsiName", "data/\u00E9.txt", 28591));    // a lone E9: kept
        Assert.Equal("data/\u0416.txt", Desktop.Call("AnsiName", "data/\u0416.txt", 28591));    // not Latin-1: kept
    }

    [Fact]
    public void PickServerConfigTakesTheHomeFileWhereItsServerAnswers()
    {
        // Port 0 lets the system choose a free port. The listener only has to accept connections
        // for the home server to count as answering.
        TcpListener server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        try
        {
            string dir = Desktop.NewFolder();
            int port = ((IPEndPoint)server.LocalEndpoint).Port;
            // The home file points at localhost on the listening port, and the away file points at
            // an .invalid host that cannot resolve. Only home answers, and its content is written
            // to both account locations with the address resolved to 127.0.0.1.
            File.WriteAllText(Path.Combine(dir, "brilanor-home.xml"), "<address>localhost</address><port>" + port + "</port>");
            File.WriteAllText(Path.Combine(dir, "brilanor-away.xml"), "<address>away.invalid</address><port>6900</port>");
            Desktop.Call("PickServerConfig", dir);
            foreach (string account in new[] { "brilanor.xml", "data/brilanor.xml" })
                Assert.Equal("<address>127.0.0.1</address><port>" + port + "</port>", File.ReadAllText(Path.Combine(dir, account)));

            // With only one of the two files there is nothing to choose between.
            string lone = Desktop.NewFolder();
            File.Copy(Path.Combine(dir, "brilanor-home.xml"), Path.Combine(lone, "brilanor-home.xml"));
            Desktop.Call("PickServerConfig", lone);
            // No account file is written when there is no second file to choose against.
            Assert.False(File.Exists(Path.Combine(lone, "brilanor.xml")));
        }
        finally { server.Stop(); }
    }

    [Fact]
    public void PingMeasuresTheAccountFilesServerForTheGameTitle()
    {
        TcpListener server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        try
        {
            int port = ((IPEndPoint)server.LocalEndpoint).Port;
            string dir = Desktop.NewFolder();
            // The root copy has spaces around its address and port 1. The assert that pingPort is
            // 1 shows this copy was read while the data folder has none.
            File.WriteAllText(Path.Combine(dir, "brilanor.xml"), "<address> 127.0.0.1 </address><port>1</port>");
            Desktop.Call("ReadServer", dir);
            Assert.Equal(1, Desktop.Get("pingPort"));
            // The copy in the data folder comes first.
            Directory.CreateDirectory(Path.Combine(dir, "data"));
            File.WriteAllText(Path.Combine(dir, "data", "brilanor.xml"),
                "<address>127.0.0.1</address><port>" + port + "</port>");
            Desktop.Call("ReadServer", dir);
            Assert.Equal("127.0.0.1", Desktop.Get("pingHost"));
            Assert.Equal(port, Desktop.Get("pingPort"));

            // pingMs -2 is shown as still measuring and -1 as no answer. Any value of 0 or more is
            // shown in milliseconds.
            Desktop.Set("pingMs", -2);
            Assert.Equal("Ragnarok  |  BrilaNor  |  ping ...", Desktop.Call("PingText"));
            Desktop.Set("pingMs", -1);
            Assert.Equal("Ragnarok  |  BrilaNor  |  ping no answer", Desktop.Call("PingText"));

            // PingLoop runs on a background thread so it cannot keep the test process alive. The
            // test polls up to 50 times at 100 ms each for the first measurement.
            new Thread(() => Desktop.Call("PingLoop")) { IsBackground = true }.Start();
            for (int i = 0; i < 50 && (int)Desktop.Get("pingMs") < 0; i++) Thread.Sleep(100);
            Assert.Equal("Ragnarok  |  BrilaNor  |  ping " + Desktop.Get("pingMs") + " ms", Desktop.Call("PingText"));
            Assert.InRange((int)Desktop.Get("pingMs"), 0, 2500);
        }
        finally { Desktop.Set("pingHost", null); server.Stop(); }
    }

    [Fact]
    public void LoginScreenButtonsAreCaughtOnlyInsideTheirBoxes()
    {
        // Each box is an int array checked against a press given relative to the client's centre.
        int[] exit = (int[])Desktop.Get("exitBox"), signUp = (int[])Desktop.Get("signUpBox");
        // An 800x600 client pressed at (330, 500) is (-70, 200) from its centre.
        Assert.True((bool)Desktop.Call("InBox", exit, -70, 200));
        Assert.False((bool)Desktop.Call("InBox", signUp, -70, 200));
        // The exit box takes x -46 but not x -45 at y 220. The sign-up box takes (-45, 190) but
        // not (0, 221).
        Assert.True((bool)Desktop.Call("InBox", exit, -46, 220));
        Assert.False((bool)Desktop.Call("InBox", exit, -45, 220));
        Assert.True((bool)Desktop.Call("InBox", signUp, -45, 190));
        Assert.False((bool)Desktop.Call("InBox", signUp, 0, 221));

        // Without a game of ours, or without the connection table, the game counts as connected
        // and its clicks are left alone.
        Desktop.Set("gamePid", 0);
        Assert.True((bool)Desktop.Call("GameConnected"));
        Desktop.Set("gamePid", Process.GetCurrentProcess().Id);
        Assert.True((bool)Desktop.Call("GameConnected"));
        Desktop.Set("gamePid", 0);

        // The release of a swallowed press is swallowed once, and the next one is passed on.
        Desktop.Set("swallowUp", true);
        // With swallowUp set, the first release returns 1, so it is not passed on, and the flag is
        // cleared. The identical second call therefore returns zero.
        Assert.Equal((IntPtr)1, Desktop.Call("MouseHook", 0, (IntPtr)0x202, IntPtr.Zero));
        Assert.Equal(IntPtr.Zero, Desktop.Call("MouseHook", 0, (IntPtr)0x202, IntPtr.Zero));
    }

    [Fact]
    public void StartUpRemovesSelfUpdateLeftoversAndTheLogStartsOverPast200000Bytes()
    {
        string dir = Desktop.NewFolder();
        // All three files are created, and only the plain exe must remain after cleanup.
        foreach (string f in new[] { "BrilaNor.exe", "BrilaNor.exe.old", "BrilaNor.exe.new" })
            File.WriteAllText(Path.Combine(dir, f), f);
        Desktop.Call("CleanOldLauncher", dir);
        Assert.Equal(new[] { Path.Combine(dir, "BrilaNor.exe") }, Directory.GetFiles(dir));

        string log = Path.Combine(dir, "launcher.log");
        Desktop.Set("logFile", log);
        try
        {
            // A log of exactly 200000 bytes is still appended to. The next write finds it past the
            // limit and starts the file over with only the new line, which is under 100 bytes.
            File.WriteAllText(log, new string('x', 200000));
            Desktop.Call("Log", "kept");
            Assert.EndsWith("  kept\r\n", File.ReadAllText(log));
            Desktop.Call("Log", "over");
            Assert.InRange(new FileInfo(log).Length, 1, 100);
            Assert.EndsWith("  over\r\n", File.ReadAllText(log));
        }
        finally { Desktop.Set("logFile", null); }
    }

    [Fact]
    public void ASecondLaunchOpensNoWindow()
    {
        object exit = null;
        using (new Mutex(true, @"Local\BrilaNor-Launcher"))
        {
            // This thread holds the single-instance mutex, so Main started on another thread must
            // return 0 at once. The join has a time limit, so a launch that opened a window fails
            // the test instead of hanging it.
            Thread second = new Thread(() => exit = Desktop.Call("Main", new object[] { new string[0] }));
            second.IsBackground = true;
            second.Start();
            Assert.True(second.Join(10000), "the second launch opened the launcher");
        }
        Assert.Equal(0, exit);
    }

    [Fact]
    public void NewsShowsDatedEntriesWithGoldHeadingsAndBullets()
    {
        using (Form form = NewForm(Desktop.NewFolder()))
        {
            RichTextBox news = (RichTextBox)Desktop.Member(form, "news");
            // An "==" line becomes a date line followed by a heading taken from after the first
            // bar, and later bars are kept. A "-" line becomes an indented bullet, and a blank
            // line before the next entry adds spacing.
            FormType.GetMethod("ShowNews").Invoke(form, new object[] { "== 1 May | Heading | with bar\r\n- bullet\nplain\n\n== 2 May\n- two" });
            Assert.Equal("1 May\nHeading | with bar\n  \u2022  bullet\nplain\n\n\n2 May\n\n  \u2022  two\n", news.Text);
            news.Select(news.Text.IndexOf("Heading"), 7);
            // The heading text is coloured with RGB 246, 195, 67.
            Assert.Equal(Color.FromArgb(246, 195, 67).ToArgb(), news.SelectionColor.ToArgb());

            // With null news, a failure message is shown in place of entries.
            FormType.GetMethod("ShowNews").Invoke(form, new object[] { null });
            Assert.StartsWith("News could not be loaded.", news.Text);
        }
    }

    [Fact]
    public void AutoStartBoxIsKeptInTheSettingsFile()
    {
        string dir = Desktop.NewFolder();
        string settings = Path.Combine(dir, "launcher-settings.txt");
        // With no settings file the box starts unchecked. Each change is written at once, and a
        // new form on the same folder reads the saved value back.
        using (Form form = NewForm(dir))
        {
            CheckBox auto = (CheckBox)Desktop.Member(form, "auto");
            Assert.False(auto.Checked);
            auto.Checked = true;
            Assert.Equal("autostart=1\r\n", File.ReadAllText(settings));
        }
        using (Form form = NewForm(dir))
        {
            CheckBox auto = (CheckBox)Desktop.Member(form, "auto");
            Assert.True(auto.Checked);
            auto.Checked = false;
            Assert.Equal("autostart=0\r\n", File.ReadAllText(settings));
        }
    }

    [Fact]
    public void SettingsStartsTheClientsSetupInTheGameFolderOrSaysItIsMissing()
    {
        string game = Desktop.NewGame(true);
        using (Form form = NewForm(game))
        {
            Press(form, "settings");
            string args, cwd;
            // Setup.exe is found among running processes and killed before its working folder is
            // checked, so a failing assert leaves no process behind.
            int setup = Desktop.FindProcess(game, "Setup.exe", out args, out cwd);
            Process.GetProcessById(setup).Kill();
            Assert.Equal(game, cwd);

            // REGISTER and DISCORD hand their pages to a browser; without one nothing happens.
            Press(form, "reg");
            Press(form, "discord");
            // PlayRequested stays false, so neither button asks for the game.
            Assert.False((bool)Desktop.Member(form, "PlayRequested"));

            File.Delete(Path.Combine(game, "Setup.exe"));
            // With Setup.exe gone, the press shows a message box and blocks until it is answered.
            // The answering thread is therefore started before the press.
            Thread answer = new Thread(() => Desktop.Accept("BrilaNor")) { IsBackground = true };
            answer.Start();
            Press(form, "settings");                    // returns once the box is answered
            Assert.True(answer.Join(10000));
        }
    }
}
