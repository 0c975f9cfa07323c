using System;
using System.Globalization;
using System.Text.Json;

namespace DalnoRex.Core
{
    public sealed record PanelConfig(
        string Aviso,
        PanelGuardMode Guard,
        int MinAndroid,
        string MinWindows,
        bool Maintenance,
        string MaintenanceMessage,
        long UpdatedAt)
    {
        public const string CurrentVersion = "1.9.0";

        public static PanelConfig SafeDefaults { get; } =
            new PanelConfig("", PanelGuardMode.Active, 0, "0", false, "", 0);
    }

    public static class PanelConfigParser
    {
        public static bool TryParse(string json, out PanelConfig config)
        {
            config = PanelConfig.SafeDefaults;
            if (string.IsNullOrWhiteSpace(json))
                return false;
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                    return false;
                string aviso = GetString(root, "aviso") ?? "";
                var guard = ParseGuard(GetString(root, "guard"));
                int minA = GetInt(root, "min_android");
                string minWRaw = GetVersionString(root, "min_windows") ?? "0";
                bool maintenance = GetBool(root, "maintenance");
                string maintMsg = GetString(root, "maintenance_msg") ?? "";
                long at = GetLong(root, "updated_at");
                config = new PanelConfig(
                    aviso.Trim(),
                    guard,
                    Math.Max(0, minA),
                    NormalizeVersionText(minWRaw),
                    maintenance,
                    maintMsg.Trim(),
                    at);
                return true;
            }
            catch (JsonException)
            {
                config = PanelConfig.SafeDefaults;
                return false;
            }
        }

        public static PanelConfig ParseOrDefaults(string json)
        {
            return TryParse(json, out var c) ? c : PanelConfig.SafeDefaults;
        }

        static PanelGuardMode ParseGuard(string value)
        {
            switch ((value ?? "").Trim().ToLowerInvariant())
            {
                case "off": return PanelGuardMode.Off;
                case "strict": return PanelGuardMode.Strict;
                default: return PanelGuardMode.Active;
            }
        }

        static string GetString(JsonElement root, string name)
        {
            if (!root.TryGetProperty(name, out var el))
                return null;
            if (el.ValueKind != JsonValueKind.String)
                return null;
            return el.GetString();
        }

        static bool GetBool(JsonElement root, string name)
        {
            if (!root.TryGetProperty(name, out var el))
                return false;
            return el.ValueKind == JsonValueKind.True;
        }

        static int GetInt(JsonElement root, string name)
        {
            if (!root.TryGetProperty(name, out var el))
                return 0;
            if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out int i))
                return i;
            if (el.ValueKind == JsonValueKind.String &&
                int.TryParse(el.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int j))
                return j;
            return 0;
        }

        static long GetLong(JsonElement root, string name)
        {
            if (!root.TryGetProperty(name, out var el))
                return 0;
            if (el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out long i))
                return i;
            if (el.ValueKind == JsonValueKind.String &&
                long.TryParse(el.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long j))
                return j;
            return 0;
        }

        static string GetVersionString(JsonElement root, string name)
        {
            if (!root.TryGetProperty(name, out var el))
                return null;
            return el.ValueKind switch
            {
                JsonValueKind.String => el.GetString(),
                JsonValueKind.Number => el.GetRawText(),
                _ => null
            };
        }

        internal static string NormalizeVersionText(string value)
        {
            string t = (value ?? "").Trim();
            return t.Length == 0 ? "0" : t;
        }
    }
}
