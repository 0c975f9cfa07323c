using System.IO;

namespace DalnoRex.Core;

public static class M3uParser
{
    public const string Live = "live";
    public const string Vod = "vod";
    public const string Series = "series";

    public sealed class Item
    {
        public string Name = "";
        public string Logo = "";
        public string Group = "";
        public string Url = "";
        public string Section = Live;
    }

    public static List<Item> Parse(string? text)
    {
        if (text == null) return new List<Item>();
        return Parse(new StringReader(text));
    }

    public static List<Item> Parse(TextReader reader)
    {
        var list = new List<Item>();
        string? name = null;
        string logo = "";
        string group = "";
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            string s = line.Trim();
            if (s.StartsWith("#EXTINF", StringComparison.Ordinal))
            {
                int comma = s.LastIndexOf(',');
                name = comma >= 0 ? s[(comma + 1)..].Trim() : "Sem nome";
                if (name.Length == 0) name = "Sem nome";
                logo = ExtractAttr(s, "tvg-logo");
                group = ExtractAttr(s, "group-title");
            }
            else if (s.Length > 0 && !s.StartsWith("#") && name != null)
            {
                var item = new Item
                {
                    Name = name,
                    Logo = logo,
                    Group = group.Length == 0 ? "Sem grupo" : group,
                    Url = s
                };
                item.Section = Classify(s, item.Group);
                list.Add(item);
                name = null;
                logo = "";
                group = "";
            }
        }
        return list;
    }

    public static string Classify(string? url, string? group)
    {
        string u = (url ?? "").ToLowerInvariant();
        if (u.Contains("/movie/")) return Vod;
        if (u.Contains("/series/")) return Series;
        if (u.Contains("/live/")) return Live;
        string g = (group ?? "").ToLowerInvariant();
        if (ContainsAny(g, "serie", "série", "novela")) return Series;
        if (ContainsAny(g, "filme", "movie", Vod, "cinema")) return Vod;
        return Live;
    }

    private static bool ContainsAny(string hay, params string[] needles)
    {
        foreach (var n in needles) if (hay.Contains(n)) return true;
        return false;
    }

    public static List<string> CategoriesFor(List<Item> items, string section)
    {
        var seen = new Dictionary<string, bool>(StringComparer.Ordinal);
        var outList = new List<string>();
        foreach (var it in items)
        {
            if (section == it.Section && !seen.ContainsKey(it.Group))
            {
                seen[it.Group] = true;
                outList.Add(it.Group);
            }
        }
        return outList;
    }

    public static List<Item> ItemsFor(List<Item> items, string section, string? group)
    {
        var outList = new List<Item>();
        foreach (var it in items)
        {
            if (section != it.Section) continue;
            if (group != null && group != it.Group) continue;
            outList.Add(it);
        }
        return outList;
    }

    public static string ExtractAttr(string line, string attr)
    {
        string key = attr + "=\"";
        int i = line.IndexOf(key, StringComparison.Ordinal);
        if (i < 0) return "";
        int j = line.IndexOf('"', i + key.Length);
        return j < 0 ? "" : line.Substring(i + key.Length, j - (i + key.Length));
    }
}
