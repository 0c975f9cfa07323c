/*
 * Shows the login dialog. On Load it fills the fields from the saved session and tries to log in;
 * otherwise the button or Enter starts an attempt. TryLoginAsync checks that the server is
 * reachable through AppState, then calls the service client with a progress reporter and branches
 * on the returned decision. Success saves the session, parses and caches the playlist into
 * AppState, fetches the expiry day and closes with OK. A network failure can still continue from
 * the cached playlist when the typed credentials match the saved session. The _busy flag and
 * SetBusy lock input while an attempt runs.
 */
namespace DalnoRex.App;

/// <summary>
/// Ecrã de login: utilizador + senha. Guarda a sessão encriptada; ao reabrir tenta o login automático.
/// Sem rede, entra com a lista em cache se a sessão guardada for a mesma.
/// </summary>
internal sealed class LoginForm : Form
{
    private readonly AppState _state;
    private readonly ServiceClient _client;
    private readonly TextBox _user, _pass;
    private readonly CheckBox _showPass;
    private readonly Button _loginBtn;
    private readonly Label _status, _detail;
    private readonly ProgressBar _progress;
    /// <summary>
    /// True while an attempt runs; TryLoginAsync checks it to refuse a second, overlapping attempt.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Controls are laid out with absolute coordinates in a 420x520 client area; centred items
    /// derive their x from ClientSize.
    /// </summary>
    public LoginForm(AppState state)
    {
        _state = state;
        _client = new ServiceClient(state);
        Text = "DalnoRex — Entrar";
        BackColor = Theme.Back;
        ForeColor = Theme.TextMain;
        ClientSize = new Size(420, 520);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // Mesmo ícone do executável
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        // Logo
        var logoPic = new PictureBox
        {
            Image = Theme.Logo,
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(120, 120),
            Location = new Point((ClientSize.Width - 120) / 2, 26),
            BackColor = Color.Transparent,
        };
        // The logo sits at x = (420 − 120) / 2 = 150, centred horizontally.
        Controls.Add(logoPic);

        var title = Theme.Label("DalnoRex", 22, Theme.Gold, true);
        // The 150-wide title gives x = (420 − 150) / 2 = 135.
        title.Location = new Point((ClientSize.Width - 150) / 2, 154);
        title.AutoSize = false;
        title.Size = new Size(150, 36);
        title.TextAlign = ContentAlignment.MiddleCenter;
        Controls.Add(title);

        var uLabel = Theme.Label("Utilizador", 10, Theme.TextDim);
        uLabel.Location = new Point(60, 210);
        Controls.Add(uLabel);

        _user = Theme.Input("");
        _user.Location = new Point(60, 234);
        _user.Width = 300;
        Controls.Add(_user);

        var pLabel = Theme.Label("Senha", 10, Theme.TextDim);
        pLabel.Location = new Point(60, 276);
        Controls.Add(pLabel);

        _pass = Theme.Input("", password: true);
        _pass.Location = new Point(60, 300);
        _pass.Width = 300;
        Controls.Add(_pass);

        _showPass = new CheckBox
        {
            Text = "Mostrar senha",
            ForeColor = Theme.TextDim,
            Font = Theme.UiFont(9.5f),
            Location = new Point(60, 334),
            AutoSize = true,
            BackColor = Color.Transparent,
        };
        // A checked box turns off masking, so the password becomes readable.
        _showPass.CheckedChanged += (_, _) => _pass.UseSystemPasswordChar = !_showPass.Checked;
        Controls.Add(_showPass);

        _loginBtn = Theme.GoldButton("Entrar", 300);
        _loginBtn.Location = new Point(60, 368);
        // The user name is trimmed before use, but the password is passed as typed.
        _loginBtn.Click += async (_, _) => await TryLoginAsync(_user.Text.Trim(), _pass.Text);
        Controls.Add(_loginBtn);
        // Pressing Enter in any field triggers the same click handler.
        AcceptButton = _loginBtn;

        // Stays hidden until SetBusy(true) shows it.
        _progress = new ProgressBar { Location = new Point(60, 420), Size = new Size(300, 10), Style = ProgressBarStyle.Continuous, Visible = false };
        Controls.Add(_progress);

        _status = Theme.Label("", 10, Theme.Error);
        _status.Location = new Point(60, 440);
        _status.AutoSize = false;
        _status.Size = new Size(300, 22);
        _status.TextAlign = ContentAlignment.MiddleCenter;
        Controls.Add(_status);

        _detail = Theme.Label("", 8.5f, Theme.TextDim);
        _detail.Location = new Point(60, 464);
        _detail.AutoSize = false;
        _detail.Size = new Size(300, 18);
        _detail.TextAlign = ContentAlignment.MiddleCenter;
        Controls.Add(_detail);

        var foot = Theme.Label("DalnoRex para Windows · v1.9.0", 8.5f, Theme.TextDim);
        foot.Location = new Point(60, 492);
        foot.AutoSize = false;
        foot.Size = new Size(300, 16);
        foot.TextAlign = ContentAlignment.MiddleCenter;
        Controls.Add(foot);

        // Separador do WhatsApp, no canto direito, a meia altura
        var wa = new WhatsAppTab();
        // Pinned to the right edge and centred vertically: y = (520 − height) / 2.
        wa.Location = new Point(ClientSize.Width - wa.Width, (ClientSize.Height - wa.Height) / 2);
        Controls.Add(wa);
        // Brought to the front so it draws over any overlapping control.
        wa.BringToFront();

        // Auto-login runs once the form is loading, so the filled-in fields appear on screen.
        Load += async (_, _) => await TryAutoLoginAsync();
    }

