namespace DalnoRex.Core;

public static class HomePool
{
    public sealed class Candidate
    {
        public string Title = "";
        public string LogoUrl = "";
    }

    public static List<Candidate> BuildCandidates(IReadOnlyList<M3uParser.Item>? items, int currentYear)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var outList = new List<Candidate>();
        if (items == null) return outList;

        var noveltyGroups = new HashSet<string>(StringComparer.Ordinal);
        foreach (var it in items)
        {
            if (it.Section != M3uParser.Vod && it.Section != M3uParser.Series) continue;
            if (NoveltyPicker.IsNovelty(it.Group, currentYear)) noveltyGroups.Add(it.Group);
        }

        if (noveltyGroups.Count > 0)
        {
            foreach (var it in items)
            {
                if (it.Section != M3uParser.Vod && it.Section != M3uParser.Series) continue;
                if (!noveltyGroups.Contains(it.Group)) continue;
                Add(it);
            }
        }

        if (outList.Count == 0)
        {
            foreach (var it in items)
            {
                if (it.Section == M3uParser.Vod) Add(it);
            }
        }
        return outList;

        void Add(M3uParser.Item it)
        {
            if (it.Logo.Length == 0) return;
            if (!seen.Add(it.Logo)) return;
            outList.Add(new Candidate { Title = it.Name, LogoUrl = it.Logo });
        }
    }
}
