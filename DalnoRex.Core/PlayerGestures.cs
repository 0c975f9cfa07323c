namespace DalnoRex.Core
{
    public static class PlayerGestures
    {
        public const int WmKeyDown = 0x0100;
        public const int WmSysKeyDown = 0x0104;
        public const int WmLButtonDblClk = 0x0203;
        public const int WmXButtonDown = 0x020B;
        public const int WmAppCommand = 0x0319;
        public const int VkEscape = 0x1B;
        public const int VkF = 0x46;
        public const int XButton1 = 1;
        public const int XButton2 = 2;
        public const int AppCommandBrowserBackward = 1;
        public const double ChromeIdleHideSeconds = 3.0;

        public static PlayerGestureAction DecideKey(int virtualKey, bool isFullscreen)
        {
            return virtualKey switch
            {
                VkEscape => isFullscreen ? PlayerGestureAction.ExitFullscreen : PlayerGestureAction.ClosePlayer,
                VkF => PlayerGestureAction.ToggleFullscreen,
                _ => PlayerGestureAction.None,
            };
        }

        public static PlayerGestureAction DecideBack(bool isFullscreen)
        {
            return isFullscreen
                ? PlayerGestureAction.ExitFullscreen
                : PlayerGestureAction.ClosePlayer;
        }

        /// <summary>
        /// <see cref="XButton1"/>: Back.
        /// <see cref="AppCommandBrowserBackward"/> em APPCOMMAND (lParam hi-word low 12 bits).
        /// </summary>
        public static PlayerGestureAction DecideMessage(int msg, long wParam, long lParam, bool isFullscreen)
        {
            switch (msg)
            {
                case WmKeyDown:
                case WmSysKeyDown:
                    return DecideKey((int)(wParam & 0xFFFF), isFullscreen);
                case WmXButtonDown:
                {
                    int which = (int)((wParam >> 16) & 0xFFFF);
                    return which == XButton1 ? DecideBack(isFullscreen) : PlayerGestureAction.None;
                }
                case WmAppCommand:
                {
                    int cmd = (int)((lParam >> 16) & 0x0FFF);
                    return cmd == AppCommandBrowserBackward
                        ? DecideBack(isFullscreen)
                        : PlayerGestureAction.None;
                }
                case WmLButtonDblClk:
                    return PlayerGestureAction.ToggleFullscreen;
                default:
                    return PlayerGestureAction.None;
            }
        }

        public static bool ChromeVisible(bool isFullscreen, double idleSeconds)
        {
            return !isFullscreen || idleSeconds < ChromeIdleHideSeconds;
        }
    }
}
