using System.Text;

namespace DalnoRex.Core;

/// <summary>Panel API / host / stream URL helpers.</summary>
public static class UrlBuilder
{
    /// <summary>URL-encodes a user or password value (spaces become %20).</summary>
    public static string Enc(string v) => Uri.EscapeDataString(v ?? "");

    /// <summary>Strips trailing slashes from a panel base URL.</summary>
    public static string CleanBase(string server)
    {
        if (server == null) return "";
        var s = server.Trim();
        while (s.EndsWith("/")) s = s.Substring(0, s.Length - 1);
        return s;
    }

    /// <summary>player_api.php endpoint for a given panel action. Does not decide result; caller parses.</summary>
    public static string Api(string server, string user, string pass, string? action = null, string? extra = null)
    {
        var sb = new StringBuilder();
        sb.Append(CleanBase(server))
          .Append("/player_api.php?username=").Append(Enc(user))
          .Append("&password=").Append(Enc(pass));
        if (!string.IsNullOrEmpty(action)) sb.Append("&action=").Append(Enc(action!));
        if (!string.IsNullOrEmpty(extra)) sb.Append(extra!);
        return sb.ToString();
    }

    /// <summary>The panel's full get.php playlist download URL.</summary>
    public static string GetPhp(string server, string user, string pass, string output = "m3u8")
    {
        var o = output == "ts" ? "ts" : "m3u8";
        return CleanBase(server) + "/get.php?username=" + Enc(user) + "&password=" + Enc(pass) + "&type=m3u_plus&output=" + o;
    }

    /// <summary>Scheme (e.g. "http") of a URL, or empty string if none found.</summary>
    public static string SchemeOf(string url)
    {
        if (url == null) return "";
        var i = url.IndexOf("://", StringComparison.Ordinal);
        return i >= 0 ? url.Substring(0, i) : "";
    }

    /// <summary>Host of a URL (scheme/port/path/query stripped).</summary>
    public static string HostOf(string url)
    {
        if (url == null) return "";
        var s = url.Trim();
        var cut = s.IndexOf("://", StringComparison.Ordinal);
        if (cut >= 0) s = s.Substring(cut + 3);
        var e = s.Length;
        var i = s.IndexOf('/');
        if (i >= 0 && i < e) e = i;
        i = s.IndexOf(':');
        if (i >= 0 && i < e) e = i;
        i = s.IndexOf('?');
        if (i >= 0 && i < e) e = i;
        return s.Substring(0, e);
    }

    /// <summary>Explicit port suffix (e.g. ":8080") of a URL, or empty.</summary>
    public static string PortSuffixOf(string url)
    {
        if (url == null) return "";
        var s = url.Trim();
        var cut = s.IndexOf("://", StringComparison.Ordinal);
        if (cut >= 0) s = s.Substring(cut + 3);
        var p = s.IndexOf('/');
        var authority = p >= 0 ? s.Substring(0, p) : s;
        var colon = authority.LastIndexOf(':');
        if (colon < 0) return "";
        var digits = authority.Substring(colon + 1);
        foreach (var ch in digits) if (!char.IsDigit(ch)) return "";
        return digits.Length > 0 ? ":" + digits : "";
    }

    /// <summary>Replaces the scheme and authority of <paramref name="url"/> with <paramref name="toBase"/> when its host matches <paramref name="fromHost"/> (case-insensitive). No-op otherwise.</summary>
    public static string SwapHost(string? url, string fromHost, string toBase)
    {
        if (url == null || string.IsNullOrEmpty(fromHost) || string.IsNullOrEmpty(toBase)) return url ?? "";
        var host = HostOf(url);
        if (!fromHost.Equals(host, StringComparison.OrdinalIgnoreCase)) return url;
        var cut = url.IndexOf("://", StringComparison.Ordinal);
        if (cut < 0) return url;
        var rest = cut + 3;
        var end = url.Length;
        foreach (char c in new[] { '/', '?', '#' })
        {
            var i = url.IndexOf(c, rest);
            if (i >= 0 && i < end) end = i;
        }
        return CleanBase(toBase) + url.Substring(end);
    }

    /// <summary>Builds /live/{user}/{pass}/{streamId}.{ext} (ext defaults to "m3u8"; pass "ts" for MPEG-TS).</summary>
    public static string LiveUrl(string server, string user, string pass, string streamId, string format = "m3u8")
    {
        var ext = format == "ts" ? "ts" : "m3u8";
        return CleanBase(server) + "/live/" + Enc(user) + "/" + Enc(pass) + "/" + streamId + "." + ext;
    }

    /// <summary>Builds /movie/{user}/{pass}/{streamId}.{ext} (ext defaults to "mp4").</summary>
    public static string VodUrl(string server, string user, string pass, string streamId, string? ext = null)
    {
        var e = string.IsNullOrEmpty(ext) ? "mp4" : ext!;
        return CleanBase(server) + "/movie/" + Enc(user) + "/" + Enc(pass) + "/" + streamId + "." + e;
    }

    /// <summary>Builds /series/{user}/{pass}/{episodeId}.{ext} (ext defaults to "mp4").</summary>
    public static string SeriesUrl(string server, string user, string pass, string episodeId, string? ext = null)
    {
        var e = string.IsNullOrEmpty(ext) ? "mp4" : ext!;
        return CleanBase(server) + "/series/" + Enc(user) + "/" + Enc(pass) + "/" + episodeId + "." + e;
    }
}
