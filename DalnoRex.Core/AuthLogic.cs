using System.Text.RegularExpressions;

namespace DalnoRex.Core;

public static class AuthLogic
{
    public const string M3u = "m3u";
    public const string Invalid = "invalid";
    public const string Network = "network";
    public const string Error = "error";

    private static readonly Regex LoginRe =
        new(@"""login""\s*:\s*(true|false)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static bool IsPlaylistBody(string body) =>
        body != null && body.Contains("#EXTM3U");

    public static bool? JsonLogin(string body)
    {
        if (body == null) return null;
        var m = LoginRe.Match(body);
        if (!m.Success) return null;
        return "true".Equals(m.Groups[1].Value, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsValidGetPhp(string body)
    {
        if (IsPlaylistBody(body)) return true;
        return JsonLogin(body) == true;
    }

    public static bool IsInvalidGetPhp(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return false;
        if (IsValidGetPhp(body)) return false;
        if (JsonLogin(body) == false) return true;
        return body.Contains("\"error\"") || body.Contains("user not found")
            || body.Contains("Invalid") || body.Contains(Invalid);
    }

    public static string ExtractJsonString(string body, string key)
    {
        if (body == null) return "";
        var rx = new Regex("\"" + Regex.Escape(key) + "\"\\s*:\\s*\"([^\"]*)\"");
        var m = rx.Match(body);
        return m.Success ? m.Groups[1].Value : "";
    }

    public static string PlayerApiDetail(int httpCode, string body)
    {
        var err = ExtractJsonString(body, "error");
        var sb = new System.Text.StringBuilder("player_api");
        if (httpCode > 0) sb.Append(" HTTP ").Append(httpCode);
        if (err.Length > 0) sb.Append(' ').Append(err);
        else if (string.IsNullOrWhiteSpace(body)) sb.Append(" sem resposta");
        return sb.ToString();
    }

    public static string GetPhpDetail(int httpCode, string body)
    {
        var msg = ExtractJsonString(body, "message");
        if (msg.Length > 0) return "get.php: " + msg;
        var err = ExtractJsonString(body, "error");
        if (err.Length > 0) return "get.php: " + err;
        if (JsonLogin(body) == false) return "get.php: login recusado";
        if (httpCode > 0) return "get.php HTTP " + httpCode;
        return "get.php: sem resposta";
    }

    public static string Decide(bool playerApiOk, bool playerApiNetwork, string getBody, bool getNetwork)
    {
        if (getBody != null)
        {
            if (IsValidGetPhp(getBody)) return M3u;
            if (IsInvalidGetPhp(getBody)) return Invalid;
            return Error;
        }
        if (getNetwork)
        {
            if (playerApiNetwork) return Network;
            return Error;
        }
        return Error;
    }
}
