// Stand-in for the LibVLCSharp.WinForms package (not served here): a VideoView control whose
// MediaPlayer draws its video into the control's own window, given to libvlc as an HWND on
// Windows and as an X11 window id under Mono on X11.
using System.Windows.Forms;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WinForms;

public class VideoView : Control
{
    private MediaPlayer? _mediaPlayer;

    public MediaPlayer? MediaPlayer
    {
        get => _mediaPlayer;
        set
        {
            _mediaPlayer = value;
            if (IsHandleCreated)
            {
                Attach();
            }
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Attach();
    }

    private void Attach()
    {
        if (_mediaPlayer is null)
        {
            return;
        }
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            _mediaPlayer.Hwnd = Handle;
        }
        else
        {
            // Mono's WinForms on X11 hands out X window ids as control handles.
            _mediaPlayer.XWindow = (uint)Handle;
        }
    }
}
