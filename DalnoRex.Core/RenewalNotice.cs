using System;
using System.Globalization;
using System.Text.Json;

namespace DalnoRex.Core
{
    public static class RenewalNotice
    {
        /// <summary>Janela (dias) em que a renovação começa a avisar.</summary>
        public const int WindowDays = 3;

        public const string YellowHex = "#F2B234";
        public const string OrangeHex = "#F07D1A";
        public const string RedHex = "#E5484D";

        /// <summary>
        /// Lê user_info.exp_date do player_api.php (hora de parede no fuso do
        /// aparelho) e devolve a DATA de
        /// expiração. Sentinelas e valores fora de 2000–2100 voltam a null.
        /// </summary>
        public static DateTime? ParseExpiryDay(string playerApiJson)
        {
            if (string.IsNullOrWhiteSpace(playerApiJson))
                return null;
            try
            {
                using var doc = JsonDocument.Parse(playerApiJson);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                    return null;
                if (!root.TryGetProperty("user_info", out var ui)
                    || ui.ValueKind != JsonValueKind.Object)
                    return null;
                if (!ui.TryGetProperty("exp_date", out var ex))
                    return null;
                long secs;
                switch (ex.ValueKind)
                {
                    case JsonValueKind.String:
                        if (!long.TryParse((ex.GetString() ?? "").Trim(),
                                NumberStyles.Integer, CultureInfo.InvariantCulture, out secs))
                            return null;
                        break;
                    case JsonValueKind.Number:
                        if (!ex.TryGetInt64(out secs))
                            return null;
                        break;
                    default:
                        return null;
                }
                if (secs <= 0)
                    return null;
                // 2000–2100: rejeita sentinelas, "0" e valores absurdos.
                if (secs < 946684800L || secs > 4102444800L)
                    return null;
                return DateTimeOffset.FromUnixTimeSeconds(secs).LocalDateTime.Date;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Dias de calendário até à expiração (negativo = expirado).</summary>
        public static int DaysLeft(DateTime expiryDay, DateTime today)
        {
            return (expiryDay.Date - today.Date).Days;
        }

        public static RenewalState StateForDays(int? days)
        {
            if (days == null)
                return RenewalState.None;
            if (days < 0)
                return RenewalState.Expired;
            if (days <= 1)
                return RenewalState.Last;
            if (days <= WindowDays)
                return RenewalState.Days;
            return RenewalState.None;
        }

        public static RenewalState State(DateTime? expiryDay, DateTime today)
        {
            if (expiryDay == null)
                return RenewalState.None;
            return StateForDays(DaysLeft(expiryDay.Value, today));
        }

        /// <summary>Só os estados de aviso (não expirado) podem ser adiados.</summary>
        public static bool CanSnooze(RenewalState state)
        {
            return state == RenewalState.Days || state == RenewalState.Last;
        }

        /// <summary>
        /// Cor do acento para cada estado.
        /// </summary>
        public static string AccentHex(RenewalState state)
        {
            switch (state)
            {
                case RenewalState.Days:
                    return YellowHex;
                case RenewalState.Last:
                    return OrangeHex;
                case RenewalState.Expired:
                    return RedHex;
                default:
                    return "";
            }
        }

        public static string DayKey(DateTime day)
        {
            return day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>Estado + dia de expiração: o modal reaparece se qualquer mudar.</summary>
        public static string StateKey(RenewalState state, DateTime? expiryDay)
        {
            string d = expiryDay == null ? "sem-data" : DayKey(expiryDay.Value);
            return ((int)state) + "|" + d;
        }

        public static bool ShouldShowModal(string lastKey, string lastDay,
            string todayKey, string key)
        {
            if (string.IsNullOrEmpty(key))
                return false;
            if (key != (lastKey ?? ""))
                return true;
            return todayKey != (lastDay ?? "");
        }

        /// <summary>Título do modal.</summary>
        public static string Headline(RenewalState state, int days)
        {
            switch (state)
            {
                case RenewalState.Days:
                    return $"Faltam {days} dias";
                case RenewalState.Last:
                    return days == 0 ? "Expira hoje" : "Falta 1 dia";
                case RenewalState.Expired:
                    return "A tua linha expirou";
                default:
                    return "";
            }
        }

        public static string Body(RenewalState state, string longDate)
        {
            switch (state)
            {
                case RenewalState.Days:
                    return $"A tua linha termina a {longDate}. Renova já para continuares a ver sem interrupções.";
                case RenewalState.Last:
                    return $"A tua linha termina a {longDate}. Renova já para continuares a ver sem interrupções.";
                case RenewalState.Expired:
                    return $"A tua linha terminou a {longDate}. Renova agora para voltares a ver.";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Frase de uma linha para a faixa discreta.
        /// </summary>
        public static string StripPhrase(RenewalState state, int days)
        {
            switch (state)
            {
                case RenewalState.Days:
                    return $"A tua linha expira em {days} dias";
                case RenewalState.Last:
                    return days == 0 ? "A tua linha expira hoje" : "A tua linha expira amanhã";
                case RenewalState.Expired:
                    return "A tua linha expirou";
                default:
                    return "";
            }
        }

        public static string LongDate(DateTime day)
        {
            try
            {
                var ci = ClockCulture.Resolve("pt-PT");
                return day.ToString("d 'de' MMMM 'de' yyyy", ci);
            }
            catch
            {
                return day.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// URL de renovação: origem do painel + /pagar?user=&lt;utilizador&gt;,
        /// com o utilizador percent-encoded. Null se a base não for
        /// http(s) válida.
        /// </summary>
        public static string RenewUrl(string panelBaseUrl, string username)
        {
            if (string.IsNullOrWhiteSpace(panelBaseUrl))
                return null;
            if (!Uri.TryCreate(panelBaseUrl.Trim(), UriKind.Absolute, out var b))
                return null;
            if (b.Scheme != Uri.UriSchemeHttps && b.Scheme != Uri.UriSchemeHttp)
                return null;
            string origin = b.GetLeftPart(UriPartial.Authority);
            return origin + "/pagar?user=" + Uri.EscapeDataString(username ?? "");
        }
    }
}
