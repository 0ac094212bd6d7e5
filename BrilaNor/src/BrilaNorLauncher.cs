using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// The BrilaNor launcher: shows the news, updates the game folder from a signed patch list,
/// and starts Ragnarok Online with the account file that reaches the server.
/// </summary>
internal static class BrilaNorLauncher
{
    // Updates are our own files only. A cloned public site that copied this launcher has a
    // different signing key and its update is refused.
    private const string SigningModulusHex =
        "BA006E0320AC90286CD1E3E20022CCE2EE411E98095F5CFB27ADDA435FB975BBB873675275323A18AEBD2633BC68AEEBCA483F8F" +
        "79EF988C21681F8B8A6E41ACBF961747E8EED524E135ACAB864FAECBEDD8C1932523C5E5F9B3FEA5FA34D63F52A6B6C29B21DF8E" +
        "592E5BAA1AD63847CA9701E007691460EA1638D2E6CF01D88690E3552C3A20F052CC5D0079617DA34E64D5B61BC48683F440FD29" +
        "E4A03A225FA805371196C470D9753DF32BC7CF5A039F787F244AF6455958EAE8F34E37060D64840C8327FE00B7BCC316D5137F58C" +
        "598C0706D5B2EC92FA39A5D40BC5374CBDC8B4B8004C795471FBE4AEAC500589BF9E6842C97F79EA1045B6FD2FF58DD55B4CA5BCA" +
        "BA63EB535860E79B90230F3178596FFFDF7762CBBFA2107083D3A92A3872CC1F6CB5CBE10B579C75B71411B09C1C33D780688D0E2" +
        "E15F6AB5C36F4AFA1A42BC14E7BE1E6FF357FDD2E1FCED5AF3C25C17481C0A1CE9275E985411F2529314290A91D5986B7D167D98F" +
        "FA63FE24D459672C0B095E9045CFDDDD0A2F";

    private const string SignUpUrl = "https://game-portal.example/register";
    private static readonly string[] PatchBases =
    {
        "https://game-portal.example/downloads/patch/",
        "https://patch-mirror.example/downloads/patch/",
    };

    // Never apply these from patch.txt, even when it is signed.
    private static readonly string[] BadExt =
    {
        ".exe", ".dll", ".bat", ".cmd", ".ps1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".scr", ".com",
        ".msi", ".lnk", ".cpl", ".jar", ".hta", ".sys",
    };

    // Launcher colours: dark navy with gold, purple and blue accents.
    private static readonly Color CBack = Color.FromArgb(14, 18, 24);
    private static readonly Color CCard = Color.FromArgb(22, 27, 37);
    private static readonly Color CLine = Color.FromArgb(42, 48, 64);
    private static readonly Color CInk = Color.FromArgb(242, 244, 248);
    private static readonly Color CMuted = Color.FromArgb(154, 163, 181);
    private static readonly Color CGold = Color.FromArgb(246, 195, 67);
    private static readonly Color CPurple = Color.FromArgb(124, 70, 247);
    private static readonly Color CBlue = Color.FromArgb(88, 101, 242);

    private const string NewsUrl = "https://game-portal.example/launcher-news.txt";
    private const string DiscordUrl = "https://discord.gg/INVITE_CODE";

    private class UpdateResult
    {
        public string Message = "";
        public bool Ok;
        public bool GameUpdated;
        public bool LauncherUpdated;
        public bool Verified;
    }

    private delegate void ProgressFn(string text, double fraction);

