namespace DalnoRex.Core
{
    public static class VersionCompare
    {
        /// <summary>
        /// Aceita "1.2.3" e "v1.2.3"; devolve false se o texto não for
        /// uma versão parseável (inclusive partes vazias ou negativas).
        /// </summary>
        public static bool TryParse(string text, out int[] parts)
        {
            parts = System.Array.Empty<int>();
            if (string.IsNullOrWhiteSpace(text))
                return false;
            string t = text.Trim();
            if (t.StartsWith("v", System.StringComparison.OrdinalIgnoreCase))
                t = t[1..];
            string[] chunks = t.Split('.');
            var nums = new int[chunks.Length];
            for (int i = 0; i < chunks.Length; i++)
            {
                string c = chunks[i].Trim();
                int di = 0;
                while (di < c.Length && char.IsDigit(c[di]))
                    di++;
                if (di == 0)
                    return false;
                if (!int.TryParse(c[..di], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out nums[i]))
                    return false;
            }
            parts = nums;
            return true;
        }

        /// <summary>
        /// Comparação numérica com zero-padding: 1.2 == 1.2.0 == 1.2.0.0.
        /// </summary>
        public static int Compare(string a, string b)
        {
            bool aOk = TryParse(a, out var pa);
            bool bOk = TryParse(b, out var pb);
            if (!aOk) pa = [0];
            if (!bOk) pb = [0];
            int n = System.Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < n; i++)
            {
                int x = i < pa.Length ? pa[i] : 0;
                int y = i < pb.Length ? pb[i] : 0;
                if (x != y)
                    return x.CompareTo(y);
            }
            return 0;
        }

        public static bool IsBelowMinimum(string currentVersion, string minimumVersion)
        {
            if (!TryParse(minimumVersion, out var minParts))
                return false;
            if (System.Linq.Enumerable.All(minParts, p => p == 0))
                return false;
            return Compare(currentVersion, minimumVersion) < 0;
        }
    }

    public static class PanelGate
    {
        public const string DefaultMaintenanceMessage =
            "A aplicação está temporariamente em manutenção. Tenta novamente dentro de alguns minutos.";

        public const string UpdateRequiredMessage =
            "Esta versão da aplicação já não é suportada. Atualiza a aplicação para continuares.";

        public static PanelBlockKind Decide(PanelConfig config, string currentVersion)
        {
            if (config.Maintenance)
                return PanelBlockKind.Maintenance;
            if (VersionCompare.IsBelowMinimum(currentVersion, config.MinWindows))
                return PanelBlockKind.UpdateRequired;
            return PanelBlockKind.None;
        }

        public static string MessageFor(PanelConfig config, PanelBlockKind kind)
        {
            switch (kind)
            {
                case PanelBlockKind.Maintenance:
                    return config.MaintenanceMessage.Length > 0
                        ? config.MaintenanceMessage
                        : DefaultMaintenanceMessage;
                case PanelBlockKind.UpdateRequired:
                    return UpdateRequiredMessage;
                default:
                    return "";
            }
        }
    }
}
