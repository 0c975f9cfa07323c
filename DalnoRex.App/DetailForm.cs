/*
 * Shows a fixed-size detail dialog for either one movie item or one series group: a shared layout
 * is built first, then each constructor adds its own play area. Neither path plays anything
 * itself. Both turn the chosen media into a list of PlayEntry values, pass it with a start index
 * to PlayHandler, and close the form. The movie path offers to resume when LocalStore holds a
 * saved position above ResumeBadge.MinPositionMs. A favorite toggle appears only when a
 * FavoritesStore is supplied, and a message filter registered for the form's lifetime turns the
 * remote's BACK gesture into Close.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using DalnoRex.Core;
using M3u = DalnoRex.Core.M3uParser;

namespace DalnoRex.App;

/// <summary>Página de detalhe (filme ou série).</summary>
internal sealed class DetailForm : Form
{
    private readonly AppState _state;
    private readonly M3u.Item? _movie;
    /// <summary>
    /// Only the series constructor sets this, and PlaySelectedEpisode returns early when it is
    /// null, so double-click playback does nothing on a movie form.
    /// </summary>
    private readonly SeriesGrouper.Group? _series;
    private readonly ListBox? _episodes;
    private Button? _favBtn;

    /// <summary>
    /// Receives the playlist and the index to start from; if it is still unset when a play button
    /// is clicked, the click only closes the form.
    /// </summary>
    public Action<List<PlayEntry>, int>? PlayHandler { get; set; }
    /// <summary>
    /// Assigning this after construction adds no button, because AddFavButton checks it only once,
    /// during the constructor.
    /// </summary>
    public FavoritesStore? Favorites { get; set; }

    /// <summary>Filme com botão Ver agora (mostra progresso se existir).</summary>
    public DetailForm(AppState state, M3u.Item movie, FavoritesStore? favorites = null)
    {
        _state = state;
        // Must be assigned before AddFavButton runs, since that method reads it to decide whether
        // the button exists.
        Favorites = favorites;
        _movie = movie;
        BuildCommon(movie.Name, movie.Group, movie.Logo, "Filme");

        var store = LocalStore.LoadPositions();
        // Saved positions are keyed by the stream URL; a title with no entry counts as 0 and gets
        // the plain "Ver agora" label.
        long saved = store.TryGetValue(movie.Url, out var e) ? e.Pos : 0;
        // The position must be strictly above the threshold; for example, 3725000 ms shows
        // "Continuar (1:02:05)".
        var play = Theme.GoldButton(saved > ResumeBadge.MinPositionMs ? "Continuar (" + FormatTime(saved) + ")" : "Ver agora", 200);
        play.Location = new Point(248, 356);
        play.Click += (_, _) =>
        {
            // A single-entry list, so start index 0 is the movie; Fav carries the same record the
            // favorite button toggles.
            var clips = new List<PlayEntry>
            {
                new() { Title = movie.Name, Url = movie.Url, IsLive = false,
                        Logo = movie.Logo, Fav = FavoritesStore.ForItem(movie) }
            };
            PlayHandler?.Invoke(clips, 0);
            Close();
        };
        Controls.Add(play);

        AddFavButton(() => FavoritesStore.ForItem(movie));
        AddCloseButton();
    }

    /// <summary>Série com lista de episódios e botão Ver episódio.</summary>
    public DetailForm(AppState state, SeriesGrouper.Group series, FavoritesStore? favorites = null)
    {
        _state = state;
        Favorites = favorites;
        _series = series;
        BuildCommon(series.BaseName, series.GroupTitle, series.Logo, "Série");

        var lab = Theme.Label("Episódios", 11, Theme.Gold, bold: true);
        lab.Location = new Point(248, 128);
        Controls.Add(lab);

        _episodes = new ListBox
        {
            Location = new Point(248, 156), Size = new Size(500, 190),
            BackColor = Theme.PanelAlt, ForeColor = Theme.TextMain,
            BorderStyle = BorderStyle.None, Font = Theme.UiFont(10.5f),
            IntegralHeight = false
        };
        foreach (var ep in series.Episodes)
        {
            // For example, season 1, number 3 gives "S01E03 — name"; a season of 0 or less shows
            // only the item name. Labels are added in series.Episodes order, which
            // PlaySelectedEpisode relies on to map the selected index back to an episode.
            string label = ep.Season > 0
                ? $"S{ep.Season:D2}E{ep.Number:D2} — {ep.Item.Name}" : ep.Item.Name;
            _episodes.Items.Add(label);
        }
        // Preselecting the first row gives the play button a target; an empty list stays at index
        // -1.
        if (_episodes.Items.Count > 0) _episodes.SelectedIndex = 0;
        _episodes.DoubleClick += (_, _) => PlaySelectedEpisode();
        Controls.Add(_episodes);

        var play = Theme.GoldButton("Ver episódio", 200);
        play.Location = new Point(248, 356);
        play.Click += (_, _) => PlaySelectedEpisode();
        Controls.Add(play);

        AddFavButton(() => FavoritesStore.ForSeries(series));
        AddCloseButton();
    }

    private void AddFavButton(Func<FavoriteEntry> prototype)
    {
        // The button exists only when the caller handed a FavoritesStore to the constructor.
        if (Favorites == null) return;
        _favBtn = Theme.DarkButton("★ Favorito", 130);
        _favBtn.Location = new Point(458, 357);
        _favBtn.Height = 36;
        // Refresh runs after Toggle, so the label shows the store's new state, not a flipped local
        // flag.
        _favBtn.Click += (_, _) => { Favorites.Toggle(prototype()); Refresh(); };
        Controls.Add(_favBtn);

        void Refresh()
        {
            // A fresh entry is built on each call and looked up by its Key, so any equal key
            // counts as favorited.
            bool on = Favorites.IsFavorite(prototype());
            _favBtn!.Text = on ? "★ Favorito ✓" : "★ Favorito";
            _favBtn.ForeColor = on ? Theme.Gold : Theme.TextMain;
        }
        Refresh();
    }

    private void BuildCommon(string title, string group, string logo, string kind)
    {
        Text = "DalnoRex — Detalhe";
        BackColor = Theme.Back;
        ForeColor = Theme.TextMain;
        ClientSize = new Size(780, 430);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Icon = Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);

        var pic = new PictureBox
        {
            Location = new Point(24, 24), Size = new Size(200, 300),
            SizeMode = PictureBoxSizeMode.Zoom, BackColor = Theme.PanelAlt
        };
        Controls.Add(pic);
        if (logo.Length > 0)
        {
            // The logo loads off the UI thread once the form has a handle to marshal back to; the
            // result is dropped if the box is gone.
            Load += (_, _) => Task.Run(async () =>
            {
                var img = await ImageCache.LoadAsync(logo);
                if (img != null) try
                { BeginInvoke(() => { if (!pic.IsDisposed) pic.Image = img; }); } catch { }
            });
        }

        var t = new Label
        {
            Text = title, ForeColor = Theme.TextMain, Font = Theme.TitleFont(15),
            Location = new Point(248, 24), Size = new Size(500, 56), AutoEllipsis = true
        };
        Controls.Add(t);

        var sub = Theme.Label(kind + " · " + group, 10, Theme.TextDim);
        sub.Location = new Point(248, 84);
        Controls.Add(sub);

        // The synopsis is fixed text; neither constructor supplies a description.
        var desc = Theme.Label("Sem sinopse disponível para este título.", 10, Theme.TextDim);
        desc.Location = new Point(248, 108);
        Controls.Add(desc);
    }

    private void AddCloseButton()
    {
        var close = Theme.DarkButton("Fechar", 110);
        close.Location = new Point(638, 356);
        close.Click += (_, _) => Close();
        Controls.Add(close);

        // Gesto BACK lateral do comando.
        var backFilter = new BackMessageFilter(
            this, () => BackView.Detail,
            a => { if (a == BackAction.GoBack && !IsDisposed) Close(); });
        System.Windows.Forms.Application.AddMessageFilter(backFilter);
        // The filter is application-wide, so it is removed on close to keep it from acting on a
        // form that no longer exists.
        FormClosed += (_, _) => System.Windows.Forms.Application.RemoveMessageFilter(backFilter);
    }

    private void PlaySelectedEpisode()
    {
        if (_series == null || _episodes == null) return;
        int idx = _episodes.SelectedIndex;
        // With nothing selected, playback starts from the first episode.
        if (idx < 0) idx = 0;
        // Every entry gets the series-level favorite record rather than a per-episode one.
        var fav = FavoritesStore.ForSeries(_series);
        // The whole episode list is passed along with the selected index, so the handler also
        // receives the episodes around it.
        var clips = _series.Episodes.Select(ep => new PlayEntry
        {
            Title = ep.Item.Name, Url = ep.Item.Url, IsLive = false,
            Logo = ep.Item.Logo, Fav = fav
        }).ToList();
        PlayHandler?.Invoke(clips, idx);
        Close();
    }

    public static string FormatTime(long ms)
    {
        var ts = TimeSpan.FromMilliseconds(ms);
        // Hours are not capped at 24: 93600000 ms gives "26:00:00". Below one hour, minutes are
        // unpadded, so 65000 ms gives "1:05".
        return ts.TotalHours >= 1
            ? $"{(int)ts.TotalHours}:{ts.Minutes:D2}:{ts.Seconds:D2}"
            : $"{ts.Minutes}:{ts.Seconds:D2}";
    }
}
