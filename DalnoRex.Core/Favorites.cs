namespace DalnoRex.Core;

public sealed class FavoriteEntry
{
    public string Key { get; set; } = "";
    public string Section { get; set; } = "";
    public string Title { get; set; } = "";
    public string Logo { get; set; } = "";
    public string Group { get; set; } = "";
    public string Url { get; set; } = "";
}

public static class Favorites
{
    public static string UrlKey(string? url)
    {
        var u = (url ?? "").Trim();
        if (u.Length == 0) return "";
        if (System.Uri.TryCreate(u, UriKind.Absolute, out var abs))
            return abs.PathAndQuery;
        return u;
    }

    public static string KeyForItem(string section, string? url) => section + ":" + UrlKey(url);

    public static string KeyForSeries(string? groupTitle, string? baseName) =>
        "series:" + TextNorm.Normalize(groupTitle ?? "") + "|" + TextNorm.Normalize(baseName ?? "");

    public static bool Contains(IReadOnlyList<FavoriteEntry> list, string key)
    {
        foreach (var e in list) if (e.Key == key) return true;
        return false;
    }

    public static bool IsFavorite(IReadOnlyList<FavoriteEntry> list, string section, string? url) =>
        Contains(list, KeyForItem(section, url));

    public static (List<FavoriteEntry> List, bool Added) Toggle(IReadOnlyList<FavoriteEntry> list, FavoriteEntry entry)
    {
        var outList = new List<FavoriteEntry>();
        bool removed = false;
        foreach (var e in list)
        {
            if (e.Key == entry.Key) { removed = true; continue; }
            outList.Add(e);
        }
        if (removed) return (outList, false);
        outList.Insert(0, entry);
        return (outList, true);
    }

    public static List<FavoriteEntry> ForSection(IReadOnlyList<FavoriteEntry> list, string section)
    {
        var outList = new List<FavoriteEntry>();
        foreach (var e in list) if (e.Section == section) outList.Add(e);
        return outList;
    }
}
