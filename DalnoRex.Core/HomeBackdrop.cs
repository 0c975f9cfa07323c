namespace DalnoRex.Core;

public static class HomeBackdrop
{
    public const int AmbientMinW = 240;
    public const int AmbientMaxW = 360;
    public const string TmdbBig = "w780";

    public static int AmbientWidth(int screenWidthPx)
    {
        int w = screenWidthPx / 6;
        if (w < AmbientMinW) w = AmbientMinW;
        if (w > AmbientMaxW) w = AmbientMaxW;
        return w;
    }

    public static int AmbientHeight(int ambientW, int bmpW, int bmpH)
    {
        if (bmpW <= 0 || bmpH <= 0) return Math.Max(1, ambientW);
        return Math.Max(1, (int)Math.Round(ambientW * (double)bmpH / bmpW));
    }

    public static string? TmdbUpgrade(string? url)
    {
        if (url == null) return null;
        int host = url.IndexOf("image.tmdb.org/t/p/", StringComparison.Ordinal);
        if (host < 0) return url;
        int afterHost = host + "image.tmdb.org/t/p/".Length;
        int slash = url.IndexOf('/', afterHost);
        if (slash < 0 || slash == url.Length - 1) return url;
        var seg = url.Substring(afterHost, slash - afterHost);
        if (seg == "original" || seg == TmdbBig) return url;
        if (!IsSizeToken(seg)) return url;
        return url.Substring(0, afterHost) + TmdbBig + url.Substring(slash);
    }

    private static bool IsSizeToken(string s)
    {
        if (s.Length < 2) return false;
        char c0 = s[0];
        if (c0 != 'w' && c0 != 'h') return false;
        for (int i = 1; i < s.Length; i++) if (!char.IsDigit(s[i])) return false;
        return true;
    }
}
