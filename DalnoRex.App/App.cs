using System.Windows.Forms;
using DalnoRex.Core;
using M3u = DalnoRex.Core.M3uParser;

namespace DalnoRex.App;

/// <summary>
/// Estado vivo da sessão: ligação por IP, credenciais, itens e logout.
/// </summary>
internal sealed class AppState
{
    /// <summary>
    /// Resolver caches lookups; EnsureIpAsync chooses between the cached answer and a forced
    /// refresh.
    /// </summary>
    public DohResolver Resolver { get; } = new();
    public PanelConfig Panel { get; set; } = PanelConfig.SafeDefaults;
    public string User { get; set; } = "";
    public string Pass { get; set; } = "";
    public string? IpBase { get; set; }
    public bool LogoutRequested { get; set; }
    public DateTime? ExpiryDay { get; set; }
    public List<M3u.Item> Items { get; set; } = new();

    /// <summary>
    /// The base is cleaned before the host is taken from it, so ServiceHost and later swaps see the
    /// same form of the URL.
    /// </summary>
    public AppState(string serverBase)
    {
        ServerBase = UrlBuilder.CleanBase(serverBase);
        ServiceHost = UrlBuilder.HostOf(ServerBase);
    }

    /// <summary>URL do serviço original (com o host do servidor).</summary>
    public string ServerBase { get; }

    /// <summary>Host do serviço, trocado pelo IP resolvido.</summary>
    public string ServiceHost { get; }

    /// <summary>Resolve o host real (DoH → IP). Devolve false se ficar inacessível.</summary>
    public async Task<bool> EnsureIpAsync(bool forceRefresh = false)
    {
        var ip = forceRefresh
            ? await Resolver.RefreshAsync(ServiceHost)
            : await Resolver.ResolveAsync(ServiceHost);
        // On failure IpBase is left as it was, so a previous IP keeps being used by SwapToIp.
        if (ip == null) return false;
        IpBase = DohResolver.BuildIpBase(ServerBase, ip);
        return true;
    }

    /// <summary>Reescreve uma URL do serviço para o IP resolvido.</summary>
    public string SwapToIp(string url)
        => IpBase == null ? url : UrlBuilder.SwapHost(url, ServiceHost, IpBase);

    /// <summary>
    /// Rewrites the given items in place, so it must run only once per list or after a fresh load.
    /// Empty logos are left empty rather than rewritten.
    /// </summary>
    public void PrepareItems(List<M3u.Item> items)
    {
        foreach (var it in items)
        {
            it.Url = SwapToIp(it.Url);
            if (it.Logo.Length > 0) it.Logo = SwapToIp(it.Logo);
        }
    }
}

/// <summary>
/// Filtro de mensagens que captura o gesto BACK do comando nas janelas da raiz
/// e entrega a ação decidida à vista ativa.
/// </summary>
internal sealed class BackMessageFilter : IMessageFilter
{
    /// <summary>
    /// GA_ROOT: GetAncestor returns the top-level window that owns the message target.
    /// </summary>
    private const int GaRoot = 2;
    private readonly Form _root;
    private readonly Func<BackView> _viewOf;
    private readonly Action<BackAction> _onAction;
    private readonly Func<bool>? _blocked;

    public BackMessageFilter(Form root, Func<BackView> viewOf, Action<BackAction> onAction,
                             Func<bool>? blocked = null)
    {
        _root = root;
        _viewOf = viewOf;
        _onAction = onAction;
        _blocked = blocked;
    }

    public bool PreFilterMessage(ref Message m)
    {
        // Reading Handle before it exists would create it, so uncreated or disposed roots are
        // skipped.
        if (_root.IsDisposed || !_root.IsHandleCreated) return false;
        if (_blocked?.Invoke() == true) return false;
        // Only messages aimed at this root window or its children are considered, so other open
        // forms keep their own BACK handling.
        if (GetAncestor(m.HWnd, GaRoot) != _root.Handle) return false;
        var action = BackGestures.DecideMessage(m.Msg, m.WParam.ToInt64(), m.LParam.ToInt64(),
                                                _viewOf());
        if (action == BackAction.None) return false;
        // The action runs later on the UI thread, so the filter returns without doing form work
        // inside message dispatch. If posting fails, the message is left for normal processing.
        try { _root.BeginInvoke(() => _onAction(action)); }
        catch { return false; }
        return true; // mensagem consumida
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint GetAncestor(nint hWnd, int flags);
}
