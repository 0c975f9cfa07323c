using DalnoRex.Core;
using M3u = DalnoRex.Core.M3uParser;

namespace DalnoRex.App;

/// <summary>
/// Janela principal: início (capa, dock, relógio, aviso e renovação), secções, pesquisa e player.
/// </summary>
internal sealed class MainForm : Form
{
    private const int NavHeight = 44;

    /// <summary>Linha de uma lista: o texto mostrado e o que abre.</summary>
    internal sealed record Row(string Text, Action Open)
    {
        public override string ToString() => Text;
    }

    private readonly AppState _state;
    private readonly FavoritesStore _favorites = new();
    private readonly FullscreenState _fullscreen = new();
    private readonly Panel _home, _nav, _section, _search, _playerHost;
    private readonly PictureBox _logo, _poster;
    private readonly Label _clock, _aviso, _strip, _posterTitle, _navTitle;
    private readonly Button[] _cards;
    private readonly Button _gear, _refresh;
    private readonly ListBox _categories, _rows, _results;
    private readonly TextBox _query;
    private readonly System.Windows.Forms.Timer _clockTimer;
    private PlayerSurface _player;
    private BackView _view = BackView.Home;
    private string _sectionKind = M3u.Live;
    private SurfaceMode _modeBeforeFullscreen = SurfaceMode.Large;
    private bool _settingsChanged;

