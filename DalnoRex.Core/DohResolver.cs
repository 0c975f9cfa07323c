using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace DalnoRex.Core;

public sealed class DohResolver
{
    private static readonly HttpClient Http = new(new HttpClientHandler { UseProxy = false })
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    private string? _addr;
    private string? _addrHost;
    private DateTime _expiryUtc = DateTime.MinValue;

    public bool UsedFallback { get; private set; }

    public string? CachedAddress(string host)
    {
        if (_addr != null && _addrHost == host && DateTime.UtcNow < _expiryUtc) return _addr;
        return null;
    }

    public async Task<string?> ResolveAsync(string host, CancellationToken ct = default)
    {
        var c = CachedAddress(host);
        if (c != null) return c;
        return await ResolveRemoteAsync(host, ct);
    }

    public async Task<string?> RefreshAsync(string host, CancellationToken ct = default) =>
        await ResolveRemoteAsync(host, ct);

    private async Task<string?> ResolveRemoteAsync(string host, CancellationToken ct)
    {
        UsedFallback = false;
        string? found = null;
        long ttlSec = 300;

        try
        {
            var body = await Http.GetStringAsync(
                "https://dns.google/resolve?name=" + UrlBuilder.Enc(host) + "&type=A", ct);
            found = DohJson.PickA(body);
            if (found != null) ttlSec = DohJson.Ttl(body, 300);
        }
        catch { }

        if (found == null)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get,
                    "https://cloudflare-dns.com/dns-query?name=" + UrlBuilder.Enc(host) + "&type=A");
                req.Headers.Accept.ParseAdd("application/dns-json");
                using var resp = await Http.SendAsync(req, ct);
                var body = await resp.Content.ReadAsStringAsync(ct);
                found = DohJson.PickA(body);
                if (found != null) ttlSec = DohJson.Ttl(body, 300);
            }
            catch { }
        }

        if (found == null)
        {
            try
            {
                var addrs = await Dns.GetHostAddressesAsync(host, ct);
                foreach (var a in addrs)
                {
                    var s = a.ToString();
                    if (DohJson.IsV4(s)) { found = s; ttlSec = 300; UsedFallback = true; break; }
                }
            }
            catch { }
        }

        if (found == null) return null;
        if (ttlSec < 60) ttlSec = 60;
        if (ttlSec > 3600) ttlSec = 3600;
        _addr = found;
        _addrHost = host;
        _expiryUtc = DateTime.UtcNow.AddSeconds(ttlSec);
        return found;
    }

    public static string BuildIpBase(string baseUrl, string ip)
    {
        var scheme = UrlBuilder.SchemeOf(baseUrl);
        if (scheme.Length == 0) scheme = "http";
        return scheme + "://" + ip + UrlBuilder.PortSuffixOf(baseUrl);
    }
}
