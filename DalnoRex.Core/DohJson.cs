namespace DalnoRex.Core;

public static class DohJson
{
    public static bool IsV4(string? s)
    {
        if (s == null) return false;
        var o = s.Split('.');
        if (o.Length != 4) return false;
        foreach (var x in o)
        {
            if (x.Length == 0 || x.Length > 3) return false;
            foreach (var c in x) if (!char.IsDigit(c)) return false;
            int v = int.Parse(x);
            if (v < 0 || v > 255) return false;
        }
        return true;
    }

    public static string? PickA(string? body)
    {
        if (body == null) return null;
        int at = 0;
        while (true)
        {
            int k = body.IndexOf("\"data\"", at, StringComparison.Ordinal);
            if (k < 0) return null;
            int col = body.IndexOf(':', k + 6);
            if (col < 0) return null;
            int q1 = body.IndexOf('"', col);
            if (q1 < 0) return null;
            int q2 = body.IndexOf('"', q1 + 1);
            if (q2 < 0) return null;
            string v = body.Substring(q1 + 1, q2 - q1 - 1);
            if (IsV4(v)) return v;
            at = q2 + 1;
        }
    }

    public static long Ttl(string? body, long def)
    {
        if (body == null) return def;
        int k = body.IndexOf("\"TTL\"", StringComparison.Ordinal);
        if (k < 0) return def;
        int col = body.IndexOf(':', k + 5);
        if (col < 0) return def;
        int i = col + 1;
        while (i < body.Length && (body[i] == ' ' || body[i] == '\t')) i++;
        int j = i;
        while (j < body.Length && char.IsDigit(body[j])) j++;
        if (j == i) return def;
        return long.TryParse(body.AsSpan(i, j - i), out long v) ? v : def;
    }
}
