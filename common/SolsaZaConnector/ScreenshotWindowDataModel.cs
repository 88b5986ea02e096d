using System;

namespace SolsaZaConnector
{
    /// <summary>A window to capture and where it is on the screen.</summary>
    public class ScreenshotWindowDataModel
    {
        public IntPtr Hwnd { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int ScreenLeft { get; set; }
        public int ScreenTop { get; set; }
    }
}
