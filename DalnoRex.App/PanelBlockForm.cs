/*
 * Shows a fixed-size dialog that blocks the app while the panel config calls for maintenance or an
 * update, with a WhatsApp support button and a retry button. Retry awaits the injected reload
 * delegate, replaces the held config and runs PanelGate.Decide again against the current version.
 * If the result is None, it stores the result in ReloadedResult and closes with DialogResult.OK.
 * Otherwise it refreshes the title and message from the new config. The _busy flag stops
 * overlapping retries.
 */
using System.Net.Http;
using DalnoRex.Core;
using DalnoRex.Core.Vault;

namespace DalnoRex.App;

/// <summary>“Em manutenção” + botão de suporte WhatsApp.</summary>
internal sealed class PanelBlockForm : Form
{
    private readonly Func<Task<PanelLoadResult>> _reload;
    private readonly Label _title;
    private readonly Label _message;
    private readonly Label _status;
    private readonly Button _retryBtn;
    /// <summary>
    /// Not readonly because each reload replaces it, so the texts follow the latest config.
    /// </summary>
    private PanelConfig _config;
    /// <summary>
    /// Guards RetryAsync against re-entry, since the async click handler and the Enter key can both
    /// start it.
    /// </summary>
    private bool _busy;

    public PanelLoadResult? ReloadedResult { get; private set; } // preenchido ao sair com OK (config saudável)

    public PanelBlockForm(PanelConfig config, Func<Task<PanelLoadResult>> reload)
    {
        _config = config;
        _reload = reload;
        Text = "DalnoRex";
        BackColor = Theme.Back;
        ForeColor = Theme.TextMain;
        ClientSize = new Size(460, 380);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        // Centred horizontally: (460 - 84) / 2 = 188.
        var logo = new PictureBox
        {
            Image = Theme.Logo,
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(84, 84),
            Location = new Point((ClientSize.Width - 84) / 2, 22),
            BackColor = Color.Transparent,
        };
        Controls.Add(logo);

        _title = Theme.Label("", 16, Theme.Gold, bold: true);
        _title.AutoSize = false;
        _title.Size = new Size(380, 30);
        _title.Location = new Point(40, 118);
        _title.TextAlign = ContentAlignment.MiddleCenter;
        Controls.Add(_title);

        _message = Theme.Label("", 10.5f, Theme.TextMain);
        _message.AutoSize = false;
        _message.Size = new Size(380, 96);
        _message.Location = new Point(40, 154);
        _message.TextAlign = ContentAlignment.TopCenter;
        Controls.Add(_message);

        var whatsapp = new Button
        {
            Text = "Suporte WhatsApp",
            BackColor = Color.FromArgb(37, 211, 102),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = Theme.UiBold(10.5f),
            Height = 38,
            Width = 190,
            Cursor = Cursors.Hand,
            Location = new Point(40, 268),
        };
        whatsapp.FlatAppearance.BorderSize = 0;
        whatsapp.Click += (_, _) => SupportLinks.OpenWhatsApp();
        Controls.Add(whatsapp);

        _retryBtn = Theme.GoldButton("Tentar outra vez", 190);
        // x = 230 starts exactly where the 190-wide WhatsApp button at x = 40 ends.
        _retryBtn.Location = new Point(230, 268);
        _retryBtn.Click += async (_, _) => await RetryAsync();
        Controls.Add(_retryBtn);
        // Pressing Enter triggers a retry.
        AcceptButton = _retryBtn;

        _status = Theme.Label("", 9, Theme.TextDim);
        _status.AutoSize = false;
        _status.Size = new Size(380, 20);
        _status.Location = new Point(40, 318);
        _status.TextAlign = ContentAlignment.MiddleCenter;
        Controls.Add(_status);

        // Fills the title and message from the initial config before the form is shown.
        UpdateTexts();
    }

    /// <summary>
    /// Recomputed from _config on every access, so it reflects the latest reload.
    /// </summary>
    private PanelBlockKind CurrentKind => PanelGate.Decide(_config, PanelConfig.CurrentVersion);

    private void UpdateTexts()
    {
        var kind = CurrentKind;
        // Any kind other than Maintenance gets the update title.
        _title.Text = kind == PanelBlockKind.Maintenance ? "Em manutenção" : "Atualiza a aplicação";
        _message.Text = PanelGate.MessageFor(_config, kind);
    }

    private async Task RetryAsync()
    {
        if (_busy) return;
        _busy = true;
        _retryBtn.Enabled = false;
        _status.Text = "A verificar…";
        try
        {
            // If this throws, the catch below shows the failure message and _config keeps its
            // previous value.
            var r = await _reload();
            // Replaced even when still blocked, so UpdateTexts shows the panel's newest message.
            _config = r.Config;
            if (PanelGate.Decide(_config, PanelConfig.CurrentVersion) == PanelBlockKind.None)
            {
                ReloadedResult = r;
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            UpdateTexts();
            _status.Text = "A situação mantém-se. Tenta novamente dentro de momentos.";
        }
        catch
        {
            _status.Text = "Não foi possível verificar agora. Tenta outra vez.";
        }
        finally
        {
            _busy = false;
            // The button is re-enabled only if the form has not been disposed by the time this
            // runs.
            if (!IsDisposed) _retryBtn.Enabled = true;
        }
    }
}
