using System.Globalization;
using System.Text;

namespace DalnoRex.Core;

public static class TextNorm
{
    /// <summary>Minúsculas, sem acentos e sem espaços nas pontas: "Lançamentos " dá "lancamentos".</summary>
    public static string Normalize(string s)
    {
        var d = (s ?? "").Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(d.Length);
        foreach (var c in d)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
