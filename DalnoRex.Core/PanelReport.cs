using System.Collections.Generic;
using System.Text.Json;

namespace DalnoRex.Core
{
    public static class PanelReport
    {
        public static string BuildJson(string platform, string version)
        {
            var obj = new Dictionary<string, string>
            {
                ["platform"] = platform ?? "",
                ["version"] = version ?? ""
            };
            return JsonSerializer.Serialize(obj);
        }
    }
}
