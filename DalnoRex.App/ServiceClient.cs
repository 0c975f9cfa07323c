using System.Net.Http;
using System.Text;
using DalnoRex.Core;

namespace DalnoRex.App;

/// <summary>Resultado do login: a decisão do AuthLogic, a lista (se entrou) e o detalhe técnico.</summary>
internal sealed record LoginOutcome(string Decision, string? PlaylistText, string Detail);

/// <summary>Fala com o servidor da subscrição (player_api.php e get.php), sempre pelo IP resolvido.</summary>
internal sealed class ServiceClient
{
    private static readonly HttpClient Http = new(new HttpClientHandler { UseProxy = false })
    {
        Timeout = TimeSpan.FromSeconds(60)
    };

    private readonly AppState _state;

    public ServiceClient(AppState state) => _state = state;

    public async Task<LoginOutcome> LoginAsync(string user, string pass, IProgress<int> progress, CancellationToken ct)
    {
        var api = await FetchAsync(UrlBuilder.Api(_state.ServerBase, user, pass), null, ct);
        var get = await FetchAsync(UrlBuilder.GetPhp(_state.ServerBase, user, pass), progress, ct);
        var decision = AuthLogic.Decide(api.Code is >= 200 and < 300, api.Body == null, get.Body, get.Body == null);
        if (decision == AuthLogic.M3u) return new LoginOutcome(decision, get.Body, "");
        var detail = get.Body != null ? AuthLogic.GetPhpDetail(get.Code, get.Body)
                                      : AuthLogic.PlayerApiDetail(api.Code, api.Body ?? "");
        return new LoginOutcome(decision, null, detail);
    }

    /// <summary>Dia de expiração lido do player_api.php; null se falhar.</summary>
    public async Task<DateTime?> FetchExpiryDayAsync(string user, string pass)
    {
        var api = await FetchAsync(UrlBuilder.Api(_state.ServerBase, user, pass), null, default);
        return api.Body == null ? null : RenewalNotice.ParseExpiryDay(api.Body);
    }

    /// <summary>
    /// Lê o corpo qualquer que seja o código HTTP (uma recusa vem em JSON). Body null = falha de rede
    /// (ligação caída ou timeout). O progresso vai de 0 a 100 com tamanho conhecido, negativo sem ele.
    /// </summary>
    private async Task<(int Code, string? Body)> FetchAsync(string url, IProgress<int>? progress, CancellationToken ct)
    {
        try
        {
            using var resp = await Http.GetAsync(_state.SwapToIp(url), HttpCompletionOption.ResponseHeadersRead, ct);
            long total = resp.Content.Headers.ContentLength ?? -1;
            progress?.Report(total > 0 ? 0 : -1);
            using var stream = await resp.Content.ReadAsStreamAsync();
            var body = new MemoryStream();
            var buf = new byte[64 * 1024];
            int n;
            while ((n = await stream.ReadAsync(buf, 0, buf.Length, ct)) > 0)
            {
                body.Write(buf, 0, n);
                if (total > 0) progress?.Report((int)(body.Length * 100 / total));
            }
            return ((int)resp.StatusCode, Encoding.UTF8.GetString(body.ToArray()));
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return (0, null);
        }
    }
}
