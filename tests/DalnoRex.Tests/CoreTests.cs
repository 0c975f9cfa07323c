using System.Security.Cryptography;
using DalnoRex.Core;
using DalnoRex.Core.Vault;
using Xunit;
using M3u = DalnoRex.Core.M3uParser;

namespace DalnoRex.Tests;

public class CoreTests
{
    [Fact]
    public void SignInDecision()
    {
        Assert.Equal("m3u", AuthLogic.Decide(true, false, "#EXTM3U\n#EXTINF:-1,A\nhttp://h/live/u/p/1.ts", false));
        Assert.Equal("invalid", AuthLogic.Decide(true, false, "{\"login\":false,\"message\":\"no\"}", false));
        Assert.Equal("network", AuthLogic.Decide(false, true, null!, true));
        Assert.Equal("error", AuthLogic.Decide(true, false, null!, true));
        Assert.Equal("error", AuthLogic.Decide(true, false, "<html>oops</html>", false));
        Assert.Equal("get.php: no", AuthLogic.GetPhpDetail(401, "{\"login\":false,\"message\":\"no\"}"));
        Assert.Equal("player_api HTTP 500 sem resposta", AuthLogic.PlayerApiDetail(500, ""));
    }

    internal const string Playlist = "#EXTM3U\n" +
        "#EXTINF:-1 tvg-logo=\"http://h/l/1.png\" group-title=\"Notícias\",Canal Um\nhttp://h/live/u/p/1.ts\n" +
        "#EXTINF:-1 tvg-logo=\"http://h/l/2.png\" group-title=\"Lançamentos 2026\",Grande Lançamento\nhttp://h/movie/u/p/2.mp4\n" +
        "#EXTINF:-1 group-title=\"Ação\",Sem Capa\nhttp://h/movie/u/p/3.mp4\n" +
        "#EXTINF:-1 tvg-logo=\"http://h/l/4.png\" group-title=\"Drama\",Casa S01E02\nhttp://h/series/u/p/5.mp4\n" +
        "#EXTINF:-1 group-title=\"Drama\",Casa S01E01\nhttp://h/series/u/p/4.mp4\n" +
        "#EXTINF:-1,Avulso\nhttp://h/x/9.ts\n";

    [Fact]
    public void M3uParseAndClassify()
    {
        var items = M3u.Parse(Playlist);
        Assert.Equal(6, items.Count);
        Assert.Equal(new[] { "live", "vod", "vod", "series", "series", "live" }, items.Select(i => i.Section));
        Assert.Equal("Sem grupo", items[5].Group);
        Assert.Equal("http://h/l/2.png", items[1].Logo);
        Assert.Equal(new[] { "Lançamentos 2026", "Ação" }, M3u.CategoriesFor(items, M3u.Vod));
        Assert.Equal(new[] { "Sem Capa" }, M3u.ItemsFor(items, M3u.Vod, "Ação").Select(i => i.Name));
        Assert.Equal("series", M3u.Classify("http://h/x/1.ts", "Novelas PT"));
        Assert.Equal("vod", M3u.Classify("http://h/x/1.ts", "Filmes HD"));
    }

    [Fact]
    public void UrlsAndHostSwap()
    {
        Assert.Equal("http://h:8080/player_api.php?username=a%20b&password=p%26q",
            UrlBuilder.Api("http://h:8080/", "a b", "p&q"));
        Assert.Equal("http://h/get.php?username=u&password=p&type=m3u_plus&output=ts", UrlBuilder.GetPhp("http://h", "u", "p", "ts"));
        var ipBase = DohResolver.BuildIpBase("https://srv.example:8443/x", "192.0.2.7");
        Assert.Equal("https://192.0.2.7:8443", ipBase);
        Assert.Equal("https://192.0.2.7:8443/live/u/p/1.ts?x=1", UrlBuilder.SwapHost("https://SRV.example:8443/live/u/p/1.ts?x=1", "srv.example", ipBase));
        Assert.Equal("http://other/a", UrlBuilder.SwapHost("http://other/a", "srv.example", ipBase));
        var doh = "{\"Answer\":[{\"type\":5,\"data\":\"alias.example.\"},{\"type\":1,\"TTL\": 120,\"data\":\"192.0.2.7\"}]}";
        Assert.Equal("192.0.2.7", DohJson.PickA(doh));
        Assert.Equal(120, DohJson.Ttl(doh, 300));
        Assert.Null(DohJson.PickA("{\"Answer\":[{\"data\":\"999.1.1.1\"}]}"));
        Assert.Equal(300, DohJson.Ttl("{}", 300));
    }

    [Fact]
    public void FavouritesToggleAndKeys()
    {
        Assert.Equal(Favorites.KeyForItem("vod", "http://a:1/movie/u/p/5.mp4"), Favorites.KeyForItem("vod", "http://192.0.2.7/movie/u/p/5.mp4"));
        Assert.Equal(Favorites.KeyForSeries("Séries | Drama", "Casa"), Favorites.KeyForSeries(" séries | drama", "CASA "));
        var e = new FavoriteEntry { Key = "vod:/1", Section = "vod" };
        var (list, added) = Favorites.Toggle(new List<FavoriteEntry>(), e);
        Assert.True(added);
        Assert.Single(Favorites.ForSection(list, "vod"));
        Assert.Empty(Favorites.ForSection(list, "live"));
        (list, added) = Favorites.Toggle(list, new FavoriteEntry { Key = "vod:/1" });
        Assert.False(added);
        Assert.Empty(list);
    }

