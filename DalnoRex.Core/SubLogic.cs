namespace DalnoRex.Core;

/// <summary>Legendas forçadas: reconhecidas pelo nome da faixa e marcadas no menu.</summary>
public static class SubLogic
{
    /// <summary>"Português (Forçadas)" ou "English Forced" são forçadas.</summary>
    public static bool IsForcedName(string? name)
    {
        var n = TextNorm.Normalize(name ?? "");
        return n.Contains("forcad") || n.Contains("forced");
    }

    /// <summary>Acrescenta "(forçadas)" ao rótulo de uma faixa forçada que ainda não o diga.</summary>
    public static string WithForcedMark(string label, bool forced) =>
        forced && !TextNorm.Normalize(label).Contains("forcad") ? label + " (forçadas)" : label;
}
