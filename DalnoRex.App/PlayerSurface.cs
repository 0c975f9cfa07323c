/*
 * A WinForms control that plays a queue of PlayEntry items through LibVLC and builds its whole
 * layout in code: header, fullscreen title, transport controls, action bar, compact bar and an
 * error overlay. Play, Step and OnEndReached move the queue index, and PlayCurrent builds a fresh
 * Media for each entry; player events arrive on LibVLC threads and are marshaled back to the UI
 * thread with BeginInvoke. Playback positions are loaded once into a dictionary keyed by URL,
 * updated while playing, written back periodically, at the end of an entry and on dispose, and
 * used to resume. Three timers drive progress and saving, automatic subtitle selection and the
 * fullscreen cursor hiding. The host switches modes through SetMode, and an application-wide
 * message filter catches double clicks and keys over the native video window.
 */
using LibVLCSharp.Shared;
using LibVLCSharp.Shared.Structures;
using LibVLCSharp.WinForms;
using DalnoRex.Core;
using Timer = System.Windows.Forms.Timer;

namespace DalnoRex.App;

/// <summary>
/// Superfície do player VLC.
/// </summary>
internal sealed class PlayerSurface : UserControl
{
    private readonly AppState _state;
    private readonly FavoritesStore _favorites;
    /// <summary>
    /// Read once at construction; PlayCurrent and TryApplyAutoSubs keep reading this same object
    /// for the subtitle size and the subtitles-enabled switch.
    /// </summary>
    private readonly LocalStore.SettingsData _settings;
    /// <summary>
    /// Keyed by PlayEntry.Url, holding the last position and known length in milliseconds; it is
    /// changed in memory and only persisted by TickSaveAndProgress, OnEndReached and Dispose.
    /// </summary>
    private Dictionary<string, LocalStore.PositionEntry> _positions;
    /// <summary>
    /// Index-aligned with the items of _rateCombo, so combo index 3 maps to 1.5f.
    /// </summary>
    private static readonly float[] Rates = { 0.5f, 1f, 1.25f, 1.5f, 2f };

    private LibVLC _libVlc;
    private MediaPlayer _player;
    /// <summary>
    /// Latched on the first engine failure so that later Play calls fail at once instead of
    /// retrying engine creation.
    /// </summary>
    private bool _engineFailed;

    private readonly VideoView _videoView;
    private readonly Panel _center;
    private readonly Panel _header;
    private readonly PictureBox _tile;
    private readonly Label _headerTitle;
    private readonly Label _badge;
    private readonly Button _favHeadBtn;
    private readonly Panel _fsTitle;
    private readonly Label _fsTitleLabel;
    private readonly Panel _controls;
    private readonly TrackBar _seek;
    private readonly TrackBar _volume;
    private readonly Label _timeLabel;
    private readonly Button _playPauseBtn;
    private readonly Panel _actionBar;
    private readonly ComboBox _rateCombo;
    private readonly Button _favBtn;
    private readonly Label _note;
    private readonly Panel _miniBar;
    private readonly Button _miniPlayBtn;
    private readonly Label _miniTime;
    private readonly Panel _errorPanel;
    private readonly Label _errorLabel;
    private readonly Timer _tick;
    private readonly Timer _subsTimer;
    private readonly Timer _cursorTimer;
    private SurfaceMode _mode = SurfaceMode.Large;

    /// <summary>
    /// Kept inside the queue bounds by the clamp in Play and the bound checks in Step and
    /// OnEndReached.
    /// </summary>
    private int _index;
    private List<PlayEntry> _queue = new();
    private Media _media;
    private bool _dragging;
    /// <summary>
    /// Per-entry flags reset by PlayCurrent: one stops TryResume from seeking again after a pause
    /// and play, the other stops SavePosition from storing a position for an entry that ran to its
    /// end.
    /// </summary>
    private bool _resumedForEntry;
    private bool _finishedEntry;
    /// <summary>true depois de o utilizador escolher uma faixa de legenda neste vídeo (ou desligar).</summary>
    private bool _subsUserTouched;
    /// <summary>
    /// MinValue means no subtitle window has started, so TryApplyAutoSubs does nothing until
    /// PlayCurrent, Playing or ESAdded sets it.
    /// </summary>
    private DateTime _subsWindowStartUtc = DateTime.MinValue;
    /// <summary>
    /// Counts only ticks of non-live playback, so every fifth one persists positions.
    /// </summary>
    private int _saveCounter;
    /// <summary>
    /// Bumped for every logo request so that a late image for an earlier entry can be recognised
    /// and dropped.
    /// </summary>
    private int _tileGen;
    private float _rate = 1f;
    private Point _lastCursorPos;
    private DateTime _lastCursorMoveUtc = DateTime.UtcNow;
    /// <summary>
    /// Mirrors whether this control called Cursor.Hide, so Hide and Show stay paired, since those
    /// calls nest.
    /// </summary>
    private bool _cursorHidden;
    /// <summary>
    /// Whether the fullscreen title and controls should show; it only takes effect in Fullscreen
    /// mode.
    /// </summary>
    private bool _chromeVisible = true;
    /// <summary>
    /// Makes the cleanup in Dispose run once even if Dispose is called again.
    /// </summary>
    private bool _shutdown;
    private SurfaceMessageFilter _filter;

    public event Action CurrentChanged;
    /// <summary>Pedido para alternar o ecrã inteiro — o formulário principal trata da troca.</summary>
    public event Action FullscreenToggleRequested;

    public PlayerSurface(AppState state, FavoritesStore favorites)
    {
        _state = state;
        _favorites = favorites;
        _settings = LocalStore.LoadSettings();
        _positions = LocalStore.LoadPositions();

        BackColor = Color.Black;
        Dock = DockStyle.Fill;

        // ===== Área de vídeo =====
        _center = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black };
        // The video view fills _center and the compact bar is added after it, so the bar docks at
        // the bottom first and the video takes the rest.
        _videoView = new VideoView { Dock = DockStyle.Fill, BackColor = Color.Black };
        _videoView.DoubleClick += (_, _) => ToggleFullscreen();
        _center.Controls.Add(_videoView);

