// Oyunun yama sunucusu yerine gecen kucuk HTTP sunucusu (stand-in).
// Kullanim: PatchServer.exe <port> <klasor> [manifest basi satirlari...]
// /patch/win/manifest.txt : verilen satirlar + klasor\files altindaki her dosya icin sha1|boyut|yol (her istekte yeniden)
// /patch/win/files/<yol>  : dosyanin baytlari, yoksa 404
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

public class PatchServer
{
    const string PFX = "/patch/win/";
    HttpListener _hl;
    string _files;
    string[] _head;

    public PatchServer(int port, string dir, string[] head)
    {
        _files = Path.Combine(Path.GetFullPath(dir), "files");
        _head = head;
        _hl = new HttpListener();
        _hl.Prefixes.Add("http://127.0.0.1:" + port + PFX);
    }

    public void Start()
    {
        _hl.Start();
        Thread th = new Thread(Loop);
        th.IsBackground = true;
        th.Start();
    }

    public void Stop() { try { _hl.Close(); } catch { } }

    void Loop()
    {
        while (true)
        {
            HttpListenerContext c;
            try { c = _hl.GetContext(); } catch { return; }
            try { Serve(c); } catch { c.Response.StatusCode = 500; }
            try { c.Response.Close(); } catch { }
        }
    }

    void Serve(HttpListenerContext c)
    {
        string p = c.Request.Url.AbsolutePath; // ?t= sorgusu yok sayilir
        byte[] b = null;
        if (p == PFX + "manifest.txt") b = Encoding.UTF8.GetBytes(Manifest());
        else if (p.StartsWith(PFX + "files/"))
        {
            string f = Path.Combine(_files, Uri.UnescapeDataString(p.Substring(PFX.Length + 6)));
            if (File.Exists(f)) b = File.ReadAllBytes(f);
        }
        if (b == null) { c.Response.StatusCode = 404; return; }
        c.Response.ContentLength64 = b.Length;
        c.Response.OutputStream.Write(b, 0, b.Length);
    }

    string Manifest()
    {
        StringBuilder sb = new StringBuilder();
        foreach (string h in _head) sb.Append(h).Append('\n');
        if (Directory.Exists(_files))
            foreach (string f in Directory.GetFiles(_files, "*", SearchOption.AllDirectories))
                using (SHA1 sha = SHA1.Create())
                using (FileStream fs = File.OpenRead(f))
                {
                    string h = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
                    string rel = f.Substring(_files.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                    sb.Append(h).Append('|').Append(fs.Length).Append('|').Append(rel).Append('\n');
                }
        return sb.ToString();
    }

    static void Main(string[] args)
    {
        string[] head = new string[args.Length - 2];
        Array.Copy(args, 2, head, 0, head.Length);
        new PatchServer(int.Parse(args[0]), args[1], head).Start();
        Console.WriteLine("PatchServer: http://127.0.0.1:" + args[0] + PFX + "  <- " + args[1]);
        Thread.Sleep(Timeout.Infinite);
    }
}
