using System.Diagnostics;

namespace DalnoRex.App;

/// <summary>Ligações abertas no navegador do sistema: no Windows pela shell, fora dele pelo xdg-open.</summary>
internal static class SupportLinks
{
    /// <summary>O número de suporte não está nas fontes: fica o endereço web do WhatsApp, sem número.</summary>
    public const string WhatsAppUrl = "https://wa.me/";

    public static void OpenWhatsApp() => Open(WhatsAppUrl);

    public static void Open(string url)
    {
        try
        {
            // O Mono não abre URLs pela shell (Win32Exception): entrega-as ao xdg-open.
            if (Environment.OSVersion.Platform == PlatformID.Unix) Process.Start("xdg-open", url);
            else Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch { }
    }
}

/// <summary>Separador verde na borda direita que abre o suporte WhatsApp.</summary>
internal sealed class WhatsAppTab : Label
{
    public WhatsAppTab()
    {
        Text = "W\nh\na\nt\ns\nA\np\np";
        Size = new Size(26, 150);
        TextAlign = ContentAlignment.MiddleCenter;
        BackColor = Color.FromArgb(37, 211, 102);
        ForeColor = Color.White;
        Font = Theme.UiBold(8.5f);
        Cursor = Cursors.Hand;
        Click += (_, _) => SupportLinks.OpenWhatsApp();
    }
}
