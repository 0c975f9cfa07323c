using DalnoRex.Core;
using DalnoRex.Core.Vault;

namespace DalnoRex.App;

internal static class Program
{
    /// <summary>Servidor da subscrição: o do cofre; sem ele, a variável de ambiente DALNOREX_SERVER.</summary>
    public static string ServerBase =>
        ConfigVault.GetPresetServer() ?? Environment.GetEnvironmentVariable("DALNOREX_SERVER") ?? "";

    /// <summary>Painel primeiro; depois login e janela principal, de novo após "Sair da conta".</summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        var panel = PanelConfigService.LoadAsync().GetAwaiter().GetResult();
        if (PanelGate.Decide(panel.Config, PanelConfig.CurrentVersion) != PanelBlockKind.None)
        {
            using var block = new PanelBlockForm(panel.Config, PanelConfigService.LoadAsync);
            if (block.ShowDialog() != DialogResult.OK) return;
            panel = block.ReloadedResult!;
        }
        while (true)
        {
            var state = new AppState(ServerBase) { Panel = panel.Config };
            using (var login = new LoginForm(state))
                if (login.ShowDialog() != DialogResult.OK) return;
            using (var main = new MainForm(state)) Application.Run(main);
            if (!state.LogoutRequested) return;
            LocalStore.ClearSessionAndCache();
        }
    }
}
