namespace DalnoRex.Core;

public readonly record struct RectI(int X, int Y, int W, int H);

public static class HomeLayout
{
    public const int LogoMinDp = 56;
    public const int LogoMaxDp = 120;
    public const int HeaderTopDp = 12;
    public const int DockMinDp = 76;
    public const int DockMaxDp = 120;
    public const int DockPortraitDp = 104;
    public const int ZoneTopGapDp = 6;
    public const int ZoneBottomGapDp = 8;
    public const int TitleReserveDp = 48;
    public const int PosterMinDp = 96;
    public const int DockBottomPadDp = 14;

    public static int Dp(double density, int v) => (int)(v * density + 0.5);

    public static int LogoSizePx(int screenHPx, double density)
    {
        int byH = (int)Math.Round(screenHPx * 0.15);
        int lo = Dp(density, LogoMinDp), hi = Dp(density, LogoMaxDp);
        return Math.Max(lo, Math.Min(hi, byH));
    }

    public static int HeaderBottomPx(int screenHPx, double density) =>
        Dp(density, HeaderTopDp) + LogoSizePx(screenHPx, density);

    public static int DockHeightPx(int screenHPx, double density, bool landscape)
    {
        if (!landscape) return Dp(density, DockPortraitDp);
        int byH = (int)Math.Round(screenHPx * 0.28);
        int lo = Dp(density, DockMinDp), hi = Dp(density, DockMaxDp);
        return Math.Max(lo, Math.Min(hi, byH));
    }

    public sealed class PosterZone
    {
        public int ZoneTopPx;
        public int ZoneBottomPx;
        public int PosterWPx;
        public int PosterHPx;
        public bool Fits;
    }

    public static PosterZone ComputePosterZone(int screenWPx, int screenHPx, double density, int bottomStackHPx, bool landscape)
    {
        var z = new PosterZone();
        z.ZoneTopPx = HeaderBottomPx(screenHPx, density) + Dp(density, ZoneTopGapDp);
        z.ZoneBottomPx = screenHPx - bottomStackHPx;

        int zoneH = z.ZoneBottomPx - z.ZoneTopPx;
        int available = zoneH - Dp(density, ZoneBottomGapDp) - Dp(density, TitleReserveDp);
        int capPx = (int)Math.Round(screenHPx * (landscape ? 0.58 : 0.38));
        if (available > capPx) available = capPx;
        z.Fits = available >= Dp(density, PosterMinDp);
        if (z.Fits)
        {
            z.PosterHPx = available;
            z.PosterWPx = (int)Math.Round(available * 2.0 / 3.0);
        }
        else
        {
            z.PosterHPx = 0;
            z.PosterWPx = 0;
        }
        return z;
    }

    public static int PosterXCentered(int screenWPx, int posterWPx) => (screenWPx - posterWPx) / 2;

    public static RectI CenteredPosterRect(int screenWPx, PosterZone z)
    {
        if (!z.Fits) return new RectI(0, 0, 0, 0);
        int x = PosterXCentered(screenWPx, z.PosterWPx);
        return new RectI(x, z.ZoneTopPx, z.PosterWPx, z.PosterHPx);
    }

    public static int BottomStackPx(int screenHPx, double density, bool landscape) =>
        DockHeightPx(screenHPx, density, landscape) + Dp(density, DockBottomPadDp);

    public sealed class DockLayout
    {
        public int DockTopPx;
        public int DockHPx;
        public RectI[] Cards = new RectI[4];
        public RectI Gear;
        public RectI Refresh;
    }

    public static DockLayout ComputeDock(int screenWPx, int screenHPx, double density, bool landscape)
    {
        int dockH = DockHeightPx(screenHPx, density, landscape);
        int dockTop = screenHPx - Dp(density, DockBottomPadDp) - dockH;

        int padX = Dp(density, 20);
        int contentW = screenWPx - padX - padX;
        int cardTotal = (int)Math.Round(contentW * 0.64);
        int ctrlBuffer = (int)Math.Round(contentW * 0.18);
        int pillStart = padX + ctrlBuffer;

        int ctrlSize = Math.Max(Dp(density, 32), (dockH - Dp(density, 8)) / 2);
        int pillEnd = pillStart + cardTotal - ctrlSize;
        int pillContentW = pillEnd - Dp(density, 10);
        int gap = Dp(density, 10);
        double cardW = (pillContentW - pillStart - gap * 3) / 4.0;

        var d = new DockLayout();
        d.DockTopPx = dockTop;
        d.DockHPx = dockH;

        for (int i = 0; i < 4; i++)
        {
            int cl = (int)Math.Round(pillStart + i * (cardW + gap));
            int cr = (int)Math.Round(pillStart + i * (cardW + gap) + cardW);
            d.Cards[i] = new RectI(cl, dockTop, cr - cl, dockH);
        }

        int col = pillEnd;
        d.Gear = new RectI(col, dockTop, ctrlSize, ctrlSize);
        d.Refresh = new RectI(col, dockTop + dockH - ctrlSize, ctrlSize, ctrlSize);
        return d;
    }
}
