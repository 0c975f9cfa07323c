using System;

namespace DalnoRex.Core
{
    public static class ResumeBadge
    {
        /// <summary>Sem badge nos primeiros segundos.</summary>
        public const long MinPositionMs = 5_000;

        /// <summary>Margem final em que o conteúdo "quase termina".</summary>
        public const long EndMarginMs = 15_000;

        public readonly record struct Badge(bool Has, double Fraction, string Text);

        public static Badge Compute(long positionMs, long lengthMs)
        {
            if (lengthMs <= 0 || positionMs <= MinPositionMs)
                return new Badge(false, 0, "");
            long remaining = lengthMs - positionMs;
            if (remaining <= EndMarginMs)
                return new Badge(false, 0, "");
            double fraction = Math.Clamp(positionMs / (double)lengthMs, 0.0, 1.0);
            return new Badge(true, fraction, FormatRemaining(remaining));
        }

        /// <summary>
        /// "Falta 1 h 12 min" / "Falta 45 min". Arredonda ao minuto e nunca
        /// mostra "Falta 0 min" — o mínimo é 1 min.
        /// </summary>
        public static string FormatRemaining(long remainingMs)
        {
            long minutes = (long)Math.Round(remainingMs / 60000.0);
            if (minutes < 1)
                minutes = 1;
            long h = minutes / 60;
            long m = minutes % 60;
            if (h <= 0)
                return $"Falta {minutes} min";
            return $"Falta {h} h {m} min";
        }
    }
}
