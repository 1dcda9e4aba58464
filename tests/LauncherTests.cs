/*
 * Xunit tests that run the launcher executable under mono as a child process in a fresh temporary
 * folder, point it at a local PatchServer, and then inspect the disk. Each test instance gets its
 * own root with an app folder holding a launcher copy and a srv folder holding the served files.
 * Serve starts the server, and its URL reaches the launcher through the PATCH_BASE environment
 * variable. Run waits for the launcher to exit. Started polls for the started.txt that Game.exe
 * writes, and the tests then check files, patch.log and the cache file. Dispose stops the server
 * and deletes the root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

// Her test: gecici klasore Launcher.exe kopyalanir, stand-in sunucu kurulur, "mono Launcher.exe" calisir, diske bakilir
public class LauncherTests : IDisposable
{
    /// <summary>
    /// The test output folder, where the built launcher and Game.exe are expected to sit next to
    /// the test assembly.
    /// </summary>
    static readonly string Out = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// File name of the assembly that defines MainForm. It is copied into _app, passed to mono, and
    /// served under the same name in SelfUpdate.
    /// </summary>
    static readonly string Self = Path.GetFileName(typeof(MainForm).Assembly.Location);
    string _root, _app, _base, _srv;
    PatchServer _ps;

    public LauncherTests()
    {
        // A Guid in "N" format is 32 hex digits, so each test instance gets its own root.
        _root = Path.Combine(Path.GetTempPath(), "lt" + Guid.NewGuid().ToString("N"));
        _app = Path.Combine(_root, "app");
        // _base is not created here; tests that pre-fill it rely on Lay creating the folders, and
        // the launcher creates it otherwise.
        _base = Path.Combine(_app, Cfg.DIR);
        _srv = Path.Combine(_root, "srv");
        Directory.CreateDirectory(_app);
        File.Copy(Path.Combine(Out, Self), Path.Combine(_app, Self));
    }

    public void Dispose()
    {
        // Closing the listener makes GetContext throw, which ends the server's background loop.
        if (_ps != null) _ps.Stop();
        // Deletion failures are swallowed, so cleanup cannot fail a test.
        try { Directory.Delete(_root, true); } catch { }
    }

    // (yol, icerik) ciftlerini dizine yazar; "*" icerik stand-in oyun exe'sidir
    static void Lay(string dir, params string[] kv)
    {
        // Arguments come in path/content pairs, so an odd count throws IndexOutOfRangeException at
        // kv[i + 1].
        for (int i = 0; i < kv.Length; i += 2)
        {
            string f = Path.Combine(dir, kv[i]);
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            if (kv[i + 1] == "*") File.Copy(Path.Combine(Out, "Game.exe"), f, true);
            else File.WriteAllText(f, kv[i + 1]);
        }
    }

    static int FreePort()
    {
        // Port 0 makes the OS pick an unused loopback port. The port is read back and released, to
        // be bound by PatchServer or left empty so that nothing answers on it.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // sunucu klasoru: files altina dosyalar, manifestin basina verilen satirlar; PATCH_BASE adresini dondurur
    string Serve(string[] head, params string[] kv)
    {
        // The manifest lists the head lines first, then one sha1|size|path line for every file
        // under srv/files.
        Lay(Path.Combine(_srv, "files"), kv);
        int port = FreePort();
        _ps = new PatchServer(port, _srv, head);
        _ps.Start();
        return "http://127.0.0.1:" + port + "/patch/win/";
    }

    // launcher'i calistirir, kendisi biterse basilan tik sayisini, bitmezse -1 dondurur.
    // click: 2 sn sonra Oyna dugmesine basar
    int Run(string url, bool click)
    {
        // The working directory is _app, so the launcher resolves Cfg.DIR relative to it.
        ProcessStartInfo psi = new ProcessStartInfo("mono", Self);
        psi.UseShellExecute = false;
        psi.WorkingDirectory = _app;
        psi.EnvironmentVariables["PATCH_BASE"] = url;
        int clicks = 0;
        using (Process p = Process.Start(psi))
        {
            // Polls up to 60 times at 500 ms, about 30 s. Clicking starts after the fifth wait,
            // about 2.5 s in, and repeats on each poll until the launcher exits.
            for (int i = 0; i < 60 && !p.WaitForExit(500); i++)
                if (click && i >= 4)
                {
                    // Finds the window titled exactly Oyna, moves to point (50,14) inside it and
                    // clicks. Only a zero exit code counts as a click.
                    ProcessStartInfo x = new ProcessStartInfo("xdotool", "search --name ^Oyna$ mousemove --window %1 50 14 click 1");
                    x.UseShellExecute = false;
                    using (Process xp = Process.Start(x)) { xp.WaitForExit(); if (xp.ExitCode == 0) clicks++; }
                }
            if (p.HasExited) return clicks;
            // A launcher still running after the polling window is killed and reported as -1,
            // which fails every assertion on Run.
            p.Kill();
            return -1;
        }
    }

    // stand-in oyunun yazdigi calisma klasoru (sinirli bekleme), baslamadiysa null
    static string Started(string dir)
    {
        string f = Path.Combine(dir, "started.txt");
        // Waits at most 40 × 250 ms = 10 s for Game.exe to write the file.
        for (int i = 0; i < 40 && !File.Exists(f); i++) Thread.Sleep(250);
        return File.Exists(f) ? File.ReadAllText(f).Trim() : null;
    }

    /// <summary>
    /// Same format as PatchServer's manifest hashes: 40 lowercase hex characters without dashes.
    /// </summary>
    static string Sha(string f)
    {
        using (SHA1 s = SHA1.Create())
            return BitConverter.ToString(s.ComputeHash(File.ReadAllBytes(f))).Replace("-", "").ToLowerInvariant();
    }

    string Log() { return File.ReadAllText(Path.Combine(_base, "patch.log")); }

    /// <summary>
    /// Lets head lines be passed as one array ahead of Serve's params file pairs.
    /// </summary>
    static string[] Head(params string[] l) { return l; }

    const string G3 = "# game3=" + Cfg.GAMEPFX + "/Game.exe";
    /// <summary>
    /// Server-side paths carry the Cfg.GAMEPFX prefix, but the tests expect them under _base
    /// without it, for example Game_Data/level0.
    /// </summary>
    const string EXE = Cfg.GAMEPFX + "/Game.exe", DATA = Cfg.GAMEPFX + "/Game_Data/level0";

    [Fact]
    public void FreshInstall()
    {
        // Starts from an empty _base. The path "a b/c.txt" reaches the server as %20, and
        // PatchServer unescapes it.
        string url = Serve(Head(G3), EXE, "*", DATA, "veri", Cfg.GAMEPFX + "/a b/c.txt", "bosluklu yol");
        Assert.Equal(0, Run(url, false));
        Assert.Equal(_base, Started(_base));
        string[] cache = File.ReadAllLines(Path.Combine(_base, Cfg.CACHE));
        foreach (string rel in new string[] { "Game.exe", "Game_Data/level0", "a b/c.txt" })
        {
            FileInfo fi = new FileInfo(Path.Combine(_base, rel));
            Assert.Equal(File.ReadAllBytes(Path.Combine(_srv, "files", Cfg.GAMEPFX, rel)), File.ReadAllBytes(fi.FullName));
            // Cache lines are rel|length|UTC ticks|sha1. For level0 the content "veri" is 4 UTF-8
            // bytes, so the line begins "Game_Data/level0|4|".
            Assert.Contains(rel + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks + "|" + Sha(fi.FullName), cache);
        }
    }

    [Fact]
    public void CheckBeforeDownloadAndFallback()
    {
        string url = Serve(Head(), EXE, "*", DATA, "veri", Cfg.GAMEPFX + "/b.dat", "yeni1");
        // Game.exe matches the server copy, b.dat differs and level0 is missing, so exactly 2
        // downloads are expected and Game.exe is not fetched.
        Lay(_base, "Game.exe", "*", "b.dat", "eski1");
        Assert.Equal(0, Run(url, false));
        Assert.Equal(_base, Started(_base));
        Assert.Contains("indirilecek: 2 dosya", Log());
        Assert.DoesNotContain("indir: Game.exe", Log());
        Assert.Equal("yeni1", File.ReadAllText(Path.Combine(_base, "b.dat")));
        Assert.Equal("veri", File.ReadAllText(Path.Combine(_base, "Game_Data/level0")));
    }

    [Fact]
    public void RenameAndRemove()
    {
        string url = Serve(Head(G3, "# remove=" + Cfg.GAMEPFX + "/old/x.dat", "# remove=" + Cfg.GAMEPFX + "/junk/y.dat"),
            EXE, "*", DATA, "veri", Cfg.GAMEPFX + "/new/x.dat", "tasinacak veri");
        // Local old/x.dat has the same content as the server's new/x.dat, so the test expects it
        // to be moved rather than downloaded. The old and junk folders must disappear.
        Lay(_base, "Game.exe", "*", "Game_Data/level0", "veri", "old/x.dat", "tasinacak veri", "junk/y.dat", "silinecek");
        Assert.Equal(0, Run(url, false));
        Assert.Equal(_base, Started(_base));
        Assert.Contains("tasima bitti: moved=1", Log());
        Assert.Contains("indirilecek: 0 dosya", Log());
        Assert.Equal("tasinacak veri", File.ReadAllText(Path.Combine(_base, "new/x.dat")));
        Assert.False(Directory.Exists(Path.Combine(_base, "old")));
        Assert.False(Directory.Exists(Path.Combine(_base, "junk")));
    }

    [Fact]
    public void SelfUpdate()
    {
        // The launcher's own file name is served at the root, outside Cfg.GAMEPFX. After the run
        // the new content replaces it, and the previous bytes must survive as Self + ".old".
        byte[] old = File.ReadAllBytes(Path.Combine(_app, Self));
        string url = Serve(Head(G3), EXE, "*", Self, "yeni launcher");
        Assert.Equal(0, Run(url, false));
        Assert.Equal(_base, Started(_base));
        Assert.Equal("yeni launcher", File.ReadAllText(Path.Combine(_app, Self)));
        Assert.Equal(old, File.ReadAllBytes(Path.Combine(_app, Self + ".old")));
    }

    [Fact]
    public void OldLayout()
    {
        string url = Serve(Head(G3), EXE, "*", DATA, "veri");
        // Game files, cache, log, .old leftovers and a Cfg.DIR + "_yeni.exe" sit directly in _app.
        // Afterwards only the launcher may remain there, with nothing left to download into _base.
        Lay(_app, EXE, "*", DATA, "veri", Cfg.GAMEPFX + "/a.old", "artik", "b.old", "artik",
            Cfg.CACHE, "eski", "patch.log", "eski", Cfg.DIR + "_yeni.exe", "eski");
        Assert.Equal(0, Run(url, false));
        Assert.Equal(_base, Started(_base));
        Assert.Contains("indirilecek: 0 dosya", Log());
        Assert.False(Directory.Exists(Path.Combine(_app, Cfg.GAMEPFX)));
        Assert.Equal(new string[] { Path.Combine(_app, Self) }, Directory.GetFiles(_app));
        Assert.Empty(Directory.GetFiles(_base, "*.old"));
    }

    [Fact]
    public void UnreachablePlayButton()
    {
        Lay(_base, "Game.exe", "*", "Game_Data/level0", "veri");
        // A freshly freed port has no server, and the game already sits in _base. The launcher
        // must exit after at least one counted click on Oyna.
        Assert.True(Run("http://127.0.0.1:" + FreePort() + "/patch/win/", true) > 0);
        Assert.Equal(_base, Started(_base));
    }

    [Fact]
    public void ManifestRules()
    {
        // eskimis satir: level0 icin yanlis SHA-1, dogrusu sunucunun kendi satirinda
        string url = Serve(Head(G3, new string('0', 40) + "|5|" + Cfg.GAMEPFX + "/missing.dat", new string('0', 40) + "|4|" + DATA),
            EXE, "*", DATA, "veri", "Other/x.txt", "disarida");
        Assert.Equal(0, Run(url, false));
        Assert.Equal(_base, Started(_base));
        // The head adds two sha|size|path lines and the server lists three files, yet the log must
        // report 4 entries.
        Assert.Contains("manifest: kayit=4", Log());
        Assert.Contains("INDIRME HATA missing.dat", Log());
        // level0 is downloaded correctly, but checking it against the all-zero SHA-1 line from the
        // head must fail.
        Assert.Contains("INDIRME HATA Game_Data/level0 : boyut/SHA-1 tutmuyor", Log());
        Assert.False(File.Exists(Path.Combine(_base, "missing.dat")));
        // Searching the whole root must find x.txt only in the server folder, so a file outside
        // Cfg.GAMEPFX never reaches the client.
        Assert.Equal(new string[] { Path.Combine(_srv, "files", "Other", "x.txt") }, Directory.GetFiles(_root, "x.txt", SearchOption.AllDirectories));
        Assert.Equal(new string[] { Path.Combine(_app, Self) }, Directory.GetFiles(_app));
        // The failed downloads must leave no stray files or folders in _app beyond the launcher
        // and _base.
        Assert.Equal(new string[] { _base }, Directory.GetDirectories(_app));
    }
}
