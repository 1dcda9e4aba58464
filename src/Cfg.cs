internal static class Cfg
{
    public const string BASE     = "http://patch-server.example:8642/patch/win/";
    public const string MANIFEST = "http://patch-server.example:8642/patch/win/manifest.txt";
    public const string FILES    = "http://patch-server.example:8642/patch/win/files/";
    public const string CACHE    = "patch.cache";
    public const string DIR      = "Lorleza";
    public const string GAMEPFX  = "Game";
}