    // --- game window: title and window style ---------
    private const int GWL_STYLE = -16;
    private const int WS_CAPTION = 0x00C00000;
    private const int WS_SYSMENU = 0x00080000;
    private const int WS_MINIMIZEBOX = 0x00020000;

    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr h, int i);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr h, int i, int v);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr h, IntPtr a, int x, int y, int cx, int cy, uint f);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool SetWindowText(IntPtr h, string text);
    [DllImport("user32.dll")] private static extern bool ScreenToClient(IntPtr h, ref POINT p);
    [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int af, int tableClass, int reserved);

    private static volatile IntPtr gameHwnd = IntPtr.Zero;
    // Exit and Sign up in the server screen, measured from the centre of the window.
    private static int[] exitBox = new int[] { -126, 190, -46, 220 };
    private static int[] signUpBox = new int[] { -45, 190, 52, 220 };
    // Live round trip in the window title. -2 = measuring, -1 = no answer, else milliseconds.
    private static volatile int pingMs = -2;
    private static volatile bool exitRequested;
    // PID of the game we started, so we read ITS connection and not another program's.
    private static volatile int gamePid;
    private static bool debugClicks;
    private static string appDir;
    private static int signUpBusy;

    // True while the game shows its own login screen.
    private static volatile bool onLoginScreen;

    private delegate IntPtr LowLevelMouseProc(int code, IntPtr w, IntPtr l);
    private static LowLevelMouseProc mouseProc;
    private static IntPtr mouseHook = IntPtr.Zero;
    // When Exit is intercepted we also have to swallow its release, or Windows gets a
    // button-up it never saw pressed and the game is left with a dead mouse.
    private static bool swallowUp;

    private static string pingHost;
    private static int pingPort;

    private static string logFile;
    private static Mutex singleInstance;

    /// <summary>
    /// Every uncertain case answers true (connected). True switches the login-screen buttons off,
    /// so the game's clicks are left alone rather than intercepted.
    /// </summary>
    private static bool GameConnected()
    {
        int pid = gamePid;
        if (pid == 0) return true;          // no game of ours to check
        IntPtr buf = IntPtr.Zero;
        try
        {
            const int AF_INET = 2, TCP_TABLE_OWNER_PID_CONNECTIONS = 5;
            int size = 0;
            // This first call passes no buffer and only reports the size needed. If a connection
            // opens between the two calls, the second call can fail, and that case then counts as
            // connected.
            GetExtendedTcpTable(IntPtr.Zero, ref size, false, AF_INET, TCP_TABLE_OWNER_PID_CONNECTIONS, 0);
            buf = Marshal.AllocHGlobal(size);
            if (GetExtendedTcpTable(buf, ref size, false, AF_INET, TCP_TABLE_OWNER_PID_CONNECTIONS, 0) != 0)
                return true;                // the table is unavailable: assume connected
            // Each row is 24 bytes: state at 0, remote port at 16, owning process at 20.
            int rows = Marshal.ReadInt32(buf);
            for (int i = 0; i < rows; i++)
            {
                // Rows follow the 4-byte row count, so row i begins at byte 4 + i*24; row 2 begins
                // at byte 52.
                IntPtr row = new IntPtr(buf.ToInt64() + 4 + i * 24);
                int state = Marshal.ReadInt32(row, 0);
                int raw = Marshal.ReadInt32(row, 16);
                int owner = Marshal.ReadInt32(row, 20);
                // The remote port arrives in network byte order in the low 16 bits. Swapping those
                // two bytes gives the port number, e.g. raw 0x3412 becomes 0x1234 = 4660.
                int remote = ((raw & 0xFF) << 8) | ((raw >> 8) & 0xFF);
                if (owner != pid || state != 5) continue;   // ESTABLISHED, from our own game only
                if (remote == pingPort || remote == 6900 || remote == 6121 || remote == 5121)
                    return true;            // that is the login or the character server
            }
            return false;
        }
        catch { return true; }
        finally { if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf); }
    }

    /// <summary>
    /// b is left, top, right, bottom, and all four edges count as inside. It needs at least four
    /// items.
    /// </summary>
    private static bool InBox(int[] b, int x, int y)
    {
        return x >= b[0] && y >= b[1] && x <= b[2] && y <= b[3];
    }

    /// <summary>
    /// Finds an already-open Sign up page, whatever browser it is in, by its tab title.
    /// Returns the window or zero.
    /// </summary>
    private static IntPtr FindSignUpWindow()
    {
        IntPtr found = IntPtr.Zero;
        try
        {
            EnumWindowsProc walk = delegate(IntPtr h, IntPtr l)
            {
                if (!IsWindowVisible(h)) return true;                       // a hidden helper window
                StringBuilder t = new StringBuilder(256);
                // Matched by a title substring, ignoring case; the first visible match wins.
                if (GetWindowText(h, t, 256) > 0 && t.ToString().IndexOf("Create your BrilaNor account", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    found = h;
                    return false;                                           // found it, stop looking
                }
                return true;
            };
            EnumWindows(walk, IntPtr.Zero);
        }
        catch { }
        return found;
    }

    /// <summary>
    /// Raises a window so the player can actually see it. Windows refuses to let a program
    /// steal the foreground on its own, so a quick alt keypress is sent first and the window
    /// is brought up afterwards.
    /// </summary>
    private static void BringToFront(IntPtr w)
    {
        try
        {
            if (IsIconic(w)) ShowWindow(w, 9);                              // 9 = restore it first
            // 0x12 is the Alt key, and flag 0x0002 marks the key-up.
            keybd_event(0x12, 0, 0, UIntPtr.Zero);                          // alt down ...
            keybd_event(0x12, 0, 0x0002, UIntPtr.Zero);                     // ... and up
            BringWindowToTop(w);
            SetForegroundWindow(w);
        }
        catch { }
    }

    private static void OpenSignUpPage()
    {
        // One at a time: a second click while the page is still opening is ignored.
        if (Interlocked.CompareExchange(ref signUpBusy, 1, 0) != 0) return;
        try
        {
            IntPtr w = FindSignUpWindow();
            if (w != IntPtr.Zero) { BringToFront(w); return; }              // up already: focus it

            try { Process.Start(new ProcessStartInfo(SignUpUrl) { UseShellExecute = true }); }
            catch { return; }                                               // URL handler unavailable

            // Wait up to six seconds for the page's window to appear, then raise it.
            for (int i = 0; i < 24 && w == IntPtr.Zero; i++)
            {
                Thread.Sleep(250);
                w = FindSignUpWindow();
            }
            if (w != IntPtr.Zero) BringToFront(w);
        }
        finally { Interlocked.Exchange(ref signUpBusy, 0); }
    }

    /// <summary>
    /// Runs for every mouse event on the desktop, so it must return quickly; slow work goes to the
    /// thread pool. Returning 1 drops the event for every program, not only the game. A release is
    /// dropped only after its press was dropped.
    /// </summary>
    private static IntPtr MouseHook(int code, IntPtr w, IntPtr l)
    {
        try
        {
            if (code >= 0)
            {
            int msg = (int)w;
            if (msg == 0x201 || msg == 0x202)                   // left button down / up
            {
                if (msg == 0x202 && swallowUp)
                {
                    swallowUp = false;                          // close the swallowed press
                    return (IntPtr)1;
                }
                IntPtr g = gameHwnd;

                // Diagnostic: every click that lands on the game window, whether or not it is on
                // a drawn button. This is how we learn the coordinates of a button and where
                // keyboard focus actually is, instead of guessing. Written only when someone has
                // dropped an empty "debug.flag" file next to the launcher.
                if (debugClicks && msg == 0x201 && g != IntPtr.Zero)
                {
                    MSLLHOOKSTRUCT dh = (MSLLHOOKSTRUCT)Marshal.PtrToStructure(l, typeof(MSLLHOOKSTRUCT));
                    POINT dc = dh.pt;
                    ScreenToClient(g, ref dc);
                    RECT dr;
                    if (GetClientRect(g, out dr) && dc.X >= 0 && dc.Y >= 0 && dc.X < dr.Right && dc.Y < dr.Bottom)
                    {
                        try
                        {
                            File.AppendAllText(Path.Combine(appDir, "click-debug.txt"),
                                DateTime.Now.ToString("HH:mm:ss") +
                                "  client " + dr.Right + "x" + dr.Bottom +
                                "  from centre " + (dc.X - dr.Right / 2) + "," + (dc.Y - dr.Bottom / 2) +
                                "  loginScreen=" + onLoginScreen +
                                "  foreground=" + (GetForegroundWindow() == g) + "\r\n");
                        }
                        catch { }
                    }
                }

                // On the login screen, with the game in front, catch presses on the drawn Exit
                // and Sign up buttons.
                if (msg == 0x201 && g != IntPtr.Zero && onLoginScreen && GetForegroundWindow() == g)
                {
                    MSLLHOOKSTRUCT mh = (MSLLHOOKSTRUCT)Marshal.PtrToStructure(l, typeof(MSLLHOOKSTRUCT));
                    POINT pt = mh.pt;
                    ScreenToClient(g, ref pt);
                    RECT cr;
                    if (GetClientRect(g, out cr) && pt.X >= 0 && pt.Y >= 0 && pt.X < cr.Right && pt.Y < cr.Bottom)
                    {
                        // Offsets from the client centre keep the boxes valid at any window size.
                        // In an 800x600 client, a press at (330, 500) gives (-70, 200), which is
                        // inside the Exit box.
                        int cx = pt.X - cr.Right / 2;
                        int cy = pt.Y - cr.Bottom / 2;
                        if (InBox(exitBox, cx, cy))
                        {
                            // This only sets a flag; the launcher's polling loop kills the game
                            // within about 300 ms.
                            exitRequested = true;
                            swallowUp = true;
                            return (IntPtr)1;                    // swallow Exit; the mouse stays alive
                        }
                        if (InBox(signUpBox, cx, cy))
                        {
                            swallowUp = true;
                            // Open the page off the hook thread; the game never sees this press.
                            ThreadPool.QueueUserWorkItem(delegate { OpenSignUpPage(); });
                            return (IntPtr)1;
                        }                                        // other clicks fall through
                    }
                }
            }
            }
        }
        catch { /* never let the hook break the mouse for the whole login screen */ }
        // Every press that is not on a button, and every event with a negative code, is passed on
        // unchanged.
        return CallNextHookEx(mouseHook, code, w, l);
    }

    /// <summary>
    /// Installs the mouse hook on its own thread and pumps that thread's messages. Low-level
    /// hooks only get callbacks while the installing thread has a message loop.
    /// </summary>
    private static void HookThread()
    {
        // The delegate is kept in a static field so the garbage collector cannot reclaim it while
        // Windows still calls it.
        mouseProc = MouseHook;
        // Thread 0 hooks every thread on the desktop, not only the game's.
        mouseHook = SetWindowsHookEx(14 /*WH_MOUSE_LL*/, mouseProc, GetModuleHandle(null), 0);
        if (mouseHook == IntPtr.Zero) return;                   // could not install: no hook
        // With no form, this keeps the thread pumping until the process ends. The hook is never
        // removed explicitly and goes away with the process.
        Application.Run();
    }

    /// <summary>Reads the server the account file points at, so the window can show the ping.</summary>
    private static void ReadServer(string dir)
    {
        try
        {
            string account = Path.Combine(dir, "data", "brilanor.xml");
            // Prefers the copy in the data folder and falls back to the one beside the launcher.
            string xml = File.ReadAllText(File.Exists(account) ? account : Path.Combine(dir, "brilanor.xml"));
            Match m = Regex.Match(xml, "<address>([^<]+)</address>");
            Match p = Regex.Match(xml, "<port>([0-9]+)</port>");
            // On any failure pingHost stays null, so nothing is measured and the title keeps
            // showing "...".
            if (m.Success && p.Success)
            {
                pingHost = m.Groups[1].Value.Trim();
                pingPort = int.Parse(p.Groups[1].Value);
            }
        }
        catch { }
    }

    /// <summary>
    /// Measures the round trip to the login server with a TCP handshake, in the background,
    /// and keeps the result where the window reads it. No new files, no new protocol.
    /// </summary>
    private static void PingLoop()
    {
        while (true)
        {
            if (pingHost != null)
            {
                try
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    using (TcpClient c = new TcpClient())
                    {
                        IAsyncResult r = c.BeginConnect(pingHost, pingPort, null, null);
                        // A handshake not completed within 2.5 seconds counts as no answer (-1).
                        if (r.AsyncWaitHandle.WaitOne(2500))
                        {
                            c.EndConnect(r);
                            sw.Stop();
                            pingMs = (int)sw.ElapsedMilliseconds;
                        }
                        else pingMs = -1;
                    }
                }
                catch { pingMs = -1; }
            }
            // One measurement every 10 seconds.
            Thread.Sleep(10000);
        }
    }

    private static string PingText()
    {
        int ms = pingMs;
        // -2 shows "...", any other negative value shows "no answer", and e.g. 48 shows "48 ms".
        string ping = ms == -2 ? "..." : (ms < 0 ? "no answer" : ms + " ms");
        return "Ragnarok  |  BrilaNor  |  ping " + ping;
    }

    /// <summary>
    /// Uses the server the player can reach: the home address on their own network, the public
    /// one anywhere else. Both brilanor.xml and data/brilanor.xml are written, and the address in
    /// each is then turned into a number.
    /// </summary>
    private static void PickServerConfig(string dir)
    {
        try
        {
            string homeFile = Path.Combine(dir, "brilanor-home.xml");
            string awayFile = Path.Combine(dir, "brilanor-away.xml");
            string activeFile = Path.Combine(dir, "brilanor.xml");
            if (!File.Exists(homeFile) || !File.Exists(awayFile)) return;   // nothing to choose between

            string home = File.ReadAllText(homeFile);
            Match host = Regex.Match(home, "<address>([^<]+)</address>");
            Match port = Regex.Match(home, "<port>([0-9]+)</port>");
            if (!host.Success || !port.Success) return;
            // A 1.2 second connect to the home address decides: if it is reachable, the player is
            // on that network.
            bool onHome = CanReach(host.Groups[1].Value.Trim(), int.Parse(port.Groups[1].Value), 1200);
            // Both copies come from the same chosen file, so the two never disagree.
            File.Copy(onHome ? homeFile : awayFile, activeFile, true);

            // The copy in the data folder as well.
            string dataDir = Path.Combine(dir, "data");
            Directory.CreateDirectory(dataDir);
            File.Copy(onHome ? homeFile : awayFile, Path.Combine(dataDir, "brilanor.xml"), true);

            // Runs after the copy, so the name is resolved fresh on every launch.
            UseIpAddress(activeFile);
            UseIpAddress(Path.Combine(dataDir, "brilanor.xml"));
        }
        catch
        {
            // Leave the public file in place. Reaching the game is more important.
        }
    }

    /// <summary>
    /// Replaces a DNS name in an account file with its IPv4 address, modifying nothing else.
    /// A network that does not forward name lookups can still reach the numeric address.
    /// </summary>
    private static void UseIpAddress(string file)
    {
        try
        {
            // Latin-1 reads and writes every byte unchanged, so only the address text
            // is anything but identical afterwards.
            Encoding l1 = Encoding.GetEncoding(28591);
            string xml = File.ReadAllText(file, l1);
            Match m = Regex.Match(xml, "<address>([^<]+)</address>");
            if (!m.Success) return;
            string name = m.Groups[1].Value.Trim();

            IPAddress literal;
            if (IPAddress.TryParse(name, out literal)) return;      // already a number

            IAsyncResult lookup = Dns.BeginGetHostAddresses(name, null, null);
            // After 4 seconds the lookup is given up and the file stays unchanged.
            if (!lookup.AsyncWaitHandle.WaitOne(4000)) return;      // slow DNS: leave the name be
            // The first IPv4 answer is used; a name with only IPv6 answers stays as it is.
            foreach (IPAddress a in Dns.EndGetHostAddresses(lookup))
            {
                if (a.AddressFamily == AddressFamily.InterNetwork)
                {
                    File.WriteAllText(file, xml.Replace("<address>" + name + "</address>",
                                                        "<address>" + a + "</address>"), l1);
                    return;
                }
            }
        }
        catch { }
    }

    /// <summary>Whether a server answers within the given time.</summary>
    private static bool CanReach(string host, int port, int milliseconds)
    {
        try
        {
            using (TcpClient client = new TcpClient())
            {
                IAsyncResult wait = client.BeginConnect(host, port, null, null);
                if (!wait.AsyncWaitHandle.WaitOne(milliseconds)) return false;
                client.EndConnect(wait);
                return true;
            }
        }
        catch { return false; }
    }

    private static void Log(string s)
    {
        try
        {
            if (logFile == null) return;                                     // game folder not found
            // Past 200,000 bytes the log is deleted before the new line is added.
            if (File.Exists(logFile) && new FileInfo(logFile).Length > 200000)
                File.Delete(logFile);                                        // start over when it grows
            File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + s + "\r\n");
        }
        catch { }
    }

    /// <summary>SHA-256 of a local file, lower case hex.</summary>
    private static string Sha256Of(string file)
    {
        using (FileStream f = File.OpenRead(file))
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
    }

    private static byte[] HexBytes(string hex)
    {
        // Two hex digits per byte, so the input must have even length; an odd last digit is
        // dropped.
        byte[] b = new byte[hex.Length / 2];
        for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        return b;
    }

    /// <summary>Checks patch.txt against patch.txt.sig with the launcher's built-in public key.</summary>
    private static bool VerifyManifest(byte[] data, byte[] sig)
    {
        // Any import or format error reports the manifest as not verified.
        try
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(new RSAParameters
                {
                    Modulus = HexBytes(SigningModulusHex),
                    Exponent = new byte[] { 1, 0, 1 },
                });
                // The signature is checked over the manifest bytes exactly as downloaded, before
                // any decoding or line splitting.
                return rsa.VerifyData(data, "SHA256", sig);
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// A patch.txt path is read in the given code page. If its bytes are a name written in the
    /// system's ANSI code page, that name is returned; anything that does not convert back to
    /// exactly the same bytes is kept as written.
    /// </summary>
    private static string AnsiName(string s, int fromCodePage)
    {
        try
        {
            bool beyond = false;
            foreach (char c in s) { if (c > 255) return s; if (c >= 128) beyond = true; }
            if (!beyond) return s;                              // ASCII: nothing to decode
            // Turns the characters back into the exact bytes the manifest held, then reads those
            // bytes in the system ANSI code page.
            byte[] bytes = Encoding.GetEncoding(fromCodePage).GetBytes(s);
            Encoding def = Encoding.Default;
            string decoded = def.GetString(bytes);
            if (decoded.IndexOf('\uFFFD') >= 0) return s;       // not valid in it: keep as written
            // The name is changed only when converting it back gives identical bytes, so the
            // conversion must be lossless both ways.
            if (!def.GetBytes(decoded).SequenceEqual(bytes)) return s;      // mis-mapping: keep
            return decoded;
        }
        catch { return s; }
    }

    /// <summary>A patch.txt path, kept strictly inside the game folder.</summary>
    private static string SafePatchPath(string dir, string rel)
    {
        rel = rel.Trim().Replace('/', '\\');
        // Any "..", drive colon or rooted path is refused before the prefix and full-path checks.
        if (rel.Length == 0 || rel.IndexOf(':') >= 0 || rel.StartsWith("\\") || rel.IndexOf("..") >= 0)
            return null;
        if (!rel.StartsWith("data\\", StringComparison.OrdinalIgnoreCase) &&
            !rel.StartsWith("System\\", StringComparison.OrdinalIgnoreCase))
            return null;                                        // data and RO files only
        string ext = Path.GetExtension(rel).ToLowerInvariant();
        // The extension is compared in lower case against BadExt; a name with no extension passes.
        foreach (string b in BadExt) if (ext == b) return null;
        string full = Path.GetFullPath(Path.Combine(dir, rel));
        // The trailing separator keeps a sibling folder with the same prefix out, e.g. C:\Game2\x
        // against the folder C:\Game.
        if (!full.StartsWith(Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return null;                                        // never outside the folder
        return full;
    }

    /// <summary>Where an entry belongs. Sets isLauncher for the launcher itself.</summary>
    private static string PatchTarget(string dir, string rel, out bool isLauncher)
    {
        isLauncher = false;
        string r = rel.Trim().Replace('/', '\\');
        // Only these three exact names may be executables. They skip SafePatchPath and its
        // extension list, and always land directly in the game folder.
        if (r.Equals("RagexeRE.exe", StringComparison.OrdinalIgnoreCase))
            return Path.Combine(dir, "RagexeRE.exe");
        if (r.Equals("Setup.exe", StringComparison.OrdinalIgnoreCase))
            return Path.Combine(dir, "Setup.exe");
        // This launcher is running, so it cannot overwrite itself; the update is written beside
        // it and swapped in by renaming. The next start then runs on the new file.
        if (r.Equals("BrilaNor.exe", StringComparison.OrdinalIgnoreCase))
        {
            isLauncher = true;
            return Path.Combine(dir, "BrilaNor.exe.new");
        }
        return SafePatchPath(dir, r);
    }

    private static void Download(string url, string tmp, Action<long, long> cb)
    {
        // Fail fast instead of hanging on a dead link.
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Timeout = 30000;            // no answer at all within 30 seconds: a dead link
        req.ReadWriteTimeout = 30000;   // or a stream that stopped arriving: same thing
        using (WebResponse resp = req.GetResponse())
        using (Stream input = resp.GetResponseStream())
        using (FileStream f = File.Create(tmp))
        {
            // ContentLength is -1 when the server sends no length, so the callback must handle a
            // total of zero or less.
            long total = resp.ContentLength;
            long got = 0;
            byte[] buf = new byte[65536];
            int n;
            while ((n = input.Read(buf, 0, buf.Length)) > 0)
            {
                f.Write(buf, 0, n);
                got += n;
                if (cb != null) cb(got, total);
            }
        }
    }

    /// <summary>
    /// Fetches the signed patch.txt, verifies it with the built-in key, downloads every file that
    /// is missing or different, and checks each one by SHA-256. Every failure is non-fatal: on an
    /// untrusted manifest nothing is downloaded at all, and whatever is already in place still plays.
    /// </summary>
    private static UpdateResult RunUpdate(string dir, ProgressFn progress)
    {
        UpdateResult res = new UpdateResult();
        try
        {
            // Set process-wide. LoadNews sets it too, because both run at the same time on pool
            // threads.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // This variable replaces both mirrors with one address; the signature check still
            // applies to it.
            string testBase = Environment.GetEnvironmentVariable("BRILANOR_PATCH_URL");
            string[] bases = string.IsNullOrEmpty(testBase)
                // The main site first, the second host as a fallback.
                ? PatchBases
                : new string[] { testBase.Trim() };
            if (!string.IsNullOrEmpty(testBase)) Log("test update address in use: " + testBase.Trim());
            byte[] manifest = null, sig = null;
            string patchBase = null;
            progress("Checking for updates...", 0);
            foreach (string b in bases)
            {
                try
                {
                    using (TimeoutClient c = new TimeoutClient(6000))
                    {
                        // The manifest and its signature always come from the same base, and
                        // patchBase then serves every file, so two mirrors are never mixed.
                        manifest = c.DownloadData(b + "patch.txt");
                        sig = c.DownloadData(b + "patch.txt.sig");
                    }
                    patchBase = b;
                    break;
                }
                catch (Exception ex) { Log("patch.txt from " + b + " failed: " + ex.Message); manifest = null; }
            }
            if (manifest == null)
            {
                res.Message = "Could not reach the update server. Starting with the current files.";
                return res;
            }

            // Refuse anything whose signature is not ours: no files will be downloaded at all.
            if (!VerifyManifest(manifest, sig))
            {
                Log("patch.txt signature is NOT valid: ignoring this update");
                res.Message = "The update could not be verified, so it was skipped.";
                return res;
            }
            res.Verified = true;
            string versionFile = Path.Combine(dir, "patch-version.txt");
            long have = 0;
            // A missing or unreadable version file leaves have at 0, so any positive version
            // triggers a check.
            try { long.TryParse(File.ReadAllText(versionFile).Trim(), out have); } catch { }

            // Latin-1 maps each byte to one character, so the path bytes survive for AnsiName.
            string[] lines = Encoding.GetEncoding(28591).GetString(manifest).Replace("\r", "").Split('\n');
            long version;
            // The first line is the version number; every other line is "hash<TAB>path".
            if (lines.Length < 1 || !long.TryParse(lines[0].Trim(), out version))
            {
                res.Message = "Update list is not readable.";
                return res;
            }
            // Only the numbers are compared. An equal or older list counts as up to date without
            // hashing any file.
            if (version <= have)
            {
                res.Ok = true;
                res.Message = "BrilaNor is up to date.";
                return res;
            }

            // Work out which files are actually missing or different before downloading anything.
            string launcherPath = Path.Combine(dir, "BrilaNor.exe");
            string launcherHash = null;
            try { if (File.Exists(launcherPath)) launcherHash = Sha256Of(launcherPath); } catch { }

            List<object[]> todo = new List<object[]>();
            for (int i = 1; i < lines.Length; i++)
            {
                string[] f = lines[i].Split('\t');
                if (f.Length != 2) continue;
                string hex = f[0].Trim();
                // A line with the wrong field count, or a hash that is not 64 lower-case hex
                // digits, is skipped without error.
                if (!Regex.IsMatch(hex, "^[0-9a-f]{64}$")) continue;
                // The list is read as Latin-1; a name written in the ANSI code page is restored.
                string declaredRel = AnsiName(f[1], 28591);
                bool isLauncher;
                string target = PatchTarget(dir, declaredRel, out isLauncher);
                if (target == null) continue;                  // a bad path or a forbidden file type
                // The launcher is compared with the running file, since its target is the .new copy.
                if (isLauncher && launcherHash == hex) continue;   // already this version
                // Every other entry is hashed on disk, so a file that already matches is never
                // fetched again, even after a failed run.
                if (!isLauncher && File.Exists(target) && Sha256Of(target) == hex) continue;
                // Job layout: hash, full target path, launcher flag, and the path as written (used
                // for logs and the game-executable check).
                todo.Add(new object[] { hex, target, isLauncher, f[1].Trim() });
            }

            bool allOk = true;
            int done = 0;
            foreach (object[] job in todo)
            {
                done++;
                string hex = (string)job[0];
                string target = (string)job[1];
                string rel = (string)job[3];
                bool isLauncher = (bool)job[2];
                string label = "Updating... (" + done + " of " + todo.Count + ")";
                // This is the fraction before the file starts, e.g. job 3 of 8 starts at 2/8 =
                // 0.25.
                progress(label, (double)(done - 1) / todo.Count);
                // Downloaded beside the target first, then copied over it.
                string tmp = target + ".patch-new";
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Files are fetched by hash, not by name, from the files/ folder of the base
                    // that served the manifest.
                    Download(patchBase + "files/" + hex, tmp, (got, total) =>
                    {
                        // Large files also show how many megabytes have arrived.
                        double part = total > 0 ? (double)got / total : 0.5;
                        progress(label + (total > 1000000
                                 ? "   " + (got / 1048576) + " of " + (total / 1048576) + " MB" : ""),
                                 ((done - 1) + part) / todo.Count);
                    });
                    // The hash is checked before the target is touched, so a bad download never
                    // replaces the file in place.
                    if (Sha256Of(tmp) != hex)
                    {
                        // One interrupted download must not decide "the update finished".
                        Log("hash mismatch for " + rel);
                        File.Delete(tmp);
                        allOk = false;
                        // The first failure stops the remaining files; files already replaced stay
                        // as they are.
                        break;
                    }
                    File.Copy(tmp, target, true);
                    File.Delete(tmp);
                    Log("updated " + rel);
                    if (rel.Equals("RagexeRE.exe", StringComparison.OrdinalIgnoreCase))
                        res.GameUpdated = true;
                    if (isLauncher)
                    {
                        // Park the running launcher under another name, then take its place.
                        // Windows allows renaming a file that is in use, but not writing it.
                        string parked = launcherPath + ".old";
                        try { if (File.Exists(parked)) File.Delete(parked); } catch { }
                        File.Move(launcherPath, parked);        // a file already locked: next time
                        // The new copy takes the launcher's name. CleanOldLauncher removes the
                        // parked .old file at the next start.
                        File.Move(target, launcherPath);
                        res.LauncherUpdated = true;
                    }
                }
                catch (Exception ex)
                {
                    Log("update of " + rel + " failed: " + ex.Message);
                    try { File.Delete(tmp); } catch { }
                    allOk = false;
                    break;
                }
            }

            progress(allOk ? "Up to date." : "Update did not finish.", 1);
            if (allOk)
            {
                // Only a finished update counts. Writing the version anyway meant the next launch
                // believed it had nothing to fetch and played on a half-updated game folder.
                // After a launcher update the version is not written, so the new build checks again.
                if (!res.LauncherUpdated) File.WriteAllText(versionFile, version.ToString());
                res.Ok = true;
                res.Message = todo.Count == 0 ? "BrilaNor is up to date." : "Update installed.";
            }
            else
            {
                res.Message = "The update did not finish. You can still play; it will try again next time.";
            }
        }
        catch (Exception ex)
        {
            Log("update error: " + ex.Message);
            // res.Ok stays false here, so auto-start is skipped.
            res.Message = "Starting with the current files.";
        }
        return res;
    }

    /// <summary>
    /// Removes what a launcher self-update leaves behind: the parked old launcher and an
    /// unfinished new copy.
    /// </summary>
    private static void CleanOldLauncher(string dir)
    {
        // Runs at start, when the previous launcher process has exited and its parked file can be
        // deleted.
        try { string parked = Path.Combine(dir, "BrilaNor.exe.old"); if (File.Exists(parked)) File.Delete(parked); } catch { }
        // A leftover .new file comes from an interrupted update; the next update downloads it
        // again.
        try { string tmp = Path.Combine(dir, "BrilaNor.exe.new"); if (File.Exists(tmp)) File.Delete(tmp); } catch { }
    }

    [STAThread]
    private static int Main(string[] args)
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        logFile = Path.Combine(dir, "launcher.log");

        bool skipInstanceCheck = false;
        // Both switches skip the single-instance check, so these runs can start beside an open
        // launcher.
        foreach (string a in args) if (a == "--update-only" || a == "--screenshot") skipInstanceCheck = true;

        if (!skipInstanceCheck)
        {
            // Two launches at once leave two updaters rewriting the same files. If the game is
            // already running, bring it forward instead of opening a second window.
            bool first;
            // Held in a static field, the mutex stays owned for the life of the process. The
            // Local\ prefix scopes it to the user's session.
            singleInstance = new Mutex(true, @"Local\BrilaNor-Launcher", out first);
            if (!first)
            {
                FocusRunningGame();
                return 0;
            }
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        CleanOldLauncher(dir);

        bool updateOnly = false;
        bool screenshot = false;
        string shotPath = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--update-only") updateOnly = true;
            // --screenshot needs a path after it; without one, no snapshot is taken.
            if (args[i] == "--screenshot" && i + 1 < args.Length) { screenshot = true; shotPath = args[i + 1]; }
        }

        // Developer evidence: draws the real window with sample news and writes it to a PNG.
        // Used only for release verification; ordinary launches never see this switch.
        if (screenshot)
        {
            string sample =
                "== 19 October 2026 | Beginner help and Brilanor everywhere\n" +
                "- New item: Brilanor's Blessing Scroll. Blessing and Increase Agility level 10 for 10 minutes.\n" +
                "- Brilanor and his daily quest now stand in every big town.\n" +
                "- Brilanor Helper tells you where to hunt at your level.\n" +
                "== 19 October 2026 | New Database page\n" +
                "- Search every monster and item, with pictures and IDs.\n" +
                "== 19 October 2026 | BrilaNor moved to Singapore\n" +
                "- A faster server. Your account and characters came with it.";
            LauncherForm demo = new LauncherForm(dir, true);
            demo.Snapshot(shotPath, sample);
            return 0;
        }

        // Silent run: update, log the outcome, start nothing.
        if (updateOnly)
        {
            UpdateResult r = RunUpdate(dir, delegate { });
            Log("update-only: " + r.Message + " verified=" + r.Verified + " ok=" + r.Ok +
                " game=" + r.GameUpdated + " launcher=" + r.LauncherUpdated);
            return r.Ok ? 0 : 2;                                 // 2 = not up to date
        }

        string exe = Path.Combine(dir, "RagexeRE.exe");
        if (!File.Exists(exe))
        {
            MessageBox.Show("RagexeRE.exe was not found next to this launcher:\n" + dir,
                "BrilaNor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        // The window is up before any of the network work starts: news and the update.
        // Nothing heavy runs on the UI thread, so it can never show "Not Responding".
        LauncherForm form = new LauncherForm(dir, false);
        bool start;
        using (form) { Application.Run(form); start = form.PlayRequested; }
        if (!start) return 0;                                   // closed without playing
        // The server is chosen after Play is pressed, so it reflects the network at the moment of
        // starting.
        PickServerConfig(dir);
        ReadServer(dir);                                        // the host and port for the ping
        exe = Path.Combine(dir, "RagexeRE.exe");                // an update may have replaced it
        if (!File.Exists(exe))
        {
            MessageBox.Show("RagexeRE.exe was not found next to this launcher:\n" + dir,
                "BrilaNor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        Thread pinger = new Thread(PingLoop); pinger.IsBackground = true; pinger.Start();
        appDir = dir;
        // Only the file's presence matters; its content is never read.
        debugClicks = File.Exists(Path.Combine(dir, "debug.flag"));

        // The Exit button's box may be given in exit-button.txt next to the launcher.
        try
        {
            string file = Path.Combine(dir, "exit-button.txt");
            MatchCollection vals = Regex.Matches(
                File.ReadAllText(file), "-?[0-9]+");
            // The first four integers in the file, in any layout, are left, top, right and bottom
            // from the centre. With fewer than four, the built-in box is kept.
            if (vals.Count >= 4)
                exitBox = new int[] { int.Parse(vals[0].Value), int.Parse(vals[1].Value),
                                      int.Parse(vals[2].Value), int.Parse(vals[3].Value) };
        }
        catch { }

        // The hook lives on its own thread, because it needs a message loop.
        Thread hookThread = new Thread(HookThread);
        hookThread.IsBackground = true;
        hookThread.SetApartmentState(ApartmentState.STA);
        hookThread.Start();

        // The arguments go to the game unchanged. The working directory is the game folder, so the
        // game finds its files by relative path.
        ProcessStartInfo psi = new ProcessStartInfo(exe, "1sak1 /account:brilanor.xml");
        psi.WorkingDirectory = dir;
        psi.UseShellExecute = true;

        Process process;
        try { process = Process.Start(psi); }
        catch (Exception ex)
        {
            MessageBox.Show("Could not start the game:\n" + ex.Message,
                "BrilaNor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        // Set before polling starts, so GameConnected looks only at this process.
        gamePid = process.Id;
        string lastTitle = null;
        while (!process.HasExited)
        {
            process.Refresh();
            IntPtr w = process.MainWindowHandle;
            gameHwnd = w;
            // Re-checked on every pass: no established connection to the listed ports means the
            // login screen.
            onLoginScreen = !GameConnected();

            if (exitRequested)
            {
                try { process.Kill(); } catch { }
                // Returns without waiting; the hook and ping threads are background threads and
                // end with the process.
                return 0;
            }
            if (w != IntPtr.Zero)
            {
                // The ping in the game's title.
                string title = PingText();
                // Written only when the text changes, not every 300 ms.
                if (title != lastTitle) { SetWindowText(w, title); lastTitle = title; }
                // The client's window has a caption but no system menu or minimize box.
                // Add them once, keeping its size and place.
                int style = GetWindowLong(w, GWL_STYLE);
                // The check holds only until the system menu has been added, so the style change
                // runs once per window.
                if ((style & WS_CAPTION) == WS_CAPTION && (style & WS_SYSMENU) == 0)
                {
                    SetWindowLong(w, GWL_STYLE, style | WS_SYSMENU | WS_MINIMIZEBOX);
                    // NOSIZE, NOMOVE, NOZORDER and FRAMECHANGED make the new style take effect
                    // while size, place and stacking order stay the same.
                    SetWindowPos(w, IntPtr.Zero, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0004 | 0x0020);
                }
            }
            // This 300 ms poll sets how fast an Exit press closes the game and how fast the login
            // state follows.
            Thread.Sleep(300);
        }
        return 0;
    }

    private delegate bool EnumWindowsProc(IntPtr h, IntPtr l);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc cb, IntPtr l);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr h, StringBuilder s, int max);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] private static extern bool BringWindowToTop(IntPtr h);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int cmd);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr h);
    [DllImport("user32.dll")] private static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
    [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr SetWindowsHookEx(int id, LowLevelMouseProc fn, IntPtr mod, uint thread);
    [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr w, IntPtr l);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandle(string name);

    /// <summary>
    /// The field order must match the native layout that PtrToStructure reads.
    /// </summary>
    private struct MSLLHOOKSTRUCT
    {
        public POINT pt;
        public uint mouseData;
        public uint flags;
        public uint time;
        public IntPtr extra;
    }
    private struct POINT { public int X; public int Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Left; public int Top; public int Right; public int Bottom; }


    /// <summary>
    /// Raises the window of a game that is already running, for a second launch.
    /// </summary>
    private static void FocusRunningGame()
    {
        try
        {
            // Any running process of that name counts, not only one this launcher started.
            foreach (Process p in Process.GetProcessesByName("RagexeRE"))
            {
                IntPtr w = p.MainWindowHandle;
                if (w != IntPtr.Zero)
                {
                    BringToFront(w);
                    return;
                }
            }
        }
        catch { }
    }

    /// <summary>A WebClient whose connection and reads time out.</summary>
    private class TimeoutClient : WebClient
    {
        private readonly int ms;
        public TimeoutClient(int milliseconds) { ms = milliseconds; }
        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest r = base.GetWebRequest(address);
            // WebClient has no timeout setting, so one is set on each request it creates.
            r.Timeout = ms;                                     // connection itself
            HttpWebRequest h = r as HttpWebRequest;
            if (h != null) h.ReadWriteTimeout = ms;             // each read on the stream
            return r;
        }
    }

    /// <summary>A thin progress bar, purple over dark.</summary>
    private class Bar : Control
    {
        private double v;
        public Bar() { SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
        /// <summary>
        /// Clamped to 0..1, and every set repaints.
        /// </summary>
        public double Value { get { return v; } set { v = Math.Max(0, Math.Min(1, value)); Invalidate(); } }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Color.FromArgb(31, 36, 48));
            int w = (int)(Width * v);
            if (w > 0)
            {
                using (LinearGradientBrush b = new LinearGradientBrush(
                    new Rectangle(0, 0, Math.Max(w, 2), Height), Color.FromArgb(106, 58, 230), Color.FromArgb(160, 120, 255), 0f))
                    g.FillRectangle(b, 0, 0, w, Height);
            }
        }
    }

    /// <summary>Flat button drawn by hand: rounded, with a hover tint.</summary>
    private class FlatBtn : Control
    {
        public Color Fill;
        public Color FillHover;
        public Color TextColor;
        private bool hover;
        private bool down;

        public FlatBtn()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
        }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { down = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnEnabledChanged(EventArgs e) { Cursor = Enabled ? Cursors.Hand : Cursors.Default; Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Parent != null ? Parent.BackColor : CBack);
            // Pressed darkens the hover colour by 25 per channel, floored at 0.
            Color c = !Enabled ? Color.FromArgb(52, 56, 68) : down ? Color.FromArgb(Math.Max(0, FillHover.R - 25), Math.Max(0, FillHover.G - 25), Math.Max(0, FillHover.B - 25)) : hover ? FillHover : Fill;
            // One less than the size, so the right and bottom edges stay inside the control.
            Rectangle face = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath path = new GraphicsPath())
            {
                int rad = 9;
                path.AddArc(face.X, face.Y, rad * 2, rad * 2, 180, 90);
                path.AddArc(face.Right - rad * 2, face.Y, rad * 2, rad * 2, 270, 90);
                path.AddArc(face.Right - rad * 2, face.Bottom - rad * 2, rad * 2, rad * 2, 0, 90);
                path.AddArc(face.X, face.Bottom - rad * 2, rad * 2, rad * 2, 90, 90);
                path.CloseFigure();
                using (SolidBrush b = new SolidBrush(c)) g.FillPath(b, path);
            }
            StringFormat sf = new StringFormat();
            sf.Alignment = StringAlignment.Center;
            sf.LineAlignment = StringAlignment.Center;
            using (SolidBrush tb = new SolidBrush(Enabled ? TextColor : Color.FromArgb(120, 126, 140)))
                g.DrawString(Text, Font, tb, new RectangleF(0, 0, Width, Height), sf);
        }
    }

    /// <summary>
    /// Borderless launcher window: header art and logo, a news panel, a progress line and the
    /// Play, Register, Discord and Settings buttons.
    /// </summary>
    private class LauncherForm : Form
    {
        private const int W = 800;
        private const int H = 560;
        private const int HeaderH = 150;

        private readonly string dir;
        private readonly bool demo;
        private Image bg;
        private Image logo;
        private RichTextBox news;
        private Label status;
        private Label note;
        private Bar bar;
        private FlatBtn play;
        private FlatBtn reg;
        private FlatBtn discord;
        private FlatBtn settings;
        private FlatBtn closeBtn;
        private CheckBox auto;
        private System.Windows.Forms.Timer autoTimer;
        public bool PlayRequested;

        private static Image Res(string name)
        {
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                {
                    if (s == null) return null;
                    // The MemoryStream is not disposed. GDI+ reads the source stream for the
                    // image's whole lifetime, and the resource stream closes when the using block
                    // ends.
                    MemoryStream ms = new MemoryStream();
                    s.CopyTo(ms);
                    ms.Position = 0;
                    return Image.FromStream(ms);
                }
            }
            catch { return null; }
        }

        private FlatBtn MakeBtn(string text, int x, int w, Color fill, Color hover, Color ink, float size, bool bold)
        {
            FlatBtn b = new FlatBtn();
            b.Text = text;
            b.Left = x;
            // All four buttons share one row, 78 px above the bottom, below the status line at
            // H-128 and the bar at H-104.
            b.Top = H - 78;
            b.Width = w;
            b.Height = 48;
            b.Fill = fill;
            b.FillHover = hover;
            b.TextColor = ink;
            b.BackColor = CBack;
            b.Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular);
            this.Controls.Add(b);
            return b;
        }

        public LauncherForm(string gameDir, bool demoMode)
        {
            dir = gameDir;
            demo = demoMode;
            this.Text = "BrilaNor";
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(W, H);
            this.BackColor = CBack;
            this.DoubleBuffered = true;
            this.ShowInTaskbar = true;
            try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            bg = Res("launcher-bg.jpg");
            logo = Res("launcher-logo.png");

            news = new RichTextBox();
            news.Left = 26;
            news.Top = HeaderH + 14;
            news.Width = W - 52;
            news.Height = 262;
            news.ReadOnly = true;
            news.BorderStyle = BorderStyle.None;
            news.BackColor = CCard;
            news.ForeColor = CInk;
            news.ScrollBars = RichTextBoxScrollBars.Vertical;
            news.TabStop = false;
            news.Cursor = Cursors.Default;
            news.DetectUrls = false;
            news.Font = new Font("Segoe UI", 9.75f);
            this.Controls.Add(news);
            news.Text = "Loading news...";

            status = new Label();
            status.Left = 26;
            status.Top = H - 128;
            status.Width = W - 52;
            status.Height = 20;
            status.ForeColor = CInk;
            status.BackColor = CBack;
            status.Text = "Starting...";
            status.Font = new Font("Segoe UI", 9.5f);
            this.Controls.Add(status);

            bar = new Bar();
            bar.Left = 26;
            bar.Top = H - 104;
            bar.Width = W - 52;
            bar.Height = 12;
            this.Controls.Add(bar);

            // Buttons sit above the bottom strip so nothing lands off the canvas.
            play = MakeBtn("PLAY", 26, 250, CGold, Color.FromArgb(255, 211, 100), Color.FromArgb(30, 24, 8), 15f, true);
            // Register and Discord use HeaderH (150) as their width. The row runs at x 26, 292,
            // 452 and 612, and Settings fills to 26 px from the right edge (162 wide).
            reg = MakeBtn("REGISTER", 26 + 266, HeaderH, CPurple, Color.FromArgb(146, 98, 255), Color.White, 10.5f, true);
            discord = MakeBtn("DISCORD", 26 + 266 + 160, HeaderH, CBlue, Color.FromArgb(110, 122, 255), Color.White, 10.5f, true);
            settings = MakeBtn("SETTINGS", 26 + 266 + 320, W - (26 + 266 + 320 + 26), Color.FromArgb(38, 44, 60), Color.FromArgb(54, 62, 84), CInk, 10.5f, true);

            // Play waits until the update has finished or given up.
            play.Enabled = false;

            closeBtn = new FlatBtn();
            closeBtn.Text = "X";
            closeBtn.Left = W - 44;
            closeBtn.Top = 10;
            closeBtn.Width = 32;
            closeBtn.Height = 30;
            closeBtn.Fill = Color.FromArgb(120, 20, 24, 34);
            closeBtn.FillHover = Color.FromArgb(220, 60, 70);
            closeBtn.TextColor = Color.White;
            closeBtn.BackColor = Color.FromArgb(40, 30, 60);
            closeBtn.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            this.Controls.Add(closeBtn);
            closeBtn.BringToFront();

            auto = new CheckBox();
            auto.Left = 26;
            auto.Top = H - 26;
            auto.Width = W - 380;
            auto.Height = 20;
            auto.ForeColor = CMuted;
            auto.BackColor = CBack;
            auto.Text = "Start the game automatically after updating";
            auto.Font = new Font("Segoe UI", 8.75f);
            // A missing or unreadable settings file means off.
            try { auto.Checked = File.Exists(Path.Combine(dir, "launcher-settings.txt")) && File.ReadAllText(Path.Combine(dir, "launcher-settings.txt")).Contains("autostart=1"); } catch { }
            this.Controls.Add(auto);
            note = new Label();
            note.Left = 452;
            note.Top = H - 24;
            note.Width = W - 478;
            note.Height = 18;
            note.ForeColor = CMuted;
            note.BackColor = CBack;
            note.TextAlign = ContentAlignment.MiddleRight;
            note.Text = "game-portal.example";
            note.Font = new Font("Segoe UI", 8.5f);
            this.Controls.Add(note);

            play.Click += delegate { StartGame(); };
            reg.Click += delegate { OpenUrl(SignUpUrl); };
            discord.Click += delegate { OpenUrl(DiscordUrl); };
            settings.Click += delegate
            {
                // The client's own settings window (Screen / Audio / Control / Display).
                string setup = Path.Combine(dir, "Setup.exe");
                try
                {
                    if (File.Exists(setup))
                        Process.Start(new ProcessStartInfo(setup) { WorkingDirectory = dir, UseShellExecute = true });
                    else
                        MessageBox.Show("Setup.exe was not found in the game folder.", "BrilaNor");
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Could not open the game settings:\n" + ex.Message, "BrilaNor");
                }
            };
            closeBtn.Click += delegate { PlayRequested = false; Close(); };

            this.MouseDown += DragStart;
            auto.CheckedChanged += delegate
            {
                // Stores the player's choice directly, so a player who has turned it off is not
                // overruled on the next start.
                try { File.WriteAllText(Path.Combine(dir, "launcher-settings.txt"), auto.Checked ? "autostart=1\r\n" : "autostart=0\r\n"); } catch { }
            };

            Shown += delegate
            {
                // The demo window does no network work; Snapshot fills it in.
                if (demo) return;
                BeginWork();
            };
        }

        private void DragStart(object s, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left && e.Y < HeaderH)
            {
                ReleaseCapture();
                // 0xA1 with 2 is a caption press, so Windows drags the borderless window as if by
                // its title bar. Capture is released first so the form does not keep the mouse.
                SendMessage(this.Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
            }
        }

        private static void OpenUrl(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        private void StartGame()
        {
            // Main reads PlayRequested after Application.Run returns.
            PlayRequested = true;
            Close();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;

            // Backdrop: the logo art, cropped to a band across the top.
            if (bg != null)
            {
                // Scales to cover the band. For example, 1600x900 art gives max(0.5, 0.167) = 0.5,
                // so it is drawn at 800x450 and shifted up by 35% of the 300 px overflow (105 px).
                float scale = Math.Max((float)W / bg.Width, (float)HeaderH / bg.Height);
                float dw = bg.Width * scale;
                float dh = bg.Height * scale;
                g.SetClip(new Rectangle(0, 0, W, HeaderH));
                g.DrawImage(bg, -dw * 0.04f, -(dh - HeaderH) * 0.35f, dw, dh);
                g.ResetClip();
            }

            // Fade the image into the form colour so the lower part sits on flat dark navy.
            using (LinearGradientBrush blend = new LinearGradientBrush(
                new Rectangle(0, HeaderH - 60, W, 61), Color.FromArgb(0, CBack), CBack, 90))
                g.FillRectangle(blend, 0, HeaderH - 60, W, 61);
            using (SolidBrush form = new SolidBrush(CBack))
                g.FillRectangle(form, 0, HeaderH, W, H - HeaderH);

            // The logo mark, on the right of the header.
            if (logo != null)
            {
                float lw = 250;
                // Keeps the logo's aspect ratio at 250 px wide.
                float lh = logo.Height * lw / logo.Width;
                g.DrawImage(logo, W - lw - 44, 6, lw, lh);
            }

            // A frame around the news and one around the window.
            using (Pen pen = new Pen(CLine)) g.DrawRectangle(pen, 26, HeaderH + 14, W - 53, 262);
            using (Pen pen = new Pen(CLine)) g.DrawRectangle(pen, 0, 0, W - 1, H - 1);
        }

        private void BeginWork()
        {
            // The news and the update run in parallel.
            ThreadPool.QueueUserWorkItem(delegate { LoadNews(); });
            ThreadPool.QueueUserWorkItem(delegate
            {
                UpdateResult res = RunUpdate(dir, delegate(string text, double f)
                {
                    // Progress arrives on a pool thread and is marshalled to the UI thread.
                    SafeInvoke(delegate { status.Text = text; bar.Value = f; });
                });
                SafeInvoke(delegate
                {
                    status.Text = res.Message.Length > 0 ? res.Message : status.Text;
                    bar.Value = res.Ok ? 1.0 : 0.0;
                    // Play is available whether or not the update succeeded.
                    play.Enabled = true;
                    play.Focus();

                    // Auto-start only after a successful update, after a short pause so the
                    // message can still be read.
                    if (res.Ok && auto.Checked)
                    {
                        status.Text = status.Text + "  Starting the game...";
                        // A UI timer, so StartGame runs on the UI thread.
                        autoTimer = new System.Windows.Forms.Timer();
                        autoTimer.Interval = 1500;
                        autoTimer.Tick += delegate
                        {
                            autoTimer.Stop();
                            // The window may have been closed during the pause.
                            if (!IsDisposed) StartGame();
                        };
                        autoTimer.Start();
                    }
                });
            });
        }

        private void SafeInvoke(Action a)
        {
            // BeginInvoke fails once the handle is gone, so updates after closing are dropped.
            try { if (!IsDisposed && IsHandleCreated) BeginInvoke(a); } catch { }
        }

        private void LoadNews()
        {
            string text = null;
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                using (TimeoutClient c = new TimeoutClient(6000)) { text = Encoding.UTF8.GetString(c.DownloadData(NewsUrl)); }
            }
            catch (Exception ex) { Log("news failed: " + ex.Message); }
            SafeInvoke(delegate { ShowNews(text); });
        }

        /// <summary>
        /// The news file starts each entry with "== DATE | HEADING" and uses "- " for bullets.
        /// </summary>
        public void ShowNews(string txt)
        {
            news.Clear();
            if (string.IsNullOrEmpty(txt))
            {
                news.SelectionColor = CMuted;
                news.AppendText("News could not be loaded. Visit game-portal.example for the latest updates.");
                return;
            }
            Font body = new Font("Segoe UI", 9.75f);
            Font head = new Font("Segoe UI", 11.5f, FontStyle.Bold);
            Font date = new Font("Segoe UI", 8.75f);
            string[] lines = txt.Replace("\r", "").Split('\n');
            foreach (string raw0 in lines)
            {
                string raw = raw0.TrimEnd();
                if (raw.Length == 0) continue;
                if (raw.StartsWith("== "))
                {
                    // Splits only at the first '|', so a heading may contain '|'. With no '|', the
                    // heading is empty.
                    string[] p = raw.Substring(3).Split(new char[] { '|' }, 2);
                    news.SelectionStart = news.TextLength;
                    news.SelectionFont = date;
                    news.SelectionColor = CMuted;
                    // A blank line goes between entries, but none before the first.
                    news.AppendText((news.TextLength > 0 ? "\n\n" : "") + p[0].Trim() + "\n");
                    news.SelectionStart = news.TextLength;
                    news.SelectionFont = head;
                    news.SelectionColor = CGold;
                    news.AppendText((p.Length > 1 ? p[1].Trim() : "") + "\n");
                }
                else
                {
                    news.SelectionStart = news.TextLength;
                    news.SelectionFont = body;
                    news.SelectionColor = CInk;
                    news.AppendText((raw.StartsWith("- ") ? "  •  " + raw.Substring(2) : raw) + "\n");
                }
            }
            news.SelectionStart = 0;
            news.ScrollToCaret();
        }

        /// <summary>Shows this window on top, as the player sees it, and saves it to a PNG.</summary>
        public void Snapshot(string path, string sampleNews)
        {
            Show();
            ShowNews(sampleNews);
            status.Text = "BrilaNor is up to date.";
            bar.Value = 1;
            play.Enabled = true;
            // CopyFromScreen copies real screen pixels, so the window must be painted and on top.
            // These pauses and DoEvents calls let it paint, and anything covering the window would
            // appear in the image.
            Application.DoEvents();
            Thread.Sleep(300);
            Application.DoEvents();
            TopMost = true;
            Activate();
            Application.DoEvents();
            Thread.Sleep(400);
            Application.DoEvents();
            using (Bitmap bmp = new Bitmap(W, H))
            {
                using (Graphics g = Graphics.FromImage(bmp)) g.CopyFromScreen(PointToScreen(Point.Empty), Point.Empty, new Size(W, H));
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
        }
    }
}
