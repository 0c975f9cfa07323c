// Stand-in: LibVLCSharp.WinForms is not served by NuGet here. This VideoView is a plain Control that
// hands its window to the MediaPlayer (XWindow on Linux, Hwnd on Windows) whenever both exist.
using System.Windows.Forms;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WinForms;

public class VideoView : Control
{
    private MediaPlayer? _player;

    public MediaPlayer? MediaPlayer
    {
        get => _player;
        set
        {
            if (ReferenceEquals(_player, value)) return;
            Bind(IntPtr.Zero);
            _player = value;
            Bind(IsHandleCreated ? Handle : IntPtr.Zero);
        }
    }

    private void Bind(IntPtr window)
    {
        if (_player == null) return;
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) _player.Hwnd = window;
        else
        {
            // libVLC's own X window would otherwise take the keys and clicks meant for this control.
            _player.EnableKeyInput = _player.EnableMouseInput = false;
            _player.XWindow = (uint)window.ToInt64();
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Bind(Handle);
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        Bind(IntPtr.Zero);
        base.OnHandleDestroyed(e);
    }
}
