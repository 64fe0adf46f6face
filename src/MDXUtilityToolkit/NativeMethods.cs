using System;

namespace MDXUtilityToolkit
{
    /// <summary>
    /// Win32 window message numbers and the word helpers used to unpack wParam and lParam.
    /// </summary>
    public static class NativeMethods
    {
        public enum WindowMessage : uint
        {
            // Misc messages
            Destroy = 0x0002,
            Size = 0x0005,
            Paint = 0x000F,
            Close = 0x0010,
            Quit = 0x0012,
            ActivateApplication = 0x001C,
            SetCursor = 0x0020,
            GetMinMax = 0x0024,
            NonClientHitTest = 0x0084,
            // Keyboard messages
            KeyDown = 0x0100,
            KeyUp = 0x0101,
            Character = 0x0102,
            SystemKeyDown = 0x0104,
            SystemKeyUp = 0x0105,
            SystemCommand = 0x0112,
            // Mouse messages
            MouseMove = 0x0200,
            LeftButtonDown = 0x0201,
            LeftButtonUp = 0x0202,
            LeftButtonDoubleClick = 0x0203,
            RightButtonDown = 0x0204,
            RightButtonUp = 0x0205,
            RightButtonDoubleClick = 0x0206,
            MiddleButtonDown = 0x0207,
            MiddleButtonUp = 0x0208,
            MiddleButtonDoubleClick = 0x0209,
            MouseWheel = 0x020A,
            XButtonDown = 0x020B,
            XButtonUp = 0x020C,
            XButtonDoubleClick = 0x020D,
            MouseFirst = LeftButtonDown,
            MouseLast = XButtonDoubleClick,
            // Sizing
            EnterMenuLoop = 0x0211,
            ExitMenuLoop = 0x0212,
            PowerBroadcast = 0x0218,
            EnterSizeMove = 0x0231,
            ExitSizeMove = 0x0232,
            CaptureChanged = 0x0215,
        }

        /// <summary>The low 16 bits as a signed value (client x of a mouse message).</summary>
        public static short LoWord(uint l)
        {
            return (short)(l & 0xFFFF);
        }

        /// <summary>The high 16 bits as a signed value (client y of a mouse message, wheel delta).</summary>
        public static short HiWord(uint l)
        {
            return (short)(l >> 16);
        }
    }
}
