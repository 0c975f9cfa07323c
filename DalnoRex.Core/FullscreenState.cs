namespace DalnoRex.Core;

public sealed class FullscreenState
{
    public bool IsFullscreen { get; private set; }
    public int SavedX { get; private set; }
    public int SavedY { get; private set; }
    public int SavedWidth { get; private set; }
    public int SavedHeight { get; private set; }
    public int SavedWindowState { get; private set; }
    public int SavedBorderStyle { get; private set; }

    public bool TryEnter(int x, int y, int width, int height, int windowState, int borderStyle,
        int screenX, int screenY, int screenWidth, int screenHeight,
        out int targetX, out int targetY, out int targetWidth, out int targetHeight)
    {
        targetX = screenX;
        targetY = screenY;
        targetWidth = screenWidth;
        targetHeight = screenHeight;
        if (IsFullscreen) return false;
        SavedX = x;
        SavedY = y;
        SavedWidth = width;
        SavedHeight = height;
        SavedWindowState = windowState;
        SavedBorderStyle = borderStyle;
        IsFullscreen = true;
        return true;
    }

    public bool TryExit(out int x, out int y, out int width, out int height, out int windowState, out int borderStyle)
    {
        x = SavedX;
        y = SavedY;
        width = SavedWidth;
        height = SavedHeight;
        windowState = SavedWindowState;
        borderStyle = SavedBorderStyle;
        if (!IsFullscreen) return false;
        IsFullscreen = false;
        return true;
    }
}
