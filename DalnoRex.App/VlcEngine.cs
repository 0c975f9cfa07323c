using LibVLCSharp.Shared;

namespace DalnoRex.App;

internal enum SurfaceMode { Large, Mini, Fullscreen }

/// <summary>O único LibVLC do processo, criado no primeiro uso; se o motor não carregar, lança.</summary>
internal static class VlcEngine
{
    private static LibVLC? _instance;

    public static LibVLC Instance
    {
        get
        {
            if (_instance != null) return _instance;
            LibVLCSharp.Shared.Core.Initialize();
            return _instance = new LibVLC();
        }
    }
}