    public MainForm(AppState state)
    {
        _state = state;
        Text = "DalnoRex";
        BackColor = Theme.Back;
        ForeColor = Theme.TextMain;
        ClientSize = new Size(1280, 720);
        StartPosition = FormStartPosition.CenterScreen;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        // ===== Início =====
        _home = new Panel { BackColor = Theme.Back, BackgroundImageLayout = ImageLayout.Stretch };
        _logo = new PictureBox { Image = Theme.Logo, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
        _clock = Theme.Label("", 16, Theme.TextMain, bold: true);
        _aviso = Theme.Label(state.Panel.Aviso, 10.5f, Theme.Gold);
        _aviso.Visible = state.Panel.Aviso.Length > 0;
        _strip = Theme.Label("", 10.5f, Theme.TextMain, bold: true);
        _strip.Visible = false;
        _poster = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
        _posterTitle = Theme.Label("", 12, Theme.TextMain, bold: true);
        _posterTitle.AutoSize = false;
        _posterTitle.TextAlign = ContentAlignment.MiddleCenter;
        _cards = new[] { "TV em directo", "Filmes", "Séries", "Pesquisar" }
            .Select(t => Theme.DarkButton(t, 100)).ToArray();
        _cards[0].Click += (_, _) => OpenSection(M3u.Live);
        _cards[1].Click += (_, _) => OpenSection(M3u.Vod);
        _cards[2].Click += (_, _) => OpenSection(M3u.Series);
        _cards[3].Click += (_, _) => OpenSearch();
        _gear = Theme.DarkButton("⚙", 40);
        _gear.Click += (_, _) => ShowSettings();
        _refresh = Theme.DarkButton("↻", 40);
        _refresh.Click += async (_, _) => await RefreshListAsync();
        _home.Controls.AddRange(new Control[] { _logo, _clock, _aviso, _strip, _poster, _posterTitle, _gear, _refresh });
        _home.Controls.AddRange(_cards);
        _home.Resize += (_, _) => LayoutHome();

        // ===== Barra de navegação (secções, pesquisa, player) =====
        _nav = new Panel { BackColor = Theme.Panel, Visible = false };
        var homeBtn = Theme.DarkButton("← Início", 110);
        homeBtn.Location = new Point(8, 4);
        homeBtn.Height = 36;
        homeBtn.Click += (_, _) => GoHome();
        _navTitle = Theme.Label("", 13, Theme.Gold, bold: true);
        _navTitle.Location = new Point(132, 11);
        _nav.Controls.AddRange(new Control[] { homeBtn, _navTitle });

        // ===== Secção: categorias à esquerda, conteúdos à direita =====
        _section = new Panel { BackColor = Theme.Back, Visible = false };
        _categories = MakeList();
        _categories.Dock = DockStyle.Left;
        _categories.Width = 300;
        _categories.SelectedIndexChanged += (_, _) => FillSectionRows();
        _rows = MakeList();
        _rows.Dock = DockStyle.Fill;
        _section.Controls.Add(_rows);
        _section.Controls.Add(_categories);

        // ===== Pesquisa =====
        _search = new Panel { BackColor = Theme.Back, Visible = false };
        _query = Theme.Input("");
        _query.Dock = DockStyle.Top;
        _query.TextChanged += (_, _) => FillSearchResults();
        _results = MakeList();
        _results.Dock = DockStyle.Fill;
        _search.Controls.Add(_results);
        _search.Controls.Add(_query);

        _favorites.Changed += RefreshRows;
        _playerHost = new Panel { BackColor = Color.Black, Visible = false };
        _player = CreatePlayer();

        Controls.AddRange(new Control[] { _playerHost, _nav, _section, _search, _home });
        Resize += (_, _) => LayoutViews();
        LayoutViews();

        _clockTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        _clockTimer.Tick += (_, _) => UpdateClock();
        _clockTimer.Start();
        UpdateClock();

        // Gesto BACK: das secções e da pesquisa volta ao início; em ecrã inteiro o player trata dele.
        var backFilter = new BackMessageFilter(this, () => _view,
            a => { if (a == BackAction.GoHome) GoHome(); },
            () => _player.Mode == SurfaceMode.Fullscreen);
        Application.AddMessageFilter(backFilter);
        FormClosed += (_, _) => Application.RemoveMessageFilter(backFilter);
        Disposed += (_, _) => _clockTimer.Dispose();

        Shown += async (_, _) =>
        {
            UpdateRenewalStrip(DateTime.Today);
            using (var modal = BuildRenewalModal(DateTime.Today)) modal?.ShowDialog(this);
            await LoadPosterAsync();
        };
    }

    internal BackView View => _view;
    internal PlayerSurface Player => _player;

    private ListBox MakeList()
    {
        var list = new ListBox
        {
            BackColor = Theme.Panel, ForeColor = Theme.TextMain, BorderStyle = BorderStyle.None,
            Font = Theme.UiFont(12), IntegralHeight = false
        };
        list.DoubleClick += (_, _) => (list.SelectedItem as Row)?.Open();
        list.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) (list.SelectedItem as Row)?.Open(); };
        return list;
    }

    private PlayerSurface CreatePlayer()
    {
        var p = new PlayerSurface(_state, _favorites);
        p.FullscreenToggleRequested += ToggleFullscreen;
        _playerHost.Controls.Add(p);
        return p;
    }

    // ===== Vistas =====

    private void ShowView(BackView view, string title)
    {
        _view = view;
        _navTitle.Text = title;
        _home.Visible = view == BackView.Home;
        _section.Visible = view == BackView.Section;
        _search.Visible = view == BackView.Search;
        LayoutViews();
    }

    /// <summary>Volta ao início; o que estiver a tocar continua no mini player, no canto.</summary>
    internal void GoHome()
    {
        if (_player.Mode == SurfaceMode.Large && _playerHost.Visible)
        {
            if (_player.HasCurrent) _player.SetMode(SurfaceMode.Mini);
            else _playerHost.Visible = false;
        }
        ShowView(BackView.Home, "");
        _player.ReattachVideo();
    }

    private void LayoutViews()
    {
        var w = ClientSize.Width;
        var h = ClientSize.Height;
        bool fullscreen = _player.Mode == SurfaceMode.Fullscreen;
        bool large = _playerHost.Visible && _player.Mode == SurfaceMode.Large;
        _nav.Visible = !fullscreen && (_view != BackView.Home || large);
        _nav.Bounds = new Rectangle(0, 0, w, NavHeight);
        _home.Bounds = new Rectangle(0, 0, w, h);
        _section.Bounds = _search.Bounds = new Rectangle(0, NavHeight, w, h - NavHeight);
        _playerHost.Bounds = _player.Mode switch
        {
            SurfaceMode.Fullscreen => new Rectangle(0, 0, w, h),
            SurfaceMode.Mini => new Rectangle(w - 400, 80, 384, 254),
            _ => new Rectangle(0, NavHeight, w, h - NavHeight),
        };
        _nav.BringToFront();
        _playerHost.BringToFront();
    }

    private void LayoutHome()
    {
        int w = _home.ClientSize.Width, h = _home.ClientSize.Height;
        if (w <= 0 || h <= 0) return;
        double density;
        using (var g = CreateGraphics()) density = g.DpiX / 96.0;
        bool landscape = w > h;
        int logo = HomeLayout.LogoSizePx(h, density);
        int top = HomeLayout.Dp(density, HomeLayout.HeaderTopDp);
        _logo.Bounds = new Rectangle(HomeLayout.Dp(density, 20), top, logo, logo);
        _clock.Location = new Point(w - _clock.Width - HomeLayout.Dp(density, 24), top);
        _strip.Location = new Point((w - _strip.Width) / 2, top);
        _aviso.Location = new Point((w - _aviso.Width) / 2, top + _strip.Height + 8);

        var zone = HomeLayout.ComputePosterZone(w, h, density, HomeLayout.BottomStackPx(h, density, landscape), landscape);
        var r = HomeLayout.CenteredPosterRect(w, zone);
        _poster.Visible = _posterTitle.Visible = zone.Fits;
        _poster.Bounds = new Rectangle(r.X, r.Y, r.W, r.H);
        _posterTitle.Bounds = new Rectangle(0, r.Y + r.H + 4, w, HomeLayout.Dp(density, HomeLayout.TitleReserveDp) - 8);

        var dock = HomeLayout.ComputeDock(w, h, density, landscape);
        for (int i = 0; i < _cards.Length; i++)
        {
            var c = dock.Cards[i];
            _cards[i].Bounds = new Rectangle(c.X, c.Y, c.W, c.H);
        }
        _gear.Bounds = new Rectangle(dock.Gear.X, dock.Gear.Y, dock.Gear.W, dock.Gear.H);
        _refresh.Bounds = new Rectangle(dock.Refresh.X, dock.Refresh.Y, dock.Refresh.W, dock.Refresh.H);
    }

    private void UpdateClock()
    {
        var text = DateTime.Now.ToString("t", ClockCulture.Resolve(null));
        // Só muda uma vez por minuto; só então a largura do relógio pede nova disposição.
        if (_clock.Text == text) return;
        _clock.Text = text;
        LayoutHome();
    }

    /// <summary>Capa do início: uma novidade ao acaso, com o fundo ambiente feito da mesma imagem.</summary>
    private async Task LoadPosterAsync()
    {
        var pool = NoveltyPicker.CapPool(
            NoveltyPicker.ShuffledCopy(HomePool.BuildCandidates(_state.Items, DateTime.Now.Year), new Random()),
            NoveltyPicker.PoolMax);
        foreach (var c in pool)
        {
            var img = await ImageCache.LoadAsync(HomeBackdrop.TmdbUpgrade(c.LogoUrl)!);
            if (img == null) continue;
            if (IsDisposed) return;
            _poster.Image = img;
            _posterTitle.Text = c.Title;
            int aw = HomeBackdrop.AmbientWidth(Screen.FromControl(this).Bounds.Width);
            var ambient = new Bitmap(img, aw, HomeBackdrop.AmbientHeight(aw, img.Width, img.Height));
            // Escurecido para o texto e o dock continuarem legíveis por cima.
            using (var g = Graphics.FromImage(ambient))
            using (var dim = new SolidBrush(Color.FromArgb(190, Theme.Back)))
                g.FillRectangle(dim, 0, 0, ambient.Width, ambient.Height);
            _home.BackgroundImage = ambient;
            return;
        }
    }

    /// <summary>Volta a descarregar a lista como no login.</summary>
    private async Task RefreshListAsync()
    {
        _refresh.Enabled = false;
        try
        {
            var outcome = await _state.EnsureIpAsync(false)
                ? await new ServiceClient(_state).LoginAsync(_state.User, _state.Pass, new Progress<int>(), default)
                : null;
            if (outcome?.Decision != AuthLogic.M3u)
            {
                MessageBox.Show(this, "Não foi possível atualizar a lista. Tenta outra vez.", "DalnoRex");
                return;
            }
            var items = await Task.Run(() => M3u.Parse(outcome.PlaylistText));
            _state.PrepareItems(items);
            _state.Items = items;
            LocalStore.SavePlaylist(outcome.PlaylistText!);
        }
        finally { _refresh.Enabled = true; }
    }

    // ===== Secções =====

    internal void OpenSection(string section)
    {
        _sectionKind = section;
        _categories.Items.Clear();
        _categories.Items.Add("★ Favoritos");
        foreach (var c in M3u.CategoriesFor(_state.Items, section)) _categories.Items.Add(c);
        ShowView(BackView.Section, section == M3u.Live ? "TV em directo" : section == M3u.Vod ? "Filmes" : "Séries");
        _categories.SelectedIndex = _categories.Items.Count > 1 ? 1 : 0;
        _categories.Focus();
    }

    private void FillSectionRows()
    {
        _rows.Items.Clear();
        if (_categories.SelectedIndex < 0) return;
        if (_categories.SelectedIndex == 0)
        {
            foreach (var f in _favorites.ForSection(_sectionKind))
                _rows.Items.Add(new Row("★ " + f.Title, () => OpenFavorite(f)));
            return;
        }
        var items = M3u.ItemsFor(_state.Items, _sectionKind, (string)_categories.SelectedItem);
        if (_sectionKind == M3u.Series)
            foreach (var g in SeriesGrouper.Build(items)) _rows.Items.Add(new Row(g.BaseName, () => OpenSeries(g)));
        else
        {
            var positions = LocalStore.LoadPositions();
            foreach (var it in items) _rows.Items.Add(RowFor(it, positions));
        }
    }

    private Row RowFor(M3u.Item it, Dictionary<string, LocalStore.PositionEntry> positions)
    {
        var text = it.Name;
        if (it.Section == M3u.Vod && positions.TryGetValue(it.Url, out var p))
        {
            var badge = ResumeBadge.Compute(p.Pos, p.Len);
            if (badge.Has) text += "   · " + badge.Text;
        }
        return new Row(text, () => OpenItem(it));
    }

    private void OpenItem(M3u.Item it)
    {
        if (it.Section == M3u.Vod)
        {
            using var f = new DetailForm(_state, it, _favorites) { PlayHandler = Play };
            f.ShowDialog(this);
            RefreshRows();
        }
        else if (it.Section == M3u.Series)
            OpenSeriesByKey(Favorites.KeyForSeries(it.Group, SeriesGrouper.ParseName(it.Name).BaseName));
        else
        {
            // Um canal toca com os canais da sua categoria em fila.
            var channels = M3u.ItemsFor(_state.Items, M3u.Live, it.Group);
            var queue = channels.Select(c => new PlayEntry
            {
                Title = c.Name, Url = c.Url, IsLive = true, Logo = c.Logo, Fav = FavoritesStore.ForItem(c)
            }).ToList();
            Play(queue, channels.IndexOf(it));
        }
    }

    private void OpenSeries(SeriesGrouper.Group g)
    {
        using var f = new DetailForm(_state, g, _favorites) { PlayHandler = Play };
        f.ShowDialog(this);
        RefreshRows();
    }

    /// <summary>Abre a série com esta chave de favorito, se ainda estiver na lista.</summary>
    private void OpenSeriesByKey(string key)
    {
        var g = SeriesGrouper.Build(_state.Items).FirstOrDefault(x => FavoritesStore.ForSeries(x).Key == key);
        if (g != null) OpenSeries(g);
    }

    private void OpenFavorite(FavoriteEntry fav)
    {
        if (fav.Section == M3u.Series)
        {
            OpenSeriesByKey(fav.Key);
            return;
        }
        var it = _state.Items.FirstOrDefault(x => FavoritesStore.ForItem(x).Key == fav.Key);
        if (it != null) OpenItem(it);
    }

    /// <summary>Os favoritos e as retomas mudam depois de uma página de detalhe ou do player.</summary>
    private void RefreshRows()
    {
        if (_view == BackView.Section) FillSectionRows();
        else if (_view == BackView.Search) FillSearchResults();
    }

    // ===== Pesquisa =====

    private void OpenSearch()
    {
        ShowView(BackView.Search, "Pesquisar");
        _query.Focus();
    }

    private void FillSearchResults()
    {
        _results.Items.Clear();
        var q = TextNorm.Normalize(_query.Text);
        if (q.Length == 0) return;
        var positions = LocalStore.LoadPositions();
        foreach (var it in _state.Items)
            if (it.Section != M3u.Series && TextNorm.Normalize(it.Name).Contains(q)) _results.Items.Add(RowFor(it, positions));
        foreach (var g in SeriesGrouper.Build(_state.Items))
            if (TextNorm.Normalize(g.BaseName).Contains(q)) _results.Items.Add(new Row(g.BaseName + "   · Série", () => OpenSeries(g)));
    }

    // ===== Player =====

    /// <summary>Mostra o player grande e toca a fila. Depois de mudar as definições, o player é criado de novo.</summary>
    internal void Play(List<PlayEntry> queue, int index)
    {
        if (_settingsChanged) RecreatePlayer();
        if (_player.Mode != SurfaceMode.Fullscreen) _player.SetMode(SurfaceMode.Large);
        _playerHost.Visible = true;
        LayoutViews();
        if (!_player.Play(queue, index) && !_player.HasCurrent) _playerHost.Visible = false;
        LayoutViews();
    }

    /// <summary>O player lê as definições só ao ser criado.</summary>
    private void RecreatePlayer()
    {
        _settingsChanged = false;
        _playerHost.Controls.Remove(_player);
        _player.Dispose();
        _player = CreatePlayer();
    }

    /// <summary>Entra no ecrã inteiro (guardando a janela) ou repõe a janela guardada.</summary>
    internal void ToggleFullscreen()
    {
        var screen = Screen.FromControl(this).Bounds;
        if (_fullscreen.TryEnter(Left, Top, Width, Height, (int)WindowState, (int)FormBorderStyle,
                screen.X, screen.Y, screen.Width, screen.Height, out var x, out var y, out var w, out var h))
        {
            _modeBeforeFullscreen = _player.Mode;
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            Bounds = new Rectangle(x, y, w, h);
            _player.SetMode(SurfaceMode.Fullscreen);
        }
        else if (_fullscreen.TryExit(out x, out y, out w, out h, out var windowState, out var border))
        {
            FormBorderStyle = (FormBorderStyle)border;
            Bounds = new Rectangle(x, y, w, h);
            WindowState = (FormWindowState)windowState;
            _player.SetMode(_modeBeforeFullscreen);
        }
        LayoutViews();
        // A troca de borda recria a janela; o foco volta ao player para as teclas lhe chegarem.
        _player.Focus();
        _player.ReattachVideo();
    }

    // ===== Definições =====

    private void ShowSettings()
    {
        var s = LocalStore.LoadSettings();
        using var dlg = new Form
        {
            Text = "DalnoRex — Definições", BackColor = Theme.Back, ForeColor = Theme.TextMain,
            ClientSize = new Size(380, 230), FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent
        };
        var subs = new CheckBox
        {
            Text = "Legendas automáticas", Checked = s.SubsEnabled, ForeColor = Theme.TextMain,
            Font = Theme.UiFont(11), Location = new Point(24, 24), AutoSize = true
        };
        var sizeLabel = Theme.Label("Tamanho das legendas", 10, Theme.TextDim);
        sizeLabel.Location = new Point(24, 66);
        var size = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(200, 62), Width = 150,
            BackColor = Theme.PanelAlt, ForeColor = Theme.TextMain, Font = Theme.UiFont(10)
        };
        size.Items.AddRange(new object[] { "pequeno", "médio", "grande" });
        size.SelectedIndex = Math.Clamp(s.SubSize, 0, 2);
        void Save()
        {
            s.SubsEnabled = subs.Checked;
            s.SubSize = size.SelectedIndex;
            LocalStore.SaveSettings(s);
            // Sem nada a tocar, o player é logo criado de novo; senão, no próximo vídeo.
            if (_player.HasCurrent) _settingsChanged = true;
            else RecreatePlayer();
        }
        subs.CheckedChanged += (_, _) => Save();
        size.SelectedIndexChanged += (_, _) => Save();
        var logout = Theme.DarkButton("Sair da conta", 160);
        logout.Location = new Point(24, 160);
        logout.Click += (_, _) =>
        {
            _state.LogoutRequested = true;
            dlg.Close();
        };
        var close = Theme.GoldButton("Fechar", 150);
        close.Location = new Point(200, 160);
        close.Click += (_, _) => dlg.Close();
        dlg.Controls.AddRange(new Control[] { subs, sizeLabel, size, logout, close });

        var filter = new BackMessageFilter(dlg, () => BackView.Settings,
            a => { if (a == BackAction.CloseDialog) dlg.Close(); });
        Application.AddMessageFilter(filter);
        dlg.FormClosed += (_, _) => Application.RemoveMessageFilter(filter);
        dlg.ShowDialog(this);
        // Fecha-se depois do diálogo, fora do ciclo modal dele.
        if (_state.LogoutRequested) Close();
    }

    // ===== Renovação =====

    private void UpdateRenewalStrip(DateTime today)
    {
        var st = RenewalNotice.State(_state.ExpiryDay, today);
        _strip.Visible = st != RenewalState.None;
        if (!_strip.Visible) return;
        _strip.Text = RenewalNotice.StripPhrase(st, RenewalNotice.DaysLeft(_state.ExpiryDay!.Value, today));
        _strip.ForeColor = ColorTranslator.FromHtml(RenewalNotice.AccentHex(st));
        LayoutHome();
    }

    /// <summary>O modal de renovação, ou null quando não é para mostrar hoje.</summary>
    internal Form? BuildRenewalModal(DateTime today)
    {
        var st = RenewalNotice.State(_state.ExpiryDay, today);
        if (st == RenewalState.None) return null;
        var expiry = _state.ExpiryDay!.Value;
        var key = RenewalNotice.StateKey(st, expiry);
        var marks = LocalStore.LoadRenewalMarks();
        if (!RenewalNotice.ShouldShowModal(marks.Key, marks.Day, RenewalNotice.DayKey(today), key)) return null;

        var accent = ColorTranslator.FromHtml(RenewalNotice.AccentHex(st));
        var dlg = new Form
        {
            Text = "DalnoRex", BackColor = Theme.Back, ForeColor = Theme.TextMain,
            ClientSize = new Size(440, 250), FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent
        };
        var head = Theme.Label(RenewalNotice.Headline(st, RenewalNotice.DaysLeft(expiry, today)), 16, accent, bold: true);
        head.Location = new Point(24, 22);
        var body = Theme.Label(RenewalNotice.Body(st, RenewalNotice.LongDate(expiry)), 10.5f, Theme.TextMain);
        body.AutoSize = false;
        body.Bounds = new Rectangle(24, 68, 392, 90);
        dlg.Controls.AddRange(new Control[] { head, body });

        var url = RenewalNotice.RenewUrl(PanelConfigService.PanelBaseUrl, _state.User);
        if (url != null)
        {
            var renew = Theme.GoldButton("Renovar", 180);
            renew.BackColor = accent;
            renew.Location = new Point(24, 180);
            renew.Click += (_, _) => SupportLinks.Open(url);
            dlg.Controls.Add(renew);
        }
        if (RenewalNotice.CanSnooze(st))
        {
            var later = Theme.DarkButton("Mais tarde", 180);
            later.Location = new Point(236, 180);
            later.Click += (_, _) =>
            {
                LocalStore.SaveRenewalMarks(key, RenewalNotice.DayKey(today));
                dlg.Close();
            };
            dlg.Controls.Add(later);
        }
        return dlg;
    }
}
