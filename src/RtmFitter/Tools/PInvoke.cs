/*
 * Declarations for calling the user32 functions SystemParametersInfo and keybd_event. Constants
 * are provided to pass them: a screen-saver-timeout action code, the left Shift key code and the
 * key-up flag.
 */
using System.Runtime.InteropServices;

namespace RtmFitter.Tools
{
    static class PInvoke
    {
        public const int SPI_SETSCREENSAVETIMEOUT = 15;
        [DllImport("user32.dll")]
        public static extern int SystemParametersInfo(int uAction,
           int uParam,
           int lpvParam,
           int fuWinIni);

        public const byte VK_LSHIFT = 0xA0;
        public const int KEYEVENTF_KEYUP = 0x0002;

        [DllImport("user32")]
        public static extern void keybd_event(
          byte bVirtualKey,
          byte bScanCode,
          int dwFlags,
          int dwExtraInfo
        );
    }
}
