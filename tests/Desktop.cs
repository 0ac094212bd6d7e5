using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Reaches the launcher's private members, lays out game folders from the built game/ folder,
/// and starts the programs under Mono on the Xvfb display that .ci/run starts.
/// </summary>
static class Desktop
{
    public static readonly string Root = FindRoot();
    public static readonly string GameFolder = Path.Combine(Root, "game");
    public static readonly Type Launcher =
        Assembly.LoadFrom(Path.Combine(GameFolder, "BrilaNor.exe")).GetType("BrilaNorLauncher");
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;

    private static string FindRoot()
    {
        string d = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "game", "BrilaNor.exe"))) d = Path.GetDirectoryName(d);
        return d;
    }

    public static object Call(string method, params object[] args)
    {
        try { return Launcher.GetMethod(method, Private).Invoke(null, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    public static object Get(string field) { return Launcher.GetField(field, Private).GetValue(null); }
    public static void Set(string field, object value) { Launcher.GetField(field, Private).SetValue(null, value); }

    public static object Member(object o, string name)
    {
        return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(o);
    }

    private static readonly string Scratch = NewScratch();

    private static string NewScratch()
    {
        string d = Path.Combine(Path.GetTempPath(), "brilanor-tests");
        if (Directory.Exists(d)) Directory.Delete(d, true);                 // the last run's folders
        return d;
    }

    public static string NewFolder()
    {
        string d = Path.Combine(Scratch, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>A new game folder: the launcher, its stand-ins, and the game client if asked.</summary>
    public static string NewGame(bool withClient)
    {
        string d = NewFolder();
        foreach (string f in Directory.GetFiles(GameFolder))
            if (withClient || !f.EndsWith("RagexeRE.exe") && !f.EndsWith("Setup.exe"))
                File.Copy(f, Path.Combine(d, Path.GetFileName(f)));
        return d;
    }

    /// <summary>A loopback port that nothing listens on.</summary>
    public static int ClosedPort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static Process Start(string exe, string args, string cwd, string patchUrl)
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
        psi.WorkingDirectory = cwd;
        psi.UseShellExecute = false;
        psi.EnvironmentVariables["BRILANOR_PATCH_URL"] = patchUrl;
        return Process.Start(psi);
    }

    public static string Xdo(string args) { return Output("xdotool", args); }

    /// <summary>Runs a command to its end and returns what it printed, trimmed.</summary>
    private static string Output(string exe, string args)
    {
        ProcessStartInfo psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (Process p = Process.Start(psi))
        {
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output.Trim();
        }
    }

    /// <summary>The ids of the visible windows with exactly this title, oldest first.</summary>
    public static string[] Visible(string title)
    {
        return Xdo("search --onlyvisible --name \"^" + title + "$\"").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>Waits for a visible window with exactly this title and returns its id.</summary>
    public static string Window(string title)
    {
        for (int i = 0; i < 100; i++)
        {
            string[] ids = Visible(title);
            if (ids.Length > 0) return ids.Last();
            Thread.Sleep(200);
        }
        throw new TimeoutException("no window " + title);
    }

    /// <summary>Presses Return in the newest box with this title, as a player accepts it.</summary>
    public static void Accept(string title)
    {
        string box = Window(title);
        // A key sent while the box is still being mapped is lost, so it is sent until the box goes.
        for (int i = 0; i < 50 && Visible(title).Contains(box); i++)
        {
            Xdo("key --window " + box + " Return");
            Thread.Sleep(300);
        }
    }

    public static void Click(string window, int x, int y)
    {
        Xdo("mousemove --window " + window + " " + x + " " + y + " click 1");
    }

    public static int Exit(Process p)
    {
        Assert.True(p.WaitForExit(30000), "the program did not end");
        return p.ExitCode;
    }

    /// <summary>The process started as "mono FOLDER/NAME ...", with its arguments and folder.</summary>
    public static int FindProcess(string folder, string name, out string args, out string cwd)
    {
        for (int i = 0; i < 100; i++)
        {
            foreach (string d in Directory.GetDirectories("/proc"))
            {
                try
                {
                    string[] cmd = File.ReadAllText(Path.Combine(d, "cmdline")).TrimEnd('\0').Split('\0');
                    int at = Array.IndexOf(cmd, Path.Combine(folder, name));
                    if (at < 0) continue;
                    args = string.Join(" ", cmd.Skip(at + 1));
                    cwd = Output("readlink", Path.Combine(d, "cwd"));
                    return int.Parse(Path.GetFileName(d));
                }
                catch (IOException) { }
            }
            Thread.Sleep(200);
        }
        throw new TimeoutException(name + " was not started");
    }
}
