using System.Text.RegularExpressions;

namespace DalnoRex.Core;

/// <summary>Subtitle track helpers for libVLC's parallel id/name arrays, where negative ids (such as the -1 "Desativado" row) are not real tracks.</summary>
public static class VlcSubLogic
{
    /// <summary>True when the normalized name mentions Portuguese ("portug", or a "pt"/"por" token).</summary>
    public static bool IsPtName(string? name)
    {
        if (name == null) return false;
        var n = TextNorm.Normalize(name);
        if (n.Contains("portug")) return true;
        var toks = Regex.Split(n, "[^a-z0-9]+");
        foreach (var tok in toks) if (tok == "pt" || tok == "por") return true;
        return false;
    }

    public static int CountRealTracks(int[]? ids)
    {
        int n = 0;
        if (ids != null) foreach (var v in ids) if (v >= 0) n++;
        return n;
    }

    /// <summary>Forced-subtitle detection by track name.</summary>
    public static bool IsForcedName(string? name) => SubLogic.IsForcedName(name);

    /// <summary>Picks the subtitle track: a non-forced Português track, else the first non-forced track, else a forced Português track, else the first forced track; -1 when there is no real track.</summary>
    public static int ChooseSpuTrackId(int[]? ids, string?[]? names, bool[]? forced = null)
    {
        if (ids == null || ids.Length == 0) return -1;
        int fallbackReal = -1;
        int fallbackForced = -1;
        int firstPortugueseForced = -1;
        for (int i = 0; i < ids.Length; i++)
        {
            if (ids[i] < 0) continue;
            var name = names != null && i < names.Length ? names[i] : null;
            bool isForced = (forced != null && i < forced.Length && forced[i]) || SubLogic.IsForcedName(name);
            if (!isForced)
            {
                if (fallbackReal < 0) fallbackReal = ids[i];
                if (IsPtName(name)) return ids[i];        // prefer Português over generic real subtitles
            }
            else
            {
                if (fallbackForced < 0) fallbackForced = ids[i];
                if (firstPortugueseForced < 0 && IsPtName(name)) firstPortugueseForced = ids[i];
            }
        }
        if (fallbackReal >= 0) return fallbackReal;   // a non-forced subtitle track wins over forced Português
        if (firstPortugueseForced >= 0) return firstPortugueseForced;
        return fallbackForced;
    }

    /// <summary>Track label shown in the picker: libVLC's name if present, else "Faixa N" where N counts the real tracks up to this index.</summary>
    public static string TrackLabel(int[]? ids, string?[]? names, int index)
    {
        var name = names != null && index >= 0 && index < names.Length ? names[index] : null;
        if (!string.IsNullOrWhiteSpace(name)) return name!.Trim();
        int realCount = 0;
        if (ids != null)
            for (int i = 0; i <= index && i < ids.Length; i++) if (ids[i] >= 0) realCount++;
        return "Faixa " + Math.Max(1, realCount);
    }

    /// <summary>Index of <paramref name="id"/> in <paramref name="ids"/>, or -1.</summary>
    public static int IndexOfId(int[]? ids, int id)
    {
        if (ids == null) return -1;
        for (int i = 0; i < ids.Length; i++) if (ids[i] == id) return i;
        return -1;
    }
}
