namespace DalnoRex.App;

/// <summary>Cores, letras e controlos comuns a todos os ecrãs.</summary>
internal static class Theme
{
    public static readonly Color Back = Color.FromArgb(14, 14, 18);
    public static readonly Color Panel = Color.FromArgb(24, 24, 30);
    public static readonly Color PanelAlt = Color.FromArgb(36, 36, 44);
    public static readonly Color TextMain = Color.FromArgb(236, 236, 240);
    public static readonly Color TextDim = Color.FromArgb(150, 150, 162);
    public static readonly Color Gold = Color.FromArgb(212, 175, 55);
    public static readonly Color Error = Color.FromArgb(229, 72, 77);

    /// <summary>A arte do logótipo não está nas fontes: um marcador em branco (transparente).</summary>
    public static Image Logo { get; } = new Bitmap(120, 120);

    public static Font UiFont(float size) => new("Segoe UI", size);
    public static Font UiBold(float size) => new("Segoe UI", size, FontStyle.Bold);
    public static Font TitleFont(float size) => new("Segoe UI Semibold", size, FontStyle.Bold);

    public static Label Label(string text, float size, Color color, bool bold = false) => new()
    {
        Text = text, ForeColor = color, Font = bold ? UiBold(size) : UiFont(size),
        AutoSize = true, BackColor = Color.Transparent
    };

    public static TextBox Input(string text, bool password = false) => new()
    {
        Text = text, UseSystemPasswordChar = password, BackColor = PanelAlt, ForeColor = TextMain,
        BorderStyle = BorderStyle.FixedSingle, Font = UiFont(11)
    };

    public static Button GoldButton(string text, int width) => MakeButton(text, width, Gold, Back);
    public static Button DarkButton(string text, int width) => MakeButton(text, width, PanelAlt, TextMain);

    private static Button MakeButton(string text, int width, Color back, Color fore)
    {
        var b = new Button
        {
            Text = text, Width = width, Height = 40, BackColor = back, ForeColor = fore,
            FlatStyle = FlatStyle.Flat, Font = UiBold(10.5f), Cursor = Cursors.Hand
        };
        b.FlatAppearance.BorderSize = 0;
        return b;
    }
}