    [Fact]
    public void PanelConfigAndGate()
    {
        Assert.True(PanelConfigParser.TryParse("{\"maintenance\":true,\"guard\":\"strict\",\"min_windows\":1.5}", out var c));
        Assert.Equal(PanelBlockKind.Maintenance, PanelGate.Decide(c, PanelConfig.CurrentVersion));
        Assert.Equal(PanelGate.DefaultMaintenanceMessage, PanelGate.MessageFor(c, PanelBlockKind.Maintenance));
        Assert.Equal(PanelGuardMode.Strict, c.Guard);
        var upd = PanelConfigParser.ParseOrDefaults("{\"min_windows\":\"v2.0\"}");
        Assert.Equal(PanelBlockKind.UpdateRequired, PanelGate.Decide(upd, PanelConfig.CurrentVersion));
        Assert.Equal(PanelBlockKind.None, PanelGate.Decide(PanelConfigParser.ParseOrDefaults("{\"min_windows\":\"1.9\"}"), "1.9.0"));
        Assert.False(PanelConfigParser.TryParse("{not json", out var bad));
        Assert.Same(PanelConfig.SafeDefaults, bad);
        Assert.Equal(PanelBlockKind.None, PanelGate.Decide(bad, PanelConfig.CurrentVersion));
    }

    [Fact]
    public void RenewalRules()
    {
        var today = new DateTime(2026, 3, 10);
        Assert.Equal(RenewalState.Days, RenewalNotice.State(today.AddDays(2), today));
        Assert.Equal(RenewalState.Last, RenewalNotice.State(today, today));
        Assert.Equal(RenewalState.Expired, RenewalNotice.State(today.AddDays(-1), today));
        Assert.Equal(RenewalState.None, RenewalNotice.State(today.AddDays(4), today));
        Assert.Equal(RenewalState.None, RenewalNotice.State(null, today));
        Assert.False(RenewalNotice.CanSnooze(RenewalState.Expired));
        var key = RenewalNotice.StateKey(RenewalState.Days, today.AddDays(2));
        Assert.True(RenewalNotice.ShouldShowModal("", "", "2026-03-10", key));
        Assert.False(RenewalNotice.ShouldShowModal(key, "2026-03-10", "2026-03-10", key));
        Assert.True(RenewalNotice.ShouldShowModal(key, "2026-03-10", "2026-03-11", key));
        Assert.Equal("https://painel.example/pagar?user=jo%20%C3%A3o", RenewalNotice.RenewUrl("https://painel.example/x/y", "jo ão"));
        Assert.Null(RenewalNotice.RenewUrl("ftp://painel.example", "u"));
        Assert.Null(RenewalNotice.ParseExpiryDay("{\"user_info\":{\"exp_date\":\"0\"}}"));
    }

    [Fact]
    public void ResumeBadgeRules()
    {
        Assert.Equal("Falta 9 min", ResumeBadge.Compute(65_000, 600_000).Text);
        Assert.Equal("Falta 1 h 22 min", ResumeBadge.Compute(60_000, 4_999_000).Text);
        Assert.False(ResumeBadge.Compute(5_000, 600_000).Has);
        Assert.False(ResumeBadge.Compute(590_000, 600_000).Has);
        Assert.False(ResumeBadge.Compute(60_000, 0).Has);
    }

    [Fact]
    public void SubtitleTrackChoice()
    {
        int[] ids = { -1, 1, 2, 3 };
        Assert.Equal(3, VlcSubLogic.ChooseSpuTrackId(ids, new[] { "Disable", "English", "Português (Forçadas)", "Português" }));
        Assert.Equal(1, VlcSubLogic.ChooseSpuTrackId(ids, new[] { "Disable", "English", "Português (Forçadas)", "Español" }));
        Assert.Equal(5, VlcSubLogic.ChooseSpuTrackId(new[] { -1, 4, 5 }, new[] { "Disable", "English Forced", "pt forçadas" }));
        Assert.Equal(-1, VlcSubLogic.ChooseSpuTrackId(new[] { -1 }, new[] { "Disable" }));
        Assert.Equal("English Forced (forçadas)", SubLogic.WithForcedMark("English Forced", true));
        Assert.Equal("Português (Forçadas)", SubLogic.WithForcedMark("Português (Forçadas)", true));
        Assert.Equal("English", SubLogic.WithForcedMark("English", false));
    }

