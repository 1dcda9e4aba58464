/*
 * Holds the patch server addresses, taken from the PATCH_BASE environment variable when set, plus
 * the local cache file, game folder and manifest path prefix names.
 */
using System;

internal static class Cfg
{
    // sunucu adresi: PATCH_BASE ortam degiskeni varsa o, yoksa varsayilan
    public static readonly string BASE     = Environment.GetEnvironmentVariable("PATCH_BASE") ?? "http://patch-server.example:8642/patch/win/";
    public static readonly string MANIFEST = BASE + "manifest.txt";
    public static readonly string FILES    = BASE + "files/";
    public const string CACHE    = "patch.cache";
    public const string DIR      = "Lorleza";
    public const string GAMEPFX  = "Game";
}
