/*
 * A small window that, once loaded, runs Work on a background thread to bring the game folder
 * beside the launcher up to date with a server manifest, then starts the game. Work moves an older
 * folder layout into place and reads the manifest into file entries and paths to remove. It then
 * checks local files by size and by a SHA-1 cached against size and write time, and reuses files
 * on the remove list by moving or copying them. It downloads whatever is still missing, deletes
 * leftovers, saves the cache and swaps in a new launcher exe. Background code reaches the controls
 * only through Say, Prog and Btn, which post to the UI thread. _gameExe is filled by the manifest
 * or by Fallback and read by LaunchGame; the Play button, enabled by Work on several failure
 * paths, also calls LaunchGame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// One manifest record: Sha is lowercase hex SHA-1, Size the byte length, Key the manifest path
/// with local separators, Rel the path relative to the game folder (or the launcher's own file name
/// when Self), and Self marks the launcher exe itself.
/// </summary>
internal class Ent { public string Sha; public long Size; public string Rel; public string Key; public bool Self; }

public class MainForm : Form
{
    Label _lbl;
    ProgressBar _bar;
    Button _btn;

    /// <summary>
    /// _base is the game folder inside the launcher's folder _exeDir, _self is the launcher's file
    /// name, and _gameExe is the game exe relative to _base, empty until the manifest or Fallback
    /// sets it.
    /// </summary>
    string _base, _exeDir, _gameExe = "", _self;
    Thread _th;
    /// <summary>
    /// Stays null until Work sets it, so Log calls made before that point are dropped.
    /// </summary>
    static string _logPath;

    public MainForm()
    {
        Text = "Grand2Global";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false; MinimizeBox = true;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(520, 150);
        BackColor = Color.FromArgb(24, 22, 20);
        ForeColor = Color.FromArgb(255, 227, 173);

        _lbl = new Label();
        _lbl.SetBounds(18, 22, 484, 44);
        _lbl.Text = "Baslatiliyor...";
        _lbl.Font = new Font("Segoe UI", 9.5f);
        Controls.Add(_lbl);

        _bar = new ProgressBar();
        _bar.SetBounds(18, 74, 484, 20);
        // A 0..1000 range lets Prog map a 0..1 fraction in tenth-of-a-percent steps.
        _bar.Minimum = 0; _bar.Maximum = 1000;
        Controls.Add(_bar);

        _btn = new Button();
        _btn.SetBounds(402, 106, 100, 28);
        _btn.Text = "Oyna";
        // Only Btn(true) enables it, on paths where Work stops without launching the game.
        _btn.Enabled = false;
        _btn.BackColor = Color.FromArgb(48, 44, 40);
        _btn.FlatStyle = FlatStyle.Flat;
        _btn.Click += delegate { LaunchGame(); };
        Controls.Add(_btn);

        _exeDir = Path.GetDirectoryName(Application.ExecutablePath);
        _base = Path.Combine(_exeDir, Cfg.DIR);
        _self = Path.GetFileName(Application.ExecutablePath);

        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        // Work starts on Load, when the window handle exists, so the BeginInvoke calls in Say,
        // Prog and Btn have a window to post to; as a background thread it does not keep the
        // process alive after the form closes.
        Load += delegate
        {
            _th = new Thread(Work);
            _th.IsBackground = true;
            _th.Start();
        };
    }

    /// <summary>
    /// Posts the label change to the UI thread without waiting; any exception, such as the form
    /// already being gone, is swallowed.
    /// </summary>
    void Say(string t)
    {
        try
        {
            BeginInvoke((MethodInvoker)delegate { _lbl.Text = t; });
        }
        catch { }
    }

    void Prog(double p)
    {
        try
        {
            BeginInvoke((MethodInvoker)delegate
            {
                // Scales the fraction to the bar range and clamps it; for example p = 0.4567 gives
                // 456, and p = 1.2 is clamped to 1000.
                int v = (int)(p * _bar.Maximum);
                if (v < 0) v = 0; if (v > _bar.Maximum) v = _bar.Maximum;
                _bar.Value = v;
            });
        }
        catch { }
    }

    void Btn(bool on)
    {
        try { BeginInvoke((MethodInvoker)delegate { _btn.Enabled = on; }); } catch { }
    }

    /// <summary>
    /// Converts bytes to mebibytes with one decimal in the current culture's format; for example
    /// 1572864 bytes gives 1.5 MB.
    /// </summary>
    static string Mb(long b) { return (b / (1024.0 * 1024.0)).ToString("F1") + " MB"; }

    /// <summary>
    /// Appends a timestamped line to the log; write failures are ignored so logging can never stop
    /// the update.
    /// </summary>
    static void Log(string m)
    {
        try
        {
            if (_logPath != null) File.AppendAllText(_logPath, DateTime.Now.ToString("HH:mm:ss") + "  " + m + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// Hashes the whole file through a 1 MiB buffered read-only stream and returns 40 lowercase hex
    /// characters without dashes, the same form the manifest Sha values are lowered to; missing or
    /// locked files throw, so callers catch.
    /// </summary>
    static string Sha1Of(string path)
    {
        using (SHA1 sha = SHA1.Create())
        using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576))
        {
            return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }
    }

    static string Get(string url)
    {
        // The ticks query value makes every request URL unique and, together with the no-cache
        // policy, keeps a stored copy from being returned instead of the current manifest; setting
        // Proxy to null bypasses the system proxy.
        HttpWebRequest q = (HttpWebRequest)WebRequest.Create(url + "?t=" + DateTime.UtcNow.Ticks);
        q.Proxy = null; q.Timeout = 30000;
        q.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
        using (WebResponse r = q.GetResponse())
        using (StreamReader sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) return sr.ReadToEnd();
    }

    /// <summary>
    /// Accepts only paths that begin with the Game prefix plus a separator (case-insensitive) and
    /// strips the prefix; a rooted remainder or any '..' segment gives null. Input must already use
    /// local separators: Game\Data\a.bin gives Data\a.bin, while Game\..\x and Other\a give null.
    /// </summary>
    static string MapRel(string rel)
    {
        string prefix = Cfg.GAMEPFX + Path.DirectorySeparatorChar;
        // guvenlik: kok yol ya da .. ile oyun klasoru disina cikan kayit alinmaz
        if (rel.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            && !Path.IsPathRooted(rel.Substring(prefix.Length)) && Array.IndexOf(rel.Split(Path.DirectorySeparatorChar), "..") < 0)
            return rel.Substring(prefix.Length);
        return null;
    }

    /// <summary>
    /// Escapes each segment separately so spaces or '#' are encoded while the slashes survive; for
    /// example Game\My File.dat becomes FILES plus Game/My%20File.dat.
    /// </summary>
    static string Url(string rel)
    {
        string[] parts = rel.Replace('\\', '/').Split('/');
        for (int i = 0; i < parts.Length; i++) parts[i] = Uri.EscapeDataString(parts[i]);
        return Cfg.FILES + string.Join("/", parts);
    }

    /// <summary>
    /// Runs on the background thread; the outer catch turns any unhandled failure, such as a
    /// non-numeric size in the manifest, into a message and an enabled Play button.
    /// </summary>
    void Work()
    {
        try
        {
            // ---- ESKI DUZEN -> Lorleza\ DONUSTURME
            try
            {
                // The old folder is moved only when the new one does not exist yet, so an existing
                // install is never overwritten by it.
                string oldDir = Path.Combine(_exeDir, Cfg.GAMEPFX);
                if (!Directory.Exists(_base) && Directory.Exists(oldDir))
                {
                    try
                    {
                        Directory.Move(oldDir, _base); // taşıma / yeniden adlandırma
                    }
                    catch (Exception ex)
                    {
                        Say("Oyun klasoru tasinamadi (oyun hala acik olabilir).\nLutfen oyunu kapatip Lorleza'yi yeniden baslatin." + Environment.NewLine + ex.Message);
                        // Work ends here before logging or patching, since every later step
                        // expects the game files under _base.
                        return;
                    }
                }
                try { if (!Directory.Exists(_base)) Directory.CreateDirectory(_base); } catch { }

                // eski surumlerin artiklari
                foreach (string junk in new[] { Cfg.CACHE, "patch.log", "M2Launcher.exe", "Lorleza_yeni.exe" })
                    if (!string.Equals(junk, _self, StringComparison.OrdinalIgnoreCase))
                    { string f = Path.Combine(_exeDir, junk); if (File.Exists(f)) File.Delete(f); }

                // tasima sonrasi bos kalan Game klasorunu temizle (icinde dosya varsa dokunma)
                if (Directory.Exists(oldDir) && Directory.GetFileSystemEntries(oldDir).Length == 0)
                    Directory.Delete(oldDir);
            }
            catch { }

            // The log sits under _base, and this header write replaces the previous run's log.
            _logPath = Path.Combine(_base, "patch.log");
            try { File.WriteAllText(_logPath, "=== " + DateTime.Now + "  self=" + _self + "  exeDir=" + _exeDir + "  base=" + _base + Environment.NewLine); } catch { }
            MasaustuKisayol();

            // eski birakinti .old dosyalari (self-update artigi) - ust klasor + Lorleza
            foreach (string f in Directory.GetFiles(_exeDir, "*.old"))
                try { File.Delete(f); } catch { }
            // A .old file is a launcher renamed by the self-update step of an earlier run;
            // failures, such as a file still in use, are ignored.
            try { foreach (string f in Directory.GetFiles(_base, "*.old")) try { File.Delete(f); } catch { } } catch { }

            Say("Surum bilgisi aliniyor...");
            string manifest;
            // Without a manifest nothing is patched; Fallback still looks for a game exe so the
            // enabled Play button can start what is already on disk.
            try { manifest = Get(Cfg.MANIFEST); }
            catch (Exception ex)
            {
                Say("Sunucuya ulasilamadi, guncelleme atlandi." + Environment.NewLine + ex.Message);
                Btn(true); Fallback(); return;
            }

            List<Ent> ents = new List<Ent>();
            List<string> removes = new List<string>();
            // Rejects empty values, characters below 32 and characters the platform lists as
            // invalid in paths, before they reach Path calls that would throw.
            Func<string, bool> bad = delegate (string s)
            {
                if (string.IsNullOrEmpty(s)) return true;
                foreach (char c in s) if (c < 32) return true;
                if (s.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return true;
                return false;
            };

            // Lines starting with # carry key=value settings (game3, game, remove); every other
            // non-blank line is a sha|size|path record, and fields after the third are ignored.
            foreach (string raw in manifest.Replace("\r", "").Split('\n'))
            {
                string ln = raw.Trim();
                if (ln.Length == 0) continue;
                if (ln[0] == '#')
                {
                    string t = ln.TrimStart('#').Trim();
                    int eq = t.IndexOf('=');
                    if (eq > 0)
                    {
                        string k = t.Substring(0, eq).Trim();
                        string v = t.Substring(eq + 1).Trim();
                        // game3 always overwrites _gameExe, using the mapped path when it has the
                        // Game prefix and otherwise the value as given relative to _base.
                        if (k == "game3")
                        {
                            // geriye uyumluluk: eski sunucu Game\-on-eki tasiyabilir, artik Lorleza\
                            string g = MapRel(v.Replace('/', Path.DirectorySeparatorChar));
                            _gameExe = g != null ? g : v.Replace('/', Path.DirectorySeparatorChar);
                        }
                        else if (k == "game" && _gameExe.Length == 0)
                        {
                            string g = MapRel(v.Replace('/', Path.DirectorySeparatorChar));
                            if (g != null) _gameExe = g;
                        }
                        else if (k == "remove" && v.Length > 0 && !bad(v))
                        {
                            string rt = MapRel(v.Replace('/', Path.DirectorySeparatorChar));
                            if (rt != null) removes.Add(rt);
                        }
                    }
                }
                else
                {
                    string[] p = ln.Split('|');
                    if (p.Length >= 3)
                    {
                        Ent ent = new Ent();
                        ent.Sha = p[0].Trim().ToLowerInvariant();
                        // A non-numeric size throws here and ends Work in its outer catch.
                        ent.Size = long.Parse(p[1].Trim());
                        ent.Key = p[2].Trim().Replace('/', Path.DirectorySeparatorChar);
                        if (bad(ent.Key)) continue;
                        // A record whose path equals the launcher's own file name, with no prefix,
                        // is the self-update entry and resolves against _exeDir instead of _base.
                        if (string.Equals(ent.Key, _self, StringComparison.OrdinalIgnoreCase))
                        {
                            ent.Self = true;
                            ent.Rel = ent.Key; // ust klasordeki kendisi
                        }
                        else
                        {
                            ent.Rel = MapRel(ent.Key);
                            if (ent.Rel == null) continue; // guvenlik: sadece Game\ altindakileri al
                        }
                        ents.Add(ent);
                    }
                }
            }

            Log("manifest: kayit=" + ents.Count + "  remove=" + removes.Count + "  game=" + _gameExe);
            // With no records nothing is checked or downloaded; Fallback looks for an exe when the
            // manifest named none.
            if (ents.Count == 0) { Say("Manifest bos, guncelleme yok."); Btn(true); Fallback(); return; }

            // ---- CACHE (Lorleza\ altinda tutulur)
            Dictionary<string, string> cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string cachePath = Path.Combine(_base, Cfg.CACHE);
            // Each cache line is rel|size|ticks|sha; lines without exactly four fields are
            // dropped, and the stored value size|ticks|sha can be prefix-matched against a file
            // signature.
            if (File.Exists(cachePath))
                foreach (string line in File.ReadAllLines(cachePath))
                {
                    string[] p = line.Split('|');
                    if (p.Length == 4) cache[p[0]] = p[1] + "|" + p[2] + "|" + p[3];
                }

            Say("Dosyalar denetleniyor...");
            List<Ent> need = new List<Ent>();
            for (int i = 0; i < ents.Count; i++)
            {
                Ent e = ents[i];
                Prog((double)i / ents.Count);
                string path = Path.Combine(e.Self ? _exeDir : _base, e.Rel);
                // Missing or wrongly sized files are queued without being hashed.
                if (!File.Exists(path)) { need.Add(e); continue; }
                FileInfo fi = new FileInfo(path);
                if (fi.Length != e.Size) { need.Add(e); continue; }
                // The cached hash is used only when its size and UTC write ticks both match the
                // file; for example sig "1000|5" matches a cached "1000|5|abc" and yields "abc",
                // otherwise the file is hashed again.
                string sig = fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
                string sha;
                string cv;
                if (cache.TryGetValue(e.Rel, out cv) && cv.StartsWith(sig + "|", StringComparison.Ordinal))
                    sha = cv.Substring(sig.Length + 1);
                else
                {
                    // An unreadable file hashes as an empty string, which differs from any
                    // nonempty manifest SHA, so it is queued and the empty hash is cached under
                    // its current signature.
                    try { sha = Sha1Of(path); } catch { sha = ""; }
                    cache[e.Rel] = sig + "|" + sha;
                }
                if (sha != e.Sha) need.Add(e);
            }

            Prog(0);
            Log("denetim bitti: need=" + need.Count);

            // ---- RENAME MOD: eldeki dosya yeni adla varsa indirmek yerine kopyala (hash dogrulamali)
            int moved = 0;
            // When files are needed and the manifest lists removals, a to-be-removed file whose
            // hash equals a needed entry's SHA is put in place locally instead of downloaded.
            if (need.Count > 0 && removes.Count > 0)
            {
                Say("Mevcut dosyalar yeniden duzenleniyor...");
                // Needed sizes act as a cheap filter, so only removal files with a wanted length
                // are hashed.
                Dictionary<long, bool> wantS = new Dictionary<long, bool>();
                foreach (Ent e in need) wantS[e.Size] = true;
                Dictionary<string, string> srcOf = new Dictionary<string, string>(); // sha -> rel
                Dictionary<string, bool> canMove = new Dictionary<string, bool>();   // sha -> tasinabilir mi?
                foreach (string rm in removes)
                {
                    string lp = Path.Combine(_base, rm);
                    if (!File.Exists(lp)) continue;
                    long sz;
                    try { sz = new FileInfo(lp).Length; } catch { continue; }
                    if (!wantS.ContainsKey(sz)) continue;
                    string sh;
                    try { sh = Sha1Of(lp); } catch { continue; }
                    // The first removal file found for a hash becomes its source, and canMove
                    // allows that file to be moved exactly once.
                    if (!srcOf.ContainsKey(sh)) { srcOf[sh] = rm; canMove[sh] = true; }
                }
                Log("aday haritasi: srcOf=" + srcOf.Count + "  wantSizes=" + wantS.Count + "  removes=" + removes.Count);
                List<Ent> stillNeed = new List<Ent>();
                int done = 0;
                foreach (Ent e in need)
                {
                    Prog((double)(++done) / need.Count);
                    string src;
                    if (!srcOf.TryGetValue(e.Sha, out src)) { stillNeed.Add(e); continue; }
                    try
                    {
                        string dst = Path.Combine(_base, e.Rel);
                        string dstDir = Path.GetDirectoryName(dst);
                        if (!Directory.Exists(dstDir)) Directory.CreateDirectory(dstDir);
                        // When source and target are the same path, the entry is dropped from need
                        // without being counted in moved.
                        if (string.Equals(src, e.Rel, StringComparison.OrdinalIgnoreCase)) continue;
                        if (File.Exists(dst)) File.Delete(dst);
                        // The first target for a hash takes the file by a move; taking it off
                        // removes and out of the cache keeps the later delete pass from touching
                        // the new location.
                        if (canMove.ContainsKey(e.Sha) && canMove[e.Sha])
                        {
                            File.Move(Path.Combine(_base, src), dst); // tasima: ucuz, diski ikiye katlamaz
                            removes.Remove(src);
                            cache.Remove(src); // eski cache girdisi artik gecersiz
                            canMove[e.Sha] = false;
                        }
                        else
                            File.Copy(Path.Combine(_base, src), dst, true); // ayni hash icin 2. hedef: kopya
                        // Later targets with the same hash copy from this new path, because the
                        // original source was moved away.
                        srcOf[e.Sha] = e.Rel;
                        FileInfo fi = new FileInfo(dst);
                        // Recording the new signature with the known SHA lets the next run skip
                        // hashing this file.
                        cache[e.Rel] = fi.Length + "|" + fi.LastWriteTimeUtc.Ticks + "|" + e.Sha;
                        moved++;
                    }
                    catch (Exception ex)
                    {
                        // A failed move or copy falls back to downloading that entry.
                        Log("TASIMA HATA " + e.Rel + " : " + ex.Message);
                        stillNeed.Add(e);
                    }
                }
                need = stillNeed;
                Log("tasima bitti: moved=" + moved + "  kalan need=" + need.Count);
                Prog(0);
            }
            // The total of all remaining sizes is the denominator for the download progress.
            long totalBytes = 0;
            foreach (Ent e in need) totalBytes += e.Size;
            Log("indirilecek: " + need.Count + " dosya  " + totalBytes + " bayt");

            bool launcherUpdated = false;
            int failed = 0;
            if (need.Count > 0)
            {
                Say(need.Count + " dosya guncellenecek (" + Mb(totalBytes) + ")");
                long done = 0;
                for (int i = 0; i < need.Count; i++)
                {
                    Ent e = need[i];
                    try
                    {
                        // The self entry downloads beside the running exe as name.new; every file
                        // is first written to a .part file next to its target.
                        string path = e.Self ? Path.Combine(_exeDir, _self + ".new") : Path.Combine(_base, e.Rel);
                        string part = path + ".part";
                        string pdir = Path.GetDirectoryName(path);
                        if (!Directory.Exists(pdir)) Directory.CreateDirectory(pdir);

                        // The request uses the manifest Key, which still carries the Game prefix,
                        // rather than the mapped Rel.
                        HttpWebRequest q = (HttpWebRequest)WebRequest.Create(Url(e.Key));
                        // Timeout limits the wait for the response, and ReadWriteTimeout limits
                        // each read of the body.
                        q.Proxy = null; q.Timeout = 20000; q.ReadWriteTimeout = 60000;
                        long got = 0;
                        Log("indir: " + e.Rel);
                        using (WebResponse r = q.GetResponse())
                        using (Stream s = r.GetResponseStream())
                        using (FileStream fs = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 1048576))
                        {
                            byte[] buf = new byte[262144];
                            int n; int tick = 0;
                            while ((n = s.Read(buf, 0, buf.Length)) > 0)
                            {
                                fs.Write(buf, 0, n);
                                got += n;
                                // The UI updates on every 8th read, which is 2 MiB when every read
                                // fills the 256 KiB buffer.
                                if (((++tick) & 7) == 0)
                                {
                                    // Overall progress counts finished files plus the current one;
                                    // for example 30 MB done of 120 MB total gives 0.25, shown as
                                    // 250 of 1000.
                                    Prog(totalBytes > 0 ? (double)(done + got) / totalBytes : 0);
                                    Say("Indiriliyor " + (i + 1) + "/" + need.Count + "  (" + Mb(done + got) + " / " + Mb(totalBytes) + ")" + Environment.NewLine + e.Rel);
                                }
                            }
                        }
                        // Bytes are counted before verification, so a rejected file still advances
                        // the overall progress.
                        done += got;
                        // boyut ve SHA-1 manifestle tutmazsa kurulmaz (self-update dahil)
                        if (got != e.Size || Sha1Of(part) != e.Sha) { File.Delete(part); throw new Exception("boyut/SHA-1 tutmuyor"); }
                        // The target is replaced only after verification, so a failed download
                        // leaves the previous file in place.
                        if (File.Exists(path)) File.Delete(path);
                        File.Move(part, path);
                        // Only non-self files get a new cache signature; the launcher itself is
                        // swapped after the cache is saved.
                        if (e.Self) launcherUpdated = true; else
                        {
                            FileInfo fi = new FileInfo(path);
                            cache[e.Rel] = fi.Length + "|" + fi.LastWriteTimeUtc.Ticks + "|" + e.Sha;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure is counted and the loop moves on to the next file.
                        failed++;
                        Log("INDIRME HATA " + e.Rel + " : " + ex.Message);
                    }
                }
            }

            // ---- OYUN DEGISIKLIGI SONRASI BIRAKINTILAR: KALDIR (Rename mod)
            int rem = 0;
            // Sources already moved in rename mode were taken off this list, so only true
            // leftovers are deleted here.
            foreach (string rm in removes)
            {
                string rp = Path.Combine(_base, rm);
                if (string.Equals(rm, _self, StringComparison.OrdinalIgnoreCase)) continue; // self-restart yapacak
                try { if (File.Exists(rp)) { File.Delete(rp); rem++; } } catch { }
                // The cache entry is dropped even when the delete failed.
                cache.Remove(rm);
            }
            Log("silinen=" + rem);
            // Empty folders are pruned only when something was deleted or moved.
            if (rem > 0 || moved > 0) PruneEmptyDirs(_base);

            SaveCache(cachePath, cache);

            // ---- SELF-UPDATE
            if (launcherUpdated)
            {
                // The running exe is renamed, not deleted, and the .new file takes its name; the
                // resulting .old is removed by the cleanup near the start of a later run, and any
                // failure here is ignored.
                try
                {
                    string cur = Path.Combine(_exeDir, _self);
                    File.Move(cur, cur + ".old");
                    File.Move(cur + ".new", cur);
                }
                catch { }
            }

            // The message reports failures first, then an up-to-date state when nothing was
            // downloaded, moved or deleted, and otherwise success.
            Prog(1);
            if (failed > 0) Say(failed + " dosya indirilemedi, oyun yine de baslatiliyor.");
            else if (need.Count == 0 && moved == 0 && rem == 0) Say("Oyun guncel.");
            else Say("Guncelleme tamamlandi.");

            // Leaves the final message on screen for 600 ms before LaunchGame closes the
            // application.
            Thread.Sleep(600);
            LaunchGame();
        }
        catch (Exception ex)
        {
            Log("GENEL HATA: " + ex);
            Say("Guncelleme hatasi:" + Environment.NewLine + ex.Message);
            Btn(true);
        }
    }

    // Lorleza.lnk - masaustu kisayolu (dogrudan COM)
    void MasaustuKisayol()
    {
        // Creates a desktop shortcut to the launcher through the shell COM object, late-bound by
        // reflection; every error is only logged.
        try
        {
            string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (string.IsNullOrEmpty(desk) || !Directory.Exists(desk)) return;
            string self = Application.ExecutablePath;
            // Kendi klasoru masaustuyse dokunma
            string exeFull = Path.GetFullPath(_exeDir).TrimEnd('\\');
            if (string.Equals(exeFull, Path.GetFullPath(desk).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return;
            string lnk = Path.Combine(desk, "Lorleza.lnk");
            string marker = Path.Combine(_base, "kisayol.txt");
            string mark = File.Exists(marker) ? File.ReadAllText(marker).Trim() : "";
            // kisayol.txt holds the exe path a shortcut was last made for: with a marker present,
            // a deleted shortcut is not recreated and a shortcut already pointing at this exe is
            // left alone, so it is rewritten only when the link exists and the exe path has
            // changed.
            if (mark.Length > 0 && (!File.Exists(lnk) || string.Equals(mark, self, StringComparison.OrdinalIgnoreCase))) return;
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null) return;
            object sh = Activator.CreateInstance(t);
            object sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
            Type scType = sc.GetType();
            scType.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { self });
            scType.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { _exeDir });
            // The icon is index 0 of the launcher exe itself.
            scType.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { self + ",0" });
            scType.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { "Grand2Global" });
            scType.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
            File.WriteAllText(marker, self);
            Log("masaustu kisayolu: " + lnk + " -> " + self);
        }
        catch (Exception ex) { Log("KISAYOL HATA: " + ex.Message); }
    }

    /// <summary>
    /// Works depth-first, so children are pruned before a folder's own emptiness is checked and a
    /// chain of empty folders collapses in one pass; root itself is never deleted.
    /// </summary>
    static void PruneEmptyDirs(string root)
    {
        try
        {
            foreach (string d in Directory.GetDirectories(root))
            {
                PruneEmptyDirs(d);
                try { if (Directory.GetFileSystemEntries(d).Length == 0) Directory.Delete(d); } catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Writes one rel|size|ticks|sha line per entry, the four-field form the loader in Work
    /// accepts; write errors are ignored.
    /// </summary>
    static void SaveCache(string path, Dictionary<string, string> cache)
    {
        try
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in cache)
                sb.Append(kv.Key).Append('|').Append(kv.Value).Append(Environment.NewLine);
            File.WriteAllText(path, sb.ToString());
        }
        catch { }
    }

    /// <summary>
    /// Does nothing when _gameExe is already set; otherwise it picks the first exe under _base,
    /// skipping the launcher's name and crash-handler exes, that has a sibling folder named after
    /// it plus _Data, for example Bin\Foo.exe with Bin\Foo_Data. Search order decides between
    /// several candidates.
    /// </summary>
    void Fallback()
    {
        if (_gameExe.Length > 0) return;
        try
        {
            // *_Data klasoru olan en mantikli: exe + ayni isimde Data klasoru (yalnizca Lorleza icinde ara)
            foreach (string e in Directory.GetFiles(_base, "*.exe", SearchOption.AllDirectories))
            {
                string n = Path.GetFileName(e);
                if (string.Equals(n, _self, StringComparison.OrdinalIgnoreCase)) continue;
                if (n.IndexOf("UnityCrashHandler", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                string dir = Path.GetDirectoryName(e);
                string data = Path.Combine(dir, Path.GetFileNameWithoutExtension(n) + "_Data");
                if (Directory.Exists(data))
                {
                    // Strips _base and the leading separator so the stored path is relative, the
                    // same form the manifest values use.
                    _gameExe = e.Substring(_base.Length).TrimStart(Path.DirectorySeparatorChar);
                    return;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Called from the worker thread and from the Play button; every failure shows a message and
    /// enables Play again, while success exits the application.
    /// </summary>
    void LaunchGame()
    {
        try
        {
            Fallback();
            if (_gameExe.Length == 0) { Say("Oyun dosyasi bulunamadi."); Btn(true); return; }
            string full = Path.Combine(_base, _gameExe);
            if (!File.Exists(full)) { Say("Bulunamadi: " + _gameExe); Btn(true); return; }
            // Refuses to start the launcher itself, for example when game3 names the launcher's
            // own file.
            if (string.Equals(Path.GetFullPath(full), Path.GetFullPath(Application.ExecutablePath), StringComparison.OrdinalIgnoreCase))
            { Say("Oyun exe'si launcher ile ayni dosya - baslatilmadi."); Btn(true); return; }
            Log("oyun baslatiliyor: " + full);
            ProcessStartInfo psi = new ProcessStartInfo(full);
            // The game runs with its own folder as the working directory.
            psi.WorkingDirectory = Path.GetDirectoryName(full);
            Process.Start(psi);
        }
        catch (Exception ex) { Say("Oyun baslatilamadi: " + ex.Message); Btn(true); return; }
        // Exit is posted to the UI thread; if posting throws, the process exits directly.
        try { BeginInvoke((MethodInvoker)delegate { Application.Exit(); }); } catch { Environment.Exit(0); }
    }

    [STAThread]
    static void Main()
    {
        // These ServicePointManager settings are process-wide and apply to every HttpWebRequest
        // made by Get and the download loop.
        ServicePointManager.DefaultConnectionLimit = 8;
        ServicePointManager.Expect100Continue = false;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }
}