        // Modo compacto.
        _miniBar = new Panel { Dock = DockStyle.Bottom, Height = 36, BackColor = Theme.Panel, Visible = false };
        _miniPlayBtn = Theme.DarkButton("❚❚", 44);
        _miniPlayBtn.Location = new Point(6, 4);
        _miniPlayBtn.Height = 28;
        _miniPlayBtn.Click += (_, _) => TogglePlayPause();
        _miniBar.Controls.Add(_miniPlayBtn);
        _miniTime = Theme.Label("0:00", 9f, Theme.TextDim);
        _miniTime.Location = new Point(58, 10);
        _miniBar.Controls.Add(_miniTime);
        var miniFs = Theme.DarkButton("⛶", 44);
        miniFs.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        miniFs.Location = new Point(280, 4);
        miniFs.Height = 28;
        miniFs.Click += (_, _) => ToggleFullscreen();
        _miniBar.Controls.Add(miniFs);
        // Keeps the compact fullscreen button 50 px from the right edge as the bar resizes.
        _miniBar.Resize += (_, _) => miniFs.Location = new Point(_miniBar.Width - 50, 4);
        _center.Controls.Add(_miniBar);

        // Erro de reprodução.
        _errorPanel = new Panel { Size = new Size(460, 130), BackColor = Theme.Panel, Visible = false };
        _errorLabel = Theme.Label("Não foi possível reproduzir este conteúdo.", 10.5f, Theme.Error);
        _errorLabel.Location = new Point(20, 18);
        _errorLabel.AutoSize = false;
        _errorLabel.Size = new Size(420, 40);
        _errorPanel.Controls.Add(_errorLabel);
        var retryBtn = Theme.GoldButton("Tentar outra vez", 170);
        retryBtn.Location = new Point(20, 68);
        // Retry hides the overlay and rebuilds the media for the current entry.
        retryBtn.Click += (_, _) => { _errorPanel.Visible = false; PlayCurrent(); };
        _errorPanel.Controls.Add(retryBtn);
        var errorFsBtn = Theme.DarkButton("Ecrã inteiro", 130);
        errorFsBtn.Location = new Point(204, 68);
        errorFsBtn.Click += (_, _) => ToggleFullscreen();
        _errorPanel.Controls.Add(errorFsBtn);
        _center.Controls.Add(_errorPanel);
        _errorPanel.BringToFront();
        _center.Resize += (_, _) => CenterErrorPanel();
        // Added first, _center sits at the front of the z-order and is docked last, so it fills
        // whatever the header and the bottom bars added after it leave free.
        Controls.Add(_center);

