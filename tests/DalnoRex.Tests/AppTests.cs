using System.Net.Http;
using DalnoRex.App;
using DalnoRex.Core;
using Xunit;
using M3u = DalnoRex.Core.M3uParser;

namespace DalnoRex.Tests;

public class AppTests
{
    public AppTests() => TestEnv.Init();

    [Fact]
    public async Task ServiceClientSignsInAgainstTheStandIn()
    {
        using var server = TestEnv.Server();
        var state = new AppState(server.BaseUrl);
        Assert.True(await state.EnsureIpAsync());
        var client = new ServiceClient(state);
        var reports = new List<int>();
        var ok = await client.LoginAsync("demo", "demo", new SyncProgress(reports), default);
        Assert.Equal("m3u", ok.Decision);
        Assert.Contains(server.BaseUrl + "/movie/demo/demo/201.mkv", ok.PlaylistText);
        Assert.Equal(100, reports.Last());

        var bad = await client.LoginAsync("demo", "errada", new SyncProgress(reports), default);
        Assert.Equal("invalid", bad.Decision);
        Assert.Equal("get.php: Invalid username or password", bad.Detail);
        Assert.Equal(DateTime.Today.AddDays(2), await client.FetchExpiryDayAsync("aviso", "aviso"));

        var closed = new ServiceClient(new AppState("http://127.0.0.1:" + TestEnv.FreePort()));
        Assert.Equal("network", (await closed.LoginAsync("demo", "demo", new SyncProgress(reports), default)).Decision);
    }

    private sealed class SyncProgress(List<int> values) : IProgress<int>
    {
        public void Report(int value) => values.Add(value);
    }

    [Fact]
    public void LocalStoreSurvivesReloadAndRejectsTampering()
    {
        LocalStore.SaveSession("ana", "segredo");
        LocalStore.SavePlaylist("#EXTM3U ç");
        LocalStore.SaveFavorites(new List<FavoriteEntry> { new() { Key = "vod:/1", Title = "Um" } });
        LocalStore.SavePositions(new() { ["u"] = new LocalStore.PositionEntry { Pos = 70_000, Len = 90_000 } });
        Assert.Equal("segredo", LocalStore.LoadSession()!.P);
        Assert.Equal("#EXTM3U ç", LocalStore.LoadPlaylist());
        Assert.Equal("Um", LocalStore.LoadFavorites().Single().Title);
        Assert.Equal(90_000, LocalStore.LoadPositions()["u"].Len);

        var file = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "DalnoRex", "session.bin");
        var bytes = File.ReadAllBytes(file);
        bytes[bytes.Length - 1] ^= 0x40;
        File.WriteAllBytes(file, bytes);
        Assert.Null(LocalStore.LoadSession());
        LocalStore.ClearSessionAndCache();
        Assert.Empty(LocalStore.LoadFavorites());
    }

    [Fact]
    public void FilmDetailResumesTogglesFavouriteAndPlays() => TestEnv.OnUi(() =>
    {
        var movie = M3u.Parse("#EXTINF:-1 group-title=\"Ação\",Rio\nhttp://h/movie/u/p/7.mp4").Single();
        LocalStore.SavePositions(new() { [movie.Url] = new LocalStore.PositionEntry { Pos = 65_000, Len = 600_000 } });
        var favs = new FavoritesStore();
        List<PlayEntry>? played = null;
        using var form = new DetailForm(new AppState("http://h"), movie, favs) { PlayHandler = (q, i) => played = i == 0 ? q : null };
        form.Show();
        TestEnv.Button(form, "★ Favorito").PerformClick();
        Assert.True(favs.IsFavorite(FavoritesStore.ForItem(movie)));
        Assert.Equal("★ Favorito ✓", TestEnv.All<Button>(form).Single(b => b.Text.StartsWith("★")).Text);
        TestEnv.Button(form, "Continuar (1:05)").PerformClick();
        Assert.Equal(movie.Url, played!.Single().Url);
        Assert.False(form.Visible);
    });

    [Fact]
    public void SeriesDetailListsEpisodesAndPlaysTheSelectedOne() => TestEnv.OnUi(() =>
    {
        var group = SeriesGrouper.Build(M3u.Parse(CoreTests.Playlist)).Single();
        int index = -1;
        List<PlayEntry>? queue = null;
        using var form = new DetailForm(new AppState("http://h"), group) { PlayHandler = (q, i) => (queue, index) = (q, i) };
        form.Show();
        var list = TestEnv.All<ListBox>(form).Single();
        Assert.Equal("S01E02 — Casa S01E02", list.Items[1]);
        list.SelectedIndex = 1;
        TestEnv.Button(form, "Ver episódio").PerformClick();
        Assert.Equal(1, index);
        Assert.Equal(new[] { "Casa S01E01", "Casa S01E02" }, queue!.Select(e => e.Title));
        Assert.DoesNotContain(TestEnv.All<Button>(form), b => b.Text.StartsWith("★"));
    });

    [Fact]
    public async Task ImageCacheServesASecondLoadFromDisk()
    {
        string url;
        using (var server = TestEnv.Server())
        {
            url = server.BaseUrl + "/logos/203.png";
            Assert.NotNull(await ImageCache.LoadAsync(url));
            Assert.Null(await ImageCache.LoadAsync(server.BaseUrl + "/logos/none.png"));
        }
        var img = await ImageCache.LoadAsync(url);
        Assert.Equal(200, img!.Width);
        Assert.Null(await ImageCache.LoadAsync(url.Replace("203", "202")));
    }

    [Fact]
    public async Task StandInRefusesWrongCredentialsAndAnswersRanges()
    {
        using var server = TestEnv.Server();
        using var http = new HttpClient();
        var get = await http.GetAsync(server.BaseUrl + "/get.php?username=demo&password=x&type=m3u_plus&output=ts");
        Assert.Equal(401, (int)get.StatusCode);
        Assert.Equal(AuthLogic.Invalid, AuthLogic.Decide(true, false, await get.Content.ReadAsStringAsync(), false));
        Assert.Equal(401, (int)(await http.GetAsync(server.BaseUrl + "/movie/demo/x/202.mp4")).StatusCode);
        var req = new HttpRequestMessage(HttpMethod.Get, server.BaseUrl + "/movie/demo/demo/202.mp4");
        req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(10, 19);
        var part = await http.SendAsync(req);
        Assert.Equal(206, (int)part.StatusCode);
        var expected = File.ReadAllBytes(Path.Combine(TestEnv.Stubs, "media", "202.mp4")).Skip(10).Take(10);
        Assert.Equal(expected, await part.Content.ReadAsByteArrayAsync());
    }
}
