using System.Globalization;

namespace DalnoRex.Core;

public static class ClockCulture
{
    public static CultureInfo Resolve(string? preferred)
    {
        if (!string.IsNullOrWhiteSpace(preferred))
        {
            try { return CultureInfo.GetCultureInfo(preferred.Trim()); }
            catch { }
        }
        try { return CultureInfo.CurrentCulture; }
        catch { return CultureInfo.InvariantCulture; }
    }
}
