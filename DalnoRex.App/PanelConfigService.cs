using System.Net.Http;
using DalnoRex.Core;
using DalnoRex.Core.Vault;

namespace DalnoRex.App;

/// <summary>Resultado da verificação do painel: a configuração a aplicar e de onde veio.</summary>
internal sealed record PanelLoadResult(PanelConfig Config, bool FromRemote);

/// <summary>
/// Vai buscar o <c>/config</c> ao painel; o resultado guarda-se e envia-se o relatório.
/// Sem URL não tenta nada; se o painel falhar, segue o guardado na máquina e, à falta dele,
/// as predefinições.
/// </summary>
internal static class PanelConfigService
{
    /// <summary>
    /// Um cliente só, com o proxy desligado. O timeout vai por pedido (<see cref="FetchTimeout"/>).
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { UseProxy = false })
    {
        // The client never times out by itself; every request must pass a token from FetchTimeout
        // or it could hang indefinitely.
        Timeout = Timeout.InfiniteTimeSpan,
    };

    /// <summary>
    /// 4 s: estoirar depressa evita o arranque a parecer preso quando a rede está pendurada.
    /// </summary>
    private static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(4);

    /// <summary>URL do painel: a do cofre; sem ela, a variável de ambiente DALNOREX_PANEL.</summary>
    public static string? PanelBaseUrl =>
        ConfigVault.GetPanelBaseUrl() ?? Environment.GetEnvironmentVariable("DALNOREX_PANEL");

    /// <summary>Decisão a partir da URL do painel ou do cache.</summary>
    public static async Task<PanelLoadResult> LoadAsync()
    {
        // sem URL segue o guardado na máquina
        string? baseUrl = PanelBaseUrl;
        if (!string.IsNullOrWhiteSpace(baseUrl))
        {
            baseUrl = baseUrl.TrimEnd('/');
            try
            {
                using var cts = new CancellationTokenSource(FetchTimeout);
                string json = await Client.GetStringAsync(baseUrl + "/config", cts.Token);
                if (PanelConfigParser.TryParse(json, out PanelConfig remote))
                {
                    // Only JSON that parses is saved, so the cached copy read below is always one
                    // that parsed successfully when stored.
                    LocalStore.SavePanelConfig(json);
                    // Fire-and-forget: ReportAsync catches everything, so the discarded task
                    // cannot surface an unobserved exception.
                    _ = ReportAsync(baseUrl); // envia o relatório pelo URL em uso, sem bloquear o arranque
                    return new PanelLoadResult(remote, FromRemote: true);
                }
            }
            catch
            {
                // sem rede ou painel em baixo → segue o guardado na máquina
            }
        }

        // Reached on a missing URL, a network failure, a timeout or an unparseable response; a
        // corrupt cache falls through to the defaults.
        string? saved = LocalStore.LoadPanelConfig();
        if (saved is not null && PanelConfigParser.TryParse(saved, out PanelConfig cached))
            return new PanelLoadResult(cached, FromRemote: false);

        return new PanelLoadResult(PanelConfig.SafeDefaults, FromRemote: false);
    }

    private static async Task ReportAsync(string baseUrl)
    {
        try
        {
            using var cts = new CancellationTokenSource(FetchTimeout);
            using var content = new StringContent(
                PanelReport.BuildJson("windows", PanelConfig.CurrentVersion), System.Text.Encoding.UTF8, "application/json");
            // The response is disposed unread; a non-success status is ignored just like a
            // failure.
            using var resp = await Client.PostAsync(baseUrl + "/report", content, cts.Token);
        }
        catch
        {
            // silencioso: o relatório tenta na próxima vez
        }
    }
}
