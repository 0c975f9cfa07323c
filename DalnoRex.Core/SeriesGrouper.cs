using System.Text.RegularExpressions;

namespace DalnoRex.Core;

/// <summary>Junta os episódios da secção séries numa entrada por série.</summary>
public static class SeriesGrouper
{
    public sealed class Episode
    {
        public int Season;
        public int Number;
        public M3uParser.Item Item = new();
    }

    public sealed class Group
    {
        public string BaseName = "";
        public string GroupTitle = "";
        public string Logo = "";
        public List<Episode> Episodes = new();
    }

    private static readonly Regex EpisodeRe =
        new(@"^(.*?)[\s\-–_.|:]*\bS(\d{1,3})\s*E(\d{1,4})\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>"Nome S01E03" dá temporada 1, episódio 3 e nome base "Nome"; sem esses dados, temporada 0 e o nome inteiro.</summary>
    public static (string BaseName, int Season, int Number) ParseName(string name)
    {
        var m = EpisodeRe.Match(name ?? "");
        if (!m.Success || m.Groups[1].Value.Trim().Length == 0) return ((name ?? "").Trim(), 0, 0);
        return (m.Groups[1].Value.Trim(), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value));
    }

    /// <summary>Grupos pela ordem em que a lista os mostra; episódios por temporada, número e nome.</summary>
    public static List<Group> Build(IEnumerable<M3uParser.Item> items)
    {
        var groups = new List<Group>();
        var byKey = new Dictionary<string, Group>(StringComparer.Ordinal);
        foreach (var it in items)
        {
            if (it.Section != M3uParser.Series) continue;
            var (baseName, season, number) = ParseName(it.Name);
            var key = Favorites.KeyForSeries(it.Group, baseName);
            if (!byKey.TryGetValue(key, out var g))
            {
                g = new Group { BaseName = baseName, GroupTitle = it.Group, Logo = it.Logo };
                byKey[key] = g;
                groups.Add(g);
            }
            if (g.Logo.Length == 0) g.Logo = it.Logo;
            g.Episodes.Add(new Episode { Season = season, Number = number, Item = it });
        }
        foreach (var g in groups)
            g.Episodes = g.Episodes.OrderBy(e => e.Season).ThenBy(e => e.Number)
                .ThenBy(e => e.Item.Name, StringComparer.CurrentCulture).ToList();
        return groups;
    }
}