    /// Ao abrir, se há sessão guardada, tenta entrar sozinho.
    private async Task TryAutoLoginAsync()
    {
        var session = LocalStore.LoadSession();
        // With no session or an empty stored user, the form waits for manual entry.
        if (session is null || session.U.Length == 0) return;
        _user.Text = session.U;
        _pass.Text = session.P;
        // Stored values are passed untrimmed, unlike the button path.
        await TryLoginAsync(session.U, session.P);
    }

    private void SetBusy(bool busy, string status = "")
    {
        _busy = busy;
        _loginBtn.Enabled = !busy;
        _user.Enabled = !busy;
        _pass.Enabled = !busy;
        _progress.Visible = busy;
        // A new attempt starts plain; when it ends, the error colour and detail it set stay shown.
        if (busy) _progress.Value = 0;
        if (busy) _status.ForeColor = Theme.TextDim;
        // The status text is always replaced, so passing the current text keeps the last message.
        _status.Text = status;
        if (busy) _detail.Text = "";
    }

    private async Task TryLoginAsync(string user, string pass)
    {
        // Prevents overlap between auto-login and a click, or repeated Enter presses.
        if (_busy) return;
        // Runs before SetBusy, so input stays enabled and the error colour is set directly.
        if (user.Length == 0 || pass.Length == 0)
        {
            _status.ForeColor = Theme.Error;
            _status.Text = "Escreve o utilizador e a senha.";
            return;
        }

        SetBusy(true, "A ligar…");
        try
        {
            // A false result ends the attempt before any login request; the finally block unlocks
            // the form.
            if (!await _state.EnsureIpAsync(false))
            {
                _status.ForeColor = Theme.Error;
                _status.Text = "Sem ligação ao servidor. Verifica a tua internet.";
                return;
            }

            _status.Text = "A verificar a conta…";
            // Created on the UI thread, so reports arrive there. Values ≥ 0 drive a fixed bar
            // capped at 100 (150 → 100); a negative value switches to the indeterminate marquee.
            var progress = new Progress<int>(v =>
            {
                if (v >= 0)
                {
                    _progress.Style = ProgressBarStyle.Continuous;
                    _progress.Value = Math.Min(100, v);
                    return;
                }
                _progress.Style = ProgressBarStyle.Marquee;
            });
            // No cancellation token is supplied, so the form cannot abort the request.
            var outcome = await _client.LoginAsync(user, pass, progress, default);
            switch (outcome.Decision)
            {
                // Credentials are kept and saved first. DialogResult is then set before Close, so
                // the finally block skips SetBusy on a closed form.
                case DalnoRex.Core.AuthLogic.M3u:
                    _state.User = user;
                    _state.Pass = pass;
                    LocalStore.SaveSession(user, pass);
                    await LoadPlaylistIntoStateAsync(outcome.PlaylistText!);
                    await FetchExpiryBestEffortAsync(user, pass);
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                // The outcome's detail text is shown under the error so the user sees the reason
                // given.
                case DalnoRex.Core.AuthLogic.Invalid:
                    _status.ForeColor = Theme.Error;
                    _status.Text = "Utilizador ou senha inválidos.";
                    _detail.Text = outcome.Detail;
                    return;
                case DalnoRex.Core.AuthLogic.Network:
                    // Falha de rede com sessão válida guardada + cache local → entra à mesma.
                    var session = LocalStore.LoadSession();
                    // The cache is used only when both strings exactly match the saved session;
                    // the typed user name here is the trimmed one.
                    var cached = session is not null && session.U == user && session.P == pass
                                 ? LocalStore.LoadPlaylist() : null;
                    // Even with a cache, the server check must succeed again before entering.
                    if (cached is not null && await _state.EnsureIpAsync(false))
                    {
                        _state.User = user;
                        _state.Pass = pass;
                        await LoadPlaylistIntoStateAsync(cached);
                        await FetchExpiryBestEffortAsync(user, pass);
                        DialogResult = DialogResult.OK;
                        Close();
                        return;
                    }
                    _status.ForeColor = Theme.Error;
                    _status.Text = "Sem ligação ao servidor. Tenta outra vez.";
                    _detail.Text = outcome.Detail;
                    return;
                default:
                    _status.ForeColor = Theme.Error;
                    _status.Text = "Não foi possível entrar. Tenta outra vez.";
                    _detail.Text = outcome.Detail;
                    return;
            }
        }
        catch (Exception)
        {
            // Any exception is shown as a connection error; the detail line keeps whatever it
            // held.
            _status.ForeColor = Theme.Error;
            _status.Text = "Sem ligação ao servidor. Tenta outra vez.";
        }
        finally
        {
            // Skipped when the form closed with OK or was disposed; otherwise input is unlocked
            // and the current message kept.
            if (!IsDisposed && DialogResult != DialogResult.OK)
                SetBusy(false, _status.Text);
        }
    }

    private async Task LoadPlaylistIntoStateAsync(string playlistText)
    {
        _status.Text = "A preparar a lista…";
        // Parsing runs on a pool thread so the dialog stays responsive; the continuation returns
        // to the UI thread.
        var items = await Task.Run(() => DalnoRex.Core.M3uParser.Parse(playlistText));
        // Items are prepared before being published to Items.
        _state.PrepareItems(items);
        _state.Items = items;
        // The raw text is cached so a later network failure with the same credentials can still
        // enter.
        LocalStore.SavePlaylist(playlistText);
    }

    /// <summary>
    /// Runs after the playlist is loaded and before the dialog closes; any returned value, null
    /// included, replaces ExpiryDay.
    /// </summary>
    private async Task FetchExpiryBestEffortAsync(string user, string pass) =>
        _state.ExpiryDay = await _client.FetchExpiryDayAsync(user, pass);
}