    [Fact]
    public void BackAndPlayerGestures()
    {
        Assert.Equal(BackAction.GoHome, BackGestures.DecideMessage(0x100, 0x1B, 0, BackView.Section));
        Assert.Equal(BackAction.None, BackGestures.DecideMessage(0x100, 0x1B, 0, BackView.Home));
        Assert.Equal(BackAction.CloseDialog, BackGestures.DecideMessage(0x020B, 1 << 16, 0, BackView.Settings));
        Assert.Equal(BackAction.GoBack, BackGestures.DecideMessage(0x0319, 0, 1L << 16, BackView.Detail));
        Assert.Equal(BackAction.None, BackGestures.DecideMessage(0x100, 0x41, 0, BackView.Search));
        Assert.Equal(PlayerGestureAction.ExitFullscreen, PlayerGestures.DecideMessage(0x0319, 0, 1L << 16, true));
        Assert.Equal(PlayerGestureAction.ClosePlayer, PlayerGestures.DecideMessage(0x0319, 0, 1L << 16, false));
        Assert.Equal(PlayerGestureAction.ToggleFullscreen, PlayerGestures.DecideMessage(0x100, 0x46, 0, true));
        Assert.Equal(PlayerGestureAction.None, PlayerGestures.DecideMessage(0x020B, 2 << 16, 0, true));
        Assert.False(PlayerGestures.ChromeVisible(true, 3.5));
    }

    [Fact]
    public void HomePoolAndNovelty()
    {
        var items = M3u.Parse(Playlist);
        Assert.Equal(new[] { "Grande Lançamento" }, HomePool.BuildCandidates(items, 2026).Select(c => c.Title));
        var old = HomePool.BuildCandidates(M3u.Parse(Playlist.Replace("Lançamentos 2026", "Clássicos")), 2030);
        Assert.Equal(new[] { "Grande Lançamento" }, old.Select(c => c.Title)); // the vod fallback skips items without a logo
        Assert.True(NoveltyPicker.IsNovelty("Filmes 2025", 2026));
        Assert.False(NoveltyPicker.IsNovelty("Clássicos", 2026));
        Assert.Equal(2, NoveltyPicker.CapPool(NoveltyPicker.ShuffledCopy(new[] { 1, 2, 3 }, new Random(1)), 2).Count);
        Assert.Equal("https://image.tmdb.org/t/p/w780/a.jpg", HomeBackdrop.TmdbUpgrade("https://image.tmdb.org/t/p/w185/a.jpg"));
    }

    [Fact]
    public void HomeLayoutGeometry()
    {
        var zone = HomeLayout.ComputePosterZone(1280, 720, 1.0, HomeLayout.BottomStackPx(720, 1.0, true), true);
        Assert.Equal(new RectI(505, 126, 269, 404), HomeLayout.CenteredPosterRect(1280, zone));
        var small = HomeLayout.ComputePosterZone(320, 240, 1.0, HomeLayout.BottomStackPx(240, 1.0, true), true);
        Assert.False(small.Fits);
        Assert.Equal(new RectI(0, 0, 0, 0), HomeLayout.CenteredPosterRect(320, small));
        var dock = HomeLayout.ComputeDock(1280, 720, 1.0, true);
        Assert.Equal(586, dock.DockTopPx);
        for (int i = 0; i < 3; i++) Assert.True(dock.Cards[i].X + dock.Cards[i].W < dock.Cards[i + 1].X);
        Assert.True(dock.Cards[3].X + dock.Cards[3].W <= dock.Gear.X);
        Assert.Equal(dock.DockTopPx + dock.DockHPx, dock.Refresh.Y + dock.Refresh.H);
    }

    [Fact]
    public void VaultRoundTripWithTestMaterial()
    {
        var material = Enumerable.Range(0, 96).Select(i => (byte)(i * 7)).ToArray();
        var fp = Enumerable.Range(0, 32).Select(i => (byte)(255 - i)).ToArray();
        var enc = VaultCore.Encrypt("http://painel.example:8080", fp, material);
        Assert.Equal("http://painel.example:8080", VaultCore.Decrypt(enc, fp, material));
        var raw = Convert.FromBase64String(enc);
        raw[raw.Length - 1] ^= 1;
        Assert.Throws<CryptographicException>(() => VaultCore.Decrypt(Convert.ToBase64String(raw), fp, material));
        fp[0] ^= 1;
        Assert.Throws<CryptographicException>(() => VaultCore.Decrypt(enc, fp, material));
    }

    [Fact]
    public void SeriesGrouping()
    {
        var items = M3u.Parse(Playlist + "#EXTINF:-1 group-title=\"Drama\",Casa S02E01\nhttp://h/series/u/p/6.mp4\n" +
            "#EXTINF:-1 group-title=\"Drama\",Especial de Natal\nhttp://h/series/u/p/7.mp4\n");
        var groups = SeriesGrouper.Build(items);
        Assert.Equal(new[] { "Casa", "Especial de Natal" }, groups.Select(g => g.BaseName));
        var casa = groups[0];
        Assert.Equal(new[] { (1, 1), (1, 2), (2, 1) }, casa.Episodes.Select(e => (e.Season, e.Number)));
        Assert.Equal("http://h/l/4.png", casa.Logo);
        Assert.Equal("Drama", casa.GroupTitle);
        Assert.Equal(0, groups[1].Episodes.Single().Season);
    }
}
