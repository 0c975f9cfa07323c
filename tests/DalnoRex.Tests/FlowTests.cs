using System.Diagnostics;
using DalnoRex.App;
using DalnoRex.Core;
using Xunit;
using M3u = DalnoRex.Core.M3uParser;

namespace DalnoRex.Tests;

/// <summary>The program's jobs through its own forms, under Xvfb, against the stand-in server.</summary>
public class FlowTests
{
    public FlowTests() => TestEnv.Init();

    private static MainForm Main(string playlist = CoreTests.Playlist, DateTime? expiry = null)
    {
        var state = new AppState("http://h") { Items = M3u.Parse(playlist), User = "ana", ExpiryDay = expiry };
        // The notice is marked as seen today, so Shown opens no modal; the renewal test builds it itself.
        LocalStore.SaveRenewalMarks(RenewalNotice.StateKey(RenewalNotice.State(expiry, DateTime.Today), expiry),
            RenewalNotice.DayKey(DateTime.Today));
        var main = new MainForm(state);
        main.Show();
        TestEnv.Pump(() => main.Visible);
        return main;
    }

    [Fact]
    public void PanelMaintenanceBlocksUntilTheConfigClears() => TestEnv.OnUi(() =>
    {
        var root = Path.Combine(Path.GetTempPath(), "panel-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "data"));
        Directory.CreateDirectory(Path.Combine(root, "media"));
        var config = Path.Combine(root, "data", "config.json");
        File.WriteAllText(config, "{\"maintenance\":true,\"maintenance_msg\":\"Voltamos já.\"}");
        using var server = TestEnv.Server(root);
        Environment.SetEnvironmentVariable("DALNOREX_PANEL", server.BaseUrl);
        try
        {
            var first = Task.Run(PanelConfigService.LoadAsync).Result;
            Assert.Equal(PanelBlockKind.Maintenance, PanelGate.Decide(first.Config, PanelConfig.CurrentVersion));
            using var block = new PanelBlockForm(first.Config, PanelConfigService.LoadAsync);
            block.Show();
            Assert.Contains(TestEnv.All<Label>(block), l => l.Text == "Voltamos já.");
            File.WriteAllText(config, "{\"maintenance\":false,\"aviso\":\"Olá\"}");
            TestEnv.Button(block, "Tentar outra vez").PerformClick();
            TestEnv.Pump(() => block.DialogResult == DialogResult.OK);
            Assert.Equal("Olá", block.ReloadedResult!.Config.Aviso);
            TestEnv.Pump(() => File.Exists(Path.Combine(root, "media", "report.log")));
        }
        finally { Environment.SetEnvironmentVariable("DALNOREX_PANEL", null); }
    });

    [Fact]
    public void SignInOpensTheCatalogueAndLogoutClearsTheSession() => TestEnv.OnUi(() =>
    {
        LocalStore.ClearSessionAndCache();
        using var server = TestEnv.Server();
        var state = new AppState(server.BaseUrl);
        using var login = new LoginForm(state);
        login.Show();
        var boxes = TestEnv.All<TextBox>(login).ToList();
        boxes[0].Text = "aviso";
        boxes[1].Text = "aviso";
        TestEnv.Button(login, "Entrar").PerformClick();
        TestEnv.Pump(() => login.DialogResult == DialogResult.OK);
        Assert.Equal(9, state.Items.Count);
        Assert.StartsWith("http://127.0.0.1:", state.Items[0].Url);
        Assert.Equal(DateTime.Today.AddDays(2), state.ExpiryDay);

        LocalStore.SaveRenewalMarks(RenewalNotice.StateKey(RenewalState.Days, state.ExpiryDay), RenewalNotice.DayKey(DateTime.Today));
        using var main = new MainForm(state);
        main.Show();
        TestEnv.Pump(() => main.Visible);
        Assert.Contains(TestEnv.All<Label>(main), l => l.Visible && l.Text == "A tua linha expira em 2 dias");
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            var dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "DalnoRex — Definições");
            if (dlg == null) return;
            timer.Stop();
            TestEnv.Button(dlg, "Sair da conta").PerformClick();
        };
        timer.Start();
        TestEnv.Button(main, "⚙").PerformClick();
        TestEnv.Pump(() => !main.Visible);
        Assert.True(state.LogoutRequested);
    });

    [Fact]
    public void SectionListsCategoriesAndResumeBadges() => TestEnv.OnUi(() =>
    {
        LocalStore.SavePositions(new() { ["http://h/movie/u/p/2.mp4"] = new LocalStore.PositionEntry { Pos = 65_000, Len = 600_000 } });
        using var main = Main();
        main.OpenSection(M3u.Vod);
        Assert.Equal(BackView.Section, main.View);
        var lists = TestEnv.All<ListBox>(main).Where(l => l.Visible).ToList();
        Assert.Equal(new object[] { "★ Favoritos", "Lançamentos 2026", "Ação" }, lists.Single(l => l.Items.Count == 3).Items.Cast<object>());
        Assert.Contains(lists.SelectMany(l => l.Items.Cast<object>()), r => r.ToString() == "Grande Lançamento   · Falta 9 min");
    });

    [Fact]
    public void SearchIgnoresAccentsAndAnEmptyQueryShowsNothing() => TestEnv.OnUi(() =>
    {
        using var main = Main();
        TestEnv.Button(main, "Pesquisar").PerformClick();
        Assert.Equal(BackView.Search, main.View);
        var query = TestEnv.All<TextBox>(main).Single();
        var results = TestEnv.All<ListBox>(main).Single(l => l.Visible);
        query.Text = "lancamento";
        Assert.Equal(new[] { "Grande Lançamento" }, results.Items.Cast<object>().Select(r => r.ToString()));
        query.Text = "casa";
        Assert.Equal(new[] { "Casa   · Série" }, results.Items.Cast<object>().Select(r => r.ToString()));
        query.Text = " ";
        Assert.Empty(results.Items);
    });

    [Fact]
    public void RenewalModalSnoozesForTheDayButNotWhenExpired() => TestEnv.OnUi(() =>
    {
        var today = DateTime.Today;
        using (var main = Main(expiry: today.AddDays(2)))
        {
            LocalStore.SaveRenewalMarks("", "");
            using var modal = main.BuildRenewalModal(today)!;
            modal.Show();
            Assert.Contains(TestEnv.All<Label>(modal), l => l.Text == "Faltam 2 dias");
            TestEnv.Button(modal, "Mais tarde").PerformClick();
            Assert.Null(main.BuildRenewalModal(today));
            Assert.NotNull(main.BuildRenewalModal(today.AddDays(1)));
        }
        using (var main = Main(expiry: today.AddDays(-1)))
        {
            LocalStore.SaveRenewalMarks("", "");
            using var modal = main.BuildRenewalModal(today)!;
            modal.Show();
            Assert.DoesNotContain(TestEnv.All<Button>(modal), b => b.Text == "Mais tarde");
            Assert.NotNull(main.BuildRenewalModal(today));
        }
    });

    [Fact]
    public void RenovarOpensTheRenewalPageForThisUser() => TestEnv.OnUi(() =>
    {
        var dir = Path.Combine(Path.GetTempPath(), "browser-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var script = Path.Combine(dir, "browser.sh");
        var opened = Path.Combine(dir, "opened.txt");
        File.WriteAllText(script, "#!/bin/sh\necho \"$1\" >> \"" + opened + "\"\n");
        Process.Start("chmod", "+x " + script)!.WaitForExit();
        Environment.SetEnvironmentVariable("BROWSER", script);
        Environment.SetEnvironmentVariable("DALNOREX_PANEL", "http://painel.test/app");
        try
        {
            using var main = Main(expiry: DateTime.Today.AddDays(2));
            LocalStore.SaveRenewalMarks("", "");
            using var modal = main.BuildRenewalModal(DateTime.Today)!;
            modal.Show();
            TestEnv.Button(modal, "Renovar").PerformClick();
            TestEnv.Pump(() => File.Exists(opened));
            Assert.Equal("http://painel.test/pagar?user=ana\n", File.ReadAllText(opened));
        }
        finally
        {
            Environment.SetEnvironmentVariable("BROWSER", null);
            Environment.SetEnvironmentVariable("DALNOREX_PANEL", null);
        }
    });

    [Fact]
    public void FullscreenEntersAndRestoresTheWindow() => TestEnv.OnUi(() =>
    {
        using var main = Main();
        main.Bounds = new Rectangle(30, 40, 900, 600);
        var before = main.Bounds;
        main.ToggleFullscreen();
        TestEnv.Pump(() => main.Bounds == Screen.FromControl(main).Bounds);
        Assert.Equal(FormBorderStyle.None, main.FormBorderStyle);
        Assert.Equal(SurfaceMode.Fullscreen, main.Player.Mode);
        main.ToggleFullscreen();
        TestEnv.Pump(() => main.Bounds == before);
        Assert.Equal(FormBorderStyle.Sizable, main.FormBorderStyle);
        Assert.Equal(SurfaceMode.Large, main.Player.Mode);
    });

    [Fact]
    public void EscapeFromASectionGoesHome() => TestEnv.OnUi(() =>
    {
        using var main = Main();
        main.Location = new Point(0, 0);
        main.OpenSection(M3u.Live);
        TestEnv.Pump(() => main.ContainsFocus);
        var at = main.PointToScreen(new Point(400, 300));
        Process.Start("xdotool", $"mousemove {at.X} {at.Y} key Escape")!.WaitForExit();
        TestEnv.Pump(() => main.View == BackView.Home);
    });
}