        // ===== Cabeçalho grande =====
        _header = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Theme.Back };
        _tile = new PictureBox { Location = new Point(2, 6), Size = new Size(44, 33), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Theme.PanelAlt };
        _header.Controls.Add(_tile);
        _headerTitle = Theme.Label("", 12.5f, Theme.TextMain, true);
        _headerTitle.Location = new Point(56, 12);
        _header.Controls.Add(_headerTitle);
        _badge = new Label { Text = "● EM DIRECTO", ForeColor = Color.FromArgb(255, 96, 96), BackColor = Color.FromArgb(46, 24, 24), Font = Theme.UiBold(8f), AutoSize = true, Location = new Point(300, 14), Visible = false };
        _header.Controls.Add(_badge);
        _favHeadBtn = Theme.DarkButton("♡", 40);
        _favHeadBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _favHeadBtn.Height = 36;
        _favHeadBtn.Click += (_, _) => ToggleFavorite();
        _header.Controls.Add(_favHeadBtn);
        var refreshBtn = Theme.DarkButton("↻", 40);
        refreshBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        refreshBtn.Height = 36;
        refreshBtn.Click += (_, _) => ReplayCurrent();
        _header.Controls.Add(refreshBtn);
        _header.Resize += (_, _) =>
        {
            // The two header buttons are pinned 46 and 92 px from the right edge, and the live
            // badge is moved to follow the title.
            refreshBtn.Location = new Point(_header.Width - 46, 5);
            _favHeadBtn.Location = new Point(_header.Width - 92, 5);
            LayoutHeaderTitle();
        };
        Controls.Add(_header);

        // Título no ecrã inteiro (substitui o cabeçalho grande)
        _fsTitle = new Panel { Dock = DockStyle.Top, Height = 30, BackColor = Theme.Panel, Visible = false };
        _fsTitleLabel = Theme.Label("", 10.5f, Theme.TextMain);
        _fsTitleLabel.Location = new Point(10, 6);
        _fsTitle.Controls.Add(_fsTitleLabel);
        Controls.Add(_fsTitle);

        // ===== Controlos de reprodução =====
        _controls = new Panel { Dock = DockStyle.Bottom, Height = 92, BackColor = Theme.Panel };
        // The seek bar works in thousandths of the media length, not in milliseconds.
        _seek = new TrackBar { Location = new Point(10, 6), Size = new Size(800, 28), Anchor = AnchorStyles.Left | AnchorStyles.Right, Minimum = 0, Maximum = 1000, TickStyle = TickStyle.None, BackColor = Theme.Panel };
        // While the mouse is held, UpdateProgress leaves the slider alone, so the thumb is not
        // pulled back under the pointer.
        _seek.MouseDown += (_, _) => _dragging = true;
        _seek.MouseUp += (_, _) =>
        {
            _dragging = false;
            if (_player == null) return;
            var len = _player.Length;
            // The seek is applied on release: with Value 250 and a length of 600000 ms the player
            // jumps to 250 * 600000 / 1000 = 150000 ms. It is skipped while the length is still
            // unknown.
            if (len > 0) _player.Time = _seek.Value * len / 1000;
        };
        _controls.Controls.Add(_seek);
        _timeLabel = Theme.Label("0:00 / 0:00", 9.5f, Theme.TextDim);
        _timeLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _controls.Controls.Add(_timeLabel);
        _controls.Resize += (_, _) =>
        {
            // Leaves 150 px at the right for the time label and keeps the slider at least 80 px
            // wide.
            _seek.Width = Math.Max(80, _controls.Width - 150);
            _timeLabel.Location = new Point(_controls.Width - 132, 10);
        };

        int bx = 10;
        // Lays buttons out left to right, each 8 px after the previous one, and advances bx so the
        // volume controls land after the last button.
        Button AddControl(string text, int width, Action action)
        {
            var b = Theme.DarkButton(text, width);
            b.Location = new Point(bx, 44);
            b.Height = 36;
            b.Click += (_, _) => action();
            _controls.Controls.Add(b);
            bx += width + 8;
            return b;
        }

        // With these widths the buttons start at x 10, 102, 168, 228, 294, 386 and 486, leaving bx
        // at 598 for the volume label.
        AddControl("Anterior", 84, () => Step(-1));
        AddControl("-30s", 58, () => SeekBy(-30_000));
        _playPauseBtn = AddControl("❚❚", 52, TogglePlayPause);
        AddControl("+30s", 58, () => SeekBy(30_000));
        AddControl("Seguinte", 84, () => Step(1));
        AddControl("Legendas", 92, ShowSubtitleMenu);
        AddControl("Ecrã inteiro", 104, () => ToggleFullscreen());

        var volLabel = Theme.Label("Volume", 9.5f, Theme.TextDim);
        volLabel.Location = new Point(bx + 6, 52);
        _controls.Controls.Add(volLabel);
        // Starts at 80; PlayCurrent copies the slider's value into the player for every new entry.
        _volume = new TrackBar { Location = new Point(bx + 56, 44), Size = new Size(110, 36), Minimum = 0, Maximum = 100, Value = 80, TickStyle = TickStyle.None, BackColor = Theme.Panel };
        // Scroll fires only for user input, so AdjustVolume sets the player volume itself after
        // moving the slider.
        _volume.Scroll += (_, _) => { if (_player != null) _player.Volume = _volume.Value; };
        _controls.Controls.Add(_volume);

        Controls.Add(_controls);

        // ===== Linha de ação (qualidade, velocidade, favorito) =====
        _actionBar = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Theme.Panel };

        var qualityLabel = Theme.Label("Qualidade", 9.5f, Theme.TextDim);
        qualityLabel.Location = new Point(12, 20);
        _actionBar.Controls.Add(qualityLabel);
        var qualityValue = Theme.Label("Original (qualidade máxima)", 10f, Theme.TextMain);
        qualityValue.Location = new Point(76, 19);
        _actionBar.Controls.Add(qualityValue);

        var rateLabel = Theme.Label("Velocidade", 9.5f, Theme.TextDim);
        rateLabel.Location = new Point(268, 20);
        _actionBar.Controls.Add(rateLabel);
        _rateCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(338, 15), Width = 76, BackColor = Theme.PanelAlt, ForeColor = Theme.TextMain, Font = Theme.UiFont(10f) };
        _rateCombo.Items.AddRange(new object[] { "0.5×", "1×", "1.25×", "1.5×", "2×" });
        // Selected before the handler is attached, so building the control does not call SetRate.
        _rateCombo.SelectedIndex = 1;
        _rateCombo.SelectedIndexChanged += (_, _) =>
        {
            if (_rateCombo.SelectedIndex >= 0) SetRate(Rates[_rateCombo.SelectedIndex]);
        };
        _actionBar.Controls.Add(_rateCombo);

        var fsBtn = Theme.GoldButton("Ecrã inteiro", 140);
        fsBtn.Location = new Point(428, 10);
        fsBtn.Click += (_, _) => ToggleFullscreen();
        _actionBar.Controls.Add(fsBtn);

        _favBtn = Theme.DarkButton("★ Favorito", 120);
        _favBtn.Location = new Point(580, 11);
        _favBtn.Height = 36;
        _favBtn.Click += (_, _) => ToggleFavorite();
        _actionBar.Controls.Add(_favBtn);

        Controls.Add(_actionBar);

        _note = Theme.Label("Só há uma qualidade neste vídeo. O servidor envia uma só versão, por isso não há 720p ou 1080p para trocar.", 8.5f, Theme.TextDim);
        _note.Dock = DockStyle.Bottom;
        _note.Height = 22;
        _note.Padding = new Padding(12, 4, 0, 0);
        Controls.Add(_note);

        // Once a second: refreshes progress and, every fifth tick of non-live playback, saves
        // positions.
        _tick = new Timer { Interval = 1000 };
        _tick.Tick += (_, _) => TickSaveAndProgress();
        _tick.Start();

        // Reaplicar legendas durante os primeiros segundos.
        _subsTimer = new Timer { Interval = 800 };
        // Runs all the time; the 12-second window inside TryApplyAutoSubs limits when it acts.
        _subsTimer.Tick += (_, _) => TryApplyAutoSubs();
        _subsTimer.Start();

        // Ocultar barras em ecrã inteiro quando o cursor está parado
        _cursorTimer = new Timer { Interval = 500 };
        // Not started here; SetMode starts it on entering fullscreen and stops it on leaving.
        _cursorTimer.Tick += (_, _) => OnCursorTick();

        // Paired with UnregisterStop in Dispose so the callback does not outlive the control.
        TrafficWatch.RegisterStop(StopPlaybackForGuard);
        // Keeps both favourite buttons in step when favourites change elsewhere; unsubscribed in
        // Dispose.
        _favorites.Changed += RefreshFavoriteUi;
        // Applies the initial Large layout before any media is loaded.
        ApplyMode();
    }

    /// <summary>
    /// False until the engine exists, even with a non-empty queue.
    /// </summary>
    public bool HasCurrent => _queue.Count > 0 && _player != null;
    public PlayEntry Current => _queue.Count == 0 ? null : _queue[_index];
    public SurfaceMode Mode => _mode;
    public float Rate => _rate;

    /// <summary>
    /// Returns false for an empty queue or when the engine cannot be created; otherwise it takes
    /// ownership of the list and starts playing.
    /// </summary>
    public bool Play(List<PlayEntry> queue, int startIndex)
    {
        if (queue.Count == 0) return false;
        if (!EnsureEngine())
        {
            MessageBox.Show(FindForm(),
                "Não foi possível carregar o motor de vídeo (VLC). Confirma que extraíste a pasta completa do ZIP e que o antivírus não apagou ficheiros da pasta libvlc.",
                "DalnoRex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        // Stores the outgoing entry's position before the queue is replaced, while Current still
        // points at it.
        SavePosition();
        _queue = queue;
        // A start index of 7 in a 3-entry queue plays index 2, and -1 plays index 0.
        _index = Math.Clamp(startIndex, 0, queue.Count - 1);
        PlayCurrent();
        return true;
    }

    public void ToggleFullscreen() => FullscreenToggleRequested?.Invoke();

    /// <summary>
    /// Records the rate even with no player, so later non-live entries start at it.
    /// </summary>
    public void SetRate(float rate)
    {
        _rate = rate;
        var i = Array.IndexOf(Rates, rate);
        // Setting the combo raises SelectedIndexChanged, which calls SetRate again with the same
        // value; that call stops here because the index already matches. Rates not in the table
        // leave the combo unchanged.
        if (i >= 0 && _rateCombo.SelectedIndex != i) _rateCombo.SelectedIndex = i;
        // Live entries always play at 1×, whatever rate is stored.
        if (_player != null && Current is { IsLive: false }) _player.SetRate(rate);
        else if (_player != null) _player.SetRate(1f);
    }

    public void ReplayCurrent()
    {
        // PlayCurrent rebuilds the Media, so the stream is reloaded and TryResume seeks back to
        // the last saved position.
        if (_player == null || Current == null) return;
        PlayCurrent();
    }

    /// <summary>
    /// False for entries with no Fav data.
    /// </summary>
    public bool CurrentIsFavorite => Current?.Fav is { } f && _favorites.IsFavorite(f);

    public void ToggleFavorite()
    {
        // Entries without Fav data cannot be toggled, matching the buttons that RefreshFavoriteUi
        // disables.
        if (Current?.Fav is not { } f) return;
        _favorites.Toggle(f);
        RefreshFavoriteUi();
        // CurrentChanged lets the host refresh anything that shows the favourite state.
        CurrentChanged?.Invoke();
    }

    public void SetMode(SurfaceMode mode)
    {
        // Choosing the current mode again only reapplies the layout, without touching the cursor
        // timer.
        if (_mode == mode) { ApplyMode(); return; }
        _mode = mode;
        if (mode == SurfaceMode.Fullscreen)
        {
            // Takes the cursor position as the starting point so the first tick does not see a
            // move, with the chrome shown.
            _lastCursorPos = Cursor.Position;
            _lastCursorMoveUtc = DateTime.UtcNow;
            _chromeVisible = true;
            _cursorTimer.Start();
        }
        else
        {
            _cursorTimer.Stop();
            ShowCursorIfHidden();
            _chromeVisible = true;
        }
        ApplyMode();
    }

    /// <summary>
    /// Reanexa o VideoView ao player sem parar o vídeo.
    /// </summary>
    public void ReattachVideo()
    {
        // Nothing to reattach before the engine exists or after disposal.
        if (_player == null || IsDisposed)
        {
            return;
        }
        try
        {
            // Deferred to a later message; the checks are repeated inside because the control may
            // be disposed or the player cleared in between, and BeginInvoke itself throws without
            // a window handle.
            BeginInvoke(() =>
            {
                if (IsDisposed || _player == null) return;
                try
                {
                    // Clearing and then setting the player makes the VideoView hand its current
                    // window to the player again.
                    _videoView.MediaPlayer = null;
                    _videoView.MediaPlayer = _player;
                }
                catch
                {
                }
            });
        }
        catch
        {
        }
    }

    private bool EnsureEngine()
    {
        // Creates the player once and binds it to the video view; later calls return the existing
        // player.
        if (_player != null) return true;
        if (_engineFailed) return false;
        try
        {
            _libVlc = VlcEngine.Instance;
            _player = new MediaPlayer(_libVlc);
            _videoView.MediaPlayer = _player;
            WirePlayerEvents();
            return true;
        }
        catch
        {
            // _player is left null, so HasCurrent stays false and every player-dependent method
            // returns early.
            _engineFailed = true;
            _player = null;
            return false;
        }
    }

    // Referência local mantida para os callbacks; _player pode ficar null no Dispose.
    private void WirePlayerEvents()
    {
        var p = _player;
        // LibVLC raises these events on its own threads, so each one that touches controls is
        // marshaled with BeginInvoke.
        p.Playing += (_, _) => BeginInvoke(() =>
        {
            _playPauseBtn.Text = "❚❚";
            _miniPlayBtn.Text = "❚❚";
            // Resume runs on Playing, because seeking only takes effect once the media is playing;
            // _resumedForEntry keeps it to the first Playing of each entry.
            _subsWindowStartUtc = DateTime.UtcNow;
            TryResume();
        });
        p.Paused += (_, _) => BeginInvoke(() =>
        {
            _playPauseBtn.Text = "▶";
            _miniPlayBtn.Text = "▶";
        });
        p.TimeChanged += (_, e) => BeginInvoke(() => UpdateProgress(e.Time));
        // Refreshes the slider and label once the length is known, even with no new time event.
        p.LengthChanged += (_, _) => BeginInvoke(() => UpdateProgress(p.Time));
        p.ESAdded += (_, e) =>
        {
            // Only subtitle tracks matter; each new one restarts the 12-second window so late
            // tracks can still be selected.
            if (e.Type == TrackType.Text)
            {
                // As faixas de legenda só ficam disponíveis depois da demux — aplica logo que chegam.
                _subsWindowStartUtc = DateTime.UtcNow;
                BeginInvoke(TryApplyAutoSubs);
            }
        };
        p.EndReached += (_, _) => BeginInvoke(OnEndReached);
        // Shows the overlay and forces the chrome and cursor back, so the retry button can be
        // reached in fullscreen.
        p.EncounteredError += (_, _) => BeginInvoke(() =>
        {
            _errorLabel.Text = "Não foi possível reproduzir este conteúdo.";
            _errorPanel.Visible = true;
            _errorPanel.BringToFront();
            SetChromeVisible(true);
            ShowCursorIfHidden();
        });
    }

    /// <summary>Pára a reprodução quando o TrafficWatch dispara o guard.</summary>
    private void StopPlaybackForGuard()
    {
        // Stop may be called from another thread by TrafficWatch; any exception is caught here.
        try { _player?.Stop(); } catch { }
    }

    // ===== Reprodução =====

    private void PlayCurrent()
    {
        // Needs the engine and a current entry; otherwise nothing changes.
        if (_player == null || _libVlc == null || Current == null) return;
        _errorPanel.Visible = false;
        // Resets the per-entry flags so resume, position saving and automatic subtitles start over
        // for this entry.
        _resumedForEntry = false;
        _finishedEntry = false;
        _subsUserTouched = false;
        _subsWindowStartUtc = DateTime.UtcNow;
        _headerTitle.Text = Current.Title;
        _fsTitleLabel.Text = Current.Title;
        _badge.Visible = Current.IsLive;
        LayoutHeaderTitle();
        LoadTile(Current.Logo);
        RefreshFavoriteUi();
        // Speed cannot be changed for live entries; SetRate also forces 1× for them.
        _rateCombo.Enabled = !Current.IsLive;

        // Only one Media is held at a time; the previous one is disposed before its replacement is
        // made.
        _media?.Dispose();
        // A Url that System.Uri cannot parse throws UriFormatException out of this method before
        // the player is touched.
        _media = new Media(_libVlc, new Uri(Current.Url));
        // Live streams get a 2000 ms network cache.
        if (Current.IsLive) _media.AddOption(":network-caching=2000");
        // SubSize 0 gives 32, 2 gives 64 and any other value 48, passed to VLC as the relative
        // subtitle font size.
        var relFontSize = _settings.SubSize switch
        {
            0 => 32,
            2 => 64,
            _ => 48,
        };
        _media.AddOption($":freetype-rel-fontsize={relFontSize}");

        // Volume and rate are set again for every entry, so a new Media starts with the slider's
        // volume and the stored rate, or 1× when live.
        _player.Media = _media;
        _player.Volume = _volume.Value;
        _player.SetRate(Current.IsLive ? 1f : _rate);
        _player.Play();
        // Raised after Play is requested, not once playback has really started.
        CurrentChanged?.Invoke();
    }

    private void LayoutHeaderTitle()
    {
        // Keeps the live badge 10 px after the end of the title, whose width changes with its
        // text.
        var x = _headerTitle.Location.X + _headerTitle.Width + 10;
        _badge.Location = new Point(x, 14);
    }

    private void LoadTile(string logo)
    {
        // Switching from A to B gives A generation 1 and B generation 2; if A's image arrives
        // later, 1 differs from 2 and it is dropped.
        var gen = ++_tileGen;
        _tile.Image = null;
        if (string.IsNullOrEmpty(logo)) return;
        // The image loads off the UI thread and is applied through BeginInvoke; a null image
        // leaves the tile empty.
        _ = Task.Run(async () =>
        {
            var img = await ImageCache.LoadAsync(logo);
            if (img == null) return;
            try
            {
                BeginInvoke(() =>
                {
                    // Drops the image if a newer request was made or the tile was disposed while
                    // it loaded.
                    if (gen != _tileGen || _tile.IsDisposed) return;
                    _tile.Image = img;
                });
            }
            catch
            {
            }
        });
    }

    private void Step(int delta)
    {
        // No wrap-around: Step(-1) at index 0 gives -1 and does nothing, and so does Step(1) on
        // the last entry.
        var next = _index + delta;
        if (next < 0 || next >= _queue.Count) return;
        // Saves the outgoing entry before the index moves.
        SavePosition();
        _index = next;
        PlayCurrent();
    }

    private void OnEndReached()
    {
        // Marks the entry done so SavePosition will not store its final time again before the next
        // PlayCurrent.
        _finishedEntry = true;
        if (Current != null)
        {
            // A finished entry forgets its saved position and the file is written at once, so it
            // will start from the beginning next time.
            _positions.Remove(Current.Url);
            LocalStore.SavePositions(_positions);
        }
        // Plays the next queue entry automatically; at the end of the queue only the buttons
        // change to ▶.
        if (_index + 1 < _queue.Count)
        {
            _index++;
            PlayCurrent();
        }
        else
        {
            _playPauseBtn.Text = "▶";
            _miniPlayBtn.Text = "▶";
        }
    }

    public void TogglePlayPause()
    {
        if (_player == null) return;
        // Play after Pause continues the same media; it does not reload it the way PlayCurrent
        // does.
        if (_player.IsPlaying) _player.Pause();
        else _player.Play();
    }

    private void SeekBy(long deltaMs)
    {
        if (_player == null) return;
        var len = _player.Length;
        // Clamped to the media: from 10000 ms a -30000 step gives -20000, which becomes 0. With
        // the length unknown there is no upper limit.
        var target = _player.Time + deltaMs;
        if (target < 0) target = 0;
        if (len > 0 && target > len) target = len;
        _player.Time = target;
    }

    private void AdjustVolume(int delta)
    {
        // Keeps the volume in 0..100: at 98, +5 gives 100.
        var v = Math.Clamp(_volume.Value + delta, 0, 100);
        _volume.Value = v;
        if (_player != null) _player.Volume = v;
    }

    // ===== Retoma, gravação e progresso =====

    private void TryResume()
    {
        // Runs once per entry, never for live streams.
        if (_resumedForEntry || Current == null || Current.IsLive || _player == null) return;
        _resumedForEntry = true;
        // Only positions above ResumeBadge.MinPositionMs are resumed; when the length is known,
        // positions within ResumeBadge.EndMarginMs of the end are ignored so playback starts over.
        if (_positions.TryGetValue(Current.Url, out var saved) && saved.Pos > ResumeBadge.MinPositionMs)
        {
            var len = _player.Length;
            if (len <= 0 || saved.Pos < len - ResumeBadge.EndMarginMs)
                _player.Time = saved.Pos;
        }
    }

    private void SavePosition()
    {
        // Live entries, finished entries and a missing player store nothing.
        if (_player == null || Current == null || Current.IsLive || _finishedEntry) return;
        var pos = _player.Time;
        // Positions of 3 seconds or less are not saved, so a quick start and stop keeps the
        // earlier saved point.
        if (pos <= 3000) return;
        var len = _player.Length;
        // While the length is still unknown, an existing entry keeps its earlier Len; a new entry
        // stores 0 instead of a negative length.
        if (_positions.TryGetValue(Current.Url, out var existing))
            _positions[Current.Url] = new LocalStore.PositionEntry { Pos = pos, Len = len > 0 ? len : existing.Len };
        else
            _positions[Current.Url] = new LocalStore.PositionEntry { Pos = pos, Len = Math.Max(0, len) };
    }

    private void TickSaveAndProgress()
    {
        // Paused, stopped or missing players neither refresh progress nor save.
        if (_player == null || !_player.IsPlaying) return;
        UpdateProgress(_player.Time);
        // The counter is only incremented for non-live entries, so positions are persisted every
        // fifth second of on-demand playback.
        if (Current is { IsLive: false } && (++_saveCounter % 5) == 0)
        {
            SavePosition();
            LocalStore.SavePositions(_positions);
        }
    }

    private void UpdateProgress(long timeMs)
    {
        if (_player == null) return;
        var len = _player.Length;
        // At 150000 ms of a 600000 ms media the slider goes to 150000 * 1000 / 600000 = 250; the
        // clamp keeps it within 0..1000.
        if (!_dragging && len > 0) _seek.Value = (int)Math.Clamp(timeMs * 1000 / len, 0, 1000);
        // Live streams with no length show the time followed by Direto; otherwise the text is time
        // / length, with 0:00 while the length is unknown.
        var label = Current is { IsLive: true } && len <= 0
            ? $"{DetailForm.FormatTime(timeMs)} · Direto"
            : $"{DetailForm.FormatTime(timeMs)} / {(len > 0 ? DetailForm.FormatTime(len) : "0:00")}";
        _timeLabel.Text = label;
        _miniTime.Text = DetailForm.FormatTime(timeMs);
    }

    // ===== Legendas =====

    private void TryApplyAutoSubs()
    {
        if (_player == null) return;
        // Configuração desligada respeitada à partida, sem nunca forçar.
        if (!_settings.SubsEnabled || _subsUserTouched) return;
        if (_subsWindowStartUtc == DateTime.MinValue) return;
        // Acts only within 12 seconds of the last window start; after that the constantly running
        // timer does nothing.
        if ((DateTime.UtcNow - _subsWindowStartUtc).TotalSeconds > 12) return;
        try
        {
            var spu = _player.SpuDescription;
            if (spu == null || spu.Length == 0) return;
            // The ids and names are passed as parallel arrays in the order the player lists its
            // tracks.
            var ids = spu.Select(d => d.Id).ToArray();
            var names = spu.Select(d => d.Name).ToArray();
            var spuId = VlcSubLogic.ChooseSpuTrackId(ids, names);
            // A negative result means no choice; the track is only set when it differs from the
            // current one, so repeated ticks do not reselect it.
            if (spuId >= 0 && _player.Spu != spuId)
                _player.SetSpu(spuId);
        }
        catch
        {
        }
    }

    private void ShowSubtitleMenu()
    {
        if (_player == null) return;
        var menu = new ContextMenuStrip();
        // With no description the menu still offers Desligadas and shows the no-tracks line.
        var spu = _player.SpuDescription ?? Array.Empty<TrackDescription>();
        var ids = spu.Select(d => d.Id).ToArray();
        var names = spu.Select(d => d.Name).ToArray();
        // The Off item is checked when the player reports track -1, the same id used to switch
        // subtitles off.
        var off = new ToolStripMenuItem("Desligadas") { Checked = _player.Spu == -1 };
        off.Click += (_, _) => { _subsUserTouched = true; _player.SetSpu(-1); };
        menu.Items.Add(off);
        menu.Items.Add(new ToolStripSeparator());
        var any = false;
        for (var i = 0; i < spu.Length; i++)
        {
            var id = ids[i];
            // Negative ids are skipped because the Desligadas item already covers switching off.
            if (id < 0) continue;
            any = true;
            var label = VlcSubLogic.TrackLabel(ids, names, i);
            // Tracks whose names mark them as forced get a marker added to their label.
            label = SubLogic.WithForcedMark(label, VlcSubLogic.IsForcedName(names[i]));
            var item = new ToolStripMenuItem(label) { Checked = _player.Spu == id };
            item.Click += (_, _) => { _subsUserTouched = true; _player.SetSpu(id); };
            menu.Items.Add(item);
        }
        if (!any) menu.Items.Add(new ToolStripMenuItem("(sem faixas de legenda)") { Enabled = false });
        // Each opening builds a new menu, so it is released once closed, after a chosen item's Click.
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        // Opens over the controls bar, 430 px from its left edge.
        menu.Show(_controls, new Point(430, 0));
    }

    // ===== Modos =====

    private void ApplyMode()
    {
        // Large shows the header, action bar, note and controls; Mini shows only the compact bar
        // over the video; Fullscreen shows the title and controls only while the chrome is
        // visible.
        var large = _mode == SurfaceMode.Large;
        var mini = _mode == SurfaceMode.Mini;
        var fullscreen = _mode == SurfaceMode.Fullscreen;

        _header.Visible = large;
        _actionBar.Visible = large;
        _note.Visible = large;

        _miniBar.Visible = mini;
        _fsTitle.Visible = fullscreen && _chromeVisible;
        _controls.Visible = large || (fullscreen && _chromeVisible);
        CenterErrorPanel();
    }

    private void SetChromeVisible(bool visible)
    {
        // The flag is stored in every mode, but only fullscreen panels are switched; checking
        // first avoids needless layout changes.
        _chromeVisible = visible;
        if (_mode != SurfaceMode.Fullscreen) return;
        if (_fsTitle.Visible != visible) _fsTitle.Visible = visible;
        if (_controls.Visible != visible) _controls.Visible = visible;
    }

    private void OnCursorTick()
    {
        // Ticks after leaving fullscreen do nothing.
        if (_mode != SurfaceMode.Fullscreen) return;
        var now = Cursor.Position;
        // Any movement resets the idle time and brings back both the cursor and the chrome.
        if (now != _lastCursorPos)
        {
            _lastCursorPos = now;
            _lastCursorMoveUtc = DateTime.UtcNow;
            ShowCursorIfHidden();
            SetChromeVisible(true);
            return;
        }
        // While the error overlay shows, the chrome and cursor stay visible.
        if (_errorPanel.Visible) return;
        var idle = (DateTime.UtcNow - _lastCursorMoveUtc).TotalSeconds;
        // PlayerGestures decides from the idle seconds when the bars hide; the cursor is hidden
        // once idle reaches ChromeIdleHideSeconds, and only once.
        if (!PlayerGestures.ChromeVisible(true, idle))
            SetChromeVisible(false);
        if (!_cursorHidden && idle >= PlayerGestures.ChromeIdleHideSeconds)
        {
            Cursor.Hide();
            _cursorHidden = true;
        }
    }

    private void ShowCursorIfHidden()
    {
        if (!_cursorHidden) return;
        Cursor.Show();
        _cursorHidden = false;
    }

    private void CenterErrorPanel()
    {
        // Panel width follows the video area between 200 and 460 px: a 300 px area gives 284, a
        // 1000 px area 460; the position is clamped so the panel never goes off the top-left edge.
        var w = Math.Min(460, Math.Max(200, _center.Width - 16));
        _errorPanel.Size = new Size(w, 130);
        _errorLabel.Size = new Size(w - 40, 40);
        var x = Math.Max(0, (_center.Width - _errorPanel.Width) / 2);
        var y = Math.Max(0, (_center.Height - _errorPanel.Height) / 2);
        _errorPanel.Location = new Point(x, y);
    }

    /// <summary>Chamado pelo filtro de mensagens — sempre na thread principal.</summary>
    private void OnGesture(PlayerGestureAction action)
    {
        if (IsDisposed) return;
        // Both gestures only ask the host to toggle, so the main form decides the resulting mode;
        // other actions are ignored.
        switch (action)
        {
            case PlayerGestureAction.ToggleFullscreen:
            case PlayerGestureAction.ExitFullscreen:
                ToggleFullscreen();
                break;
        }
    }

    private void RefreshFavoriteUi()
    {
        if (IsDisposed) return;
        // Both favourite buttons are disabled for entries without Fav data and turn gold when the
        // entry is a favourite.
        var fav = CurrentIsFavorite;
        var has = Current?.Fav != null;
        _favBtn.Enabled = has;
        _favBtn.ForeColor = fav ? Theme.Gold : Theme.TextMain;
        _favBtn.Text = fav ? "★ Favorito ✓" : "★ Favorito";
        _favHeadBtn.Enabled = has;
        _favHeadBtn.Text = fav ? "♥" : "♡";
        _favHeadBtn.ForeColor = fav ? Theme.Gold : Theme.TextMain;
    }

    /// <summary>Trata espaço e setas no ecrã de vídeo.</summary>
    private void OnVideoKey(int vk)
    {
        if (IsDisposed) return;
        // Standard Win32 virtual-key codes: space toggles play, left and right seek by 30 seconds,
        // up and down change volume by 5.
        const int vkSpace = 32;
        const int vkLeft = 37;
        const int vkUp = 38;
        const int vkRight = 39;
        const int vkDown = 40;
        if (vk == vkSpace)
        {
            TogglePlayPause();
            return;
        }
        if (vk == vkLeft)
        {
            SeekBy(-30_000);
            return;
        }
        if (vk == vkRight)
        {
            SeekBy(30_000);
            return;
        }
        if (vk == vkUp)
        {
            AdjustVolume(5);
            return;
        }
        if (vk == vkDown)
        {
            AdjustVolume(-5);
        }
    }

    /// <summary>Só gestos na própria janela (ecrã inteiro), para poder usar outras janelas por cima/atrás.</summary>
    private bool IsInRoot(IntPtr hwnd)
    {
        var form = FindForm();
        // Without a created form handle there is no root window to compare against, so the message
        // is not treated as this window's.
        if (form is not { IsHandleCreated: true })
        {
            return false;
        }
        // GA_ROOT gives the top-level window owning hwnd, so only messages aimed at this form
        // count.
        return GetAncestor(hwnd, 2) == form.Handle; // GA_ROOT
    }

    /// <summary>true quando a mensagem veio do ecrã de vídeo (não dos controlos).</summary>
    private bool IsVideoSurface(IntPtr hwnd)
    {
        // True for the VideoView itself and for native windows created inside it, up to the depth
        // IsDescendantOf walks.
        return _videoView.IsHandleCreated && IsDescendantOf(hwnd, _videoView.Handle);
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr GetParent(IntPtr hWnd);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr hWnd, int flags);

    private static bool IsDescendantOf(IntPtr hwnd, IntPtr ancestor)
    {
        var cur = hwnd;
        // Starts at hwnd itself and follows at most 16 parents; a deeper window, or a chain that
        // ends, counts as not inside.
        for (var i = 0; i < 16 && cur != IntPtr.Zero; i++, cur = GetParent(cur))
        {
            if (cur == ancestor)
            {
                return true;
            }
        }
        return false;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The handle can be recreated, so the guard keeps the filter from being added twice;
        // Dispose removes it.
        if (_filter == null)
        {
            _filter = new SurfaceMessageFilter(this);
            Application.AddMessageFilter(_filter);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_shutdown)
        {
            // Cleanup order: stop intercepting messages and external callbacks first, then persist
            // the current position while the player still exists, then stop the timers and restore
            // the cursor.
            _shutdown = true;
            if (_filter != null)
            {
                Application.RemoveMessageFilter(_filter);
                _filter = null;
            }
            TrafficWatch.UnregisterStop(StopPlaybackForGuard);
            _favorites.Changed -= RefreshFavoriteUi;
            SavePosition();
            LocalStore.SavePositions(_positions);
            _tick.Stop();
            _subsTimer.Stop();
            _cursorTimer.Stop();
            ShowCursorIfHidden();
            // Fora da thread principal.
            var p = _player;
            var m = _media;
            // Fields are cleared before the player is released, so timer ticks and queued
            // callbacks that check _player find null and return.
            _player = null;
            _media = null;
            if (p != null)
            {
                // The player and media are stopped and disposed in a background task, each step in
                // its own try so one failure does not skip the rest.
                _ = Task.Run(() =>
                {
                    try { p.Stop(); } catch { }
                    try { p.Dispose(); } catch { }
                    try { m?.Dispose(); } catch { }
                });
            }
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Gestos no ecrã inteiro e atalhos no ecrã de vídeo. O duplo clique no VideoView é tratado pelo
    /// LibVLC em unmanaged, por isso é apanhado aqui. Só na thread principal.
    /// </summary>
    private sealed class SurfaceMessageFilter : IMessageFilter
    {
        /// <summary>
        /// The filter holds the surface and reads its private state and methods directly.
        /// </summary>
        private readonly PlayerSurface _surface;

        public SurfaceMessageFilter(PlayerSurface surface)
        {
            _surface = surface;
        }

        public bool PreFilterMessage(ref Message m)
        {
            // Win32 messages for key down, system key down (keys held with Alt) and left double
            // click.
            const int wmKeyDown = 0x100;
            const int wmSysKeyDown = 0x104;
            const int wmLButtonDblClk = 0x203;

            var s = _surface;
            // Nothing is consumed once the surface is gone or has no handle.
            if (s.IsDisposed || !s.IsHandleCreated) return false;

            var fullscreen = s._mode == SurfaceMode.Fullscreen;
            // In fullscreen, messages for other top-level windows pass through untouched.
            if (fullscreen && !s.IsInRoot(m.HWnd)) return false;

            if (fullscreen)
            {
                // A non-None action is run later on the UI thread, and returning true consumes the
                // message.
                var action = PlayerGestures.DecideMessage(m.Msg, m.WParam.ToInt64(), m.LParam.ToInt64(), true);
                if (action != PlayerGestureAction.None)
                {
                    // A double click counts as a fullscreen gesture only over the video; elsewhere
                    // it reaches the control under the cursor.
                    if (m.Msg == wmLButtonDblClk && !s.IsVideoSurface(m.HWnd)) return false;
                    try { s.BeginInvoke(() => s.OnGesture(action)); }
                    catch { return false; }
                    return true;
                }
            }

            // Outside the video window every message passes through, so keys still reach buttons,
            // sliders and the combo box.
            if (s.IsVideoSurface(m.HWnd))
            {
                if (m.Msg == wmLButtonDblClk)
                {
                    // Duplo clique no vídeo — MouseClick no VideoView não dispara (LibVLC trata em unmanaged).
                    try { s.BeginInvoke(() => s.ToggleFullscreen()); }
                    catch { return false; }
                    return true;
                }

                if (m.Msg == wmKeyDown || m.Msg == wmSysKeyDown)
                {
                    // The low 16 bits of WParam carry the virtual-key code.
                    var vk = (int)(m.WParam.ToInt64() & 0xFFFF);
                    // Espaço / setas no ecrã de vídeo.
                    const int vkSpace = 32;
                    const int vkLeft = 37;
                    const int vkDown = 40;
                    const int vkF = 70;
                    // Codes 37 to 40 cover left, up, right and down, which OnVideoKey maps to
                    // seeking and volume.
                    if (vk == vkSpace || (vk >= vkLeft && vk <= vkDown))
                    {
                        try { s.BeginInvoke(() => s.OnVideoKey(vk)); }
                        catch { return false; }
                        return true;
                    }
                    // F only enters fullscreen from the other modes; in fullscreen it passes
                    // through untouched.
                    if (!fullscreen && vk == vkF)
                    {
                        try { s.BeginInvoke(() => s.ToggleFullscreen()); }
                        catch { return false; }
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
