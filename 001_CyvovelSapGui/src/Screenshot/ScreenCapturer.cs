using SolsaZaConnector;
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;

namespace Cyvovel.SapGui.Screenshot
{
    public class ScreenCapturer
    {
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        private static extern bool PrintWindow(IntPtr hWnd, IntPtr hdcBlt, int nFlags);

        private const int PW_RENDERFULLCONTENT = 0x00000002;

        /// <summary>
        /// A single window's bitmap is returned as captured; several are composited by screen
        /// position. An empty array reaches CombineBitmaps, which throws ArgumentException.
        /// </summary>
        public static Bitmap CaptureBitmap(ScreenshotWindowDataModel[] windows)
        {
            var bitMaps = new Bitmap[windows.Length];
            for (int i = 0; i < windows.Length; i++)
            {
                bitMaps[i] = CaptureWindow(windows[i]);
            }
            if (windows.Length == 1)
            {
                return bitMaps[0];
            }
            var combinedBitmap = CombineBitmaps(bitMaps, windows);
            Array.ForEach(bitMaps, bitmap => bitmap.Dispose());
            return combinedBitmap;
        }

        private static Bitmap CaptureWindow(ScreenshotWindowDataModel windowData)
        {
            // The size comes from the model, not from the window. If the model is stale, the
            // capture is cropped or padded.
            Bitmap bitmap = new Bitmap(windowData.Width, windowData.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                IntPtr hDC = g.GetHdc();
                PrintWindow(windowData.Hwnd, hDC, PW_RENDERFULLCONTENT);
                // The device context must be released before the Graphics is disposed.
                g.ReleaseHdc(hDC);
            }
            return bitmap;
        }

        private static Bitmap CombineBitmaps(Bitmap[] bitmaps, ScreenshotWindowDataModel[] windows)
        {
            if (bitmaps.Length != windows.Length || bitmaps.Length == 0)
            {
                throw new ArgumentException("Bitmaps and WindowData arrays must have the same length and cannot be empty.");
            }


            // Bounding box in screen coordinates. Example: windows at (100,50) sized 800x600 and
            // at (700,400) sized 400x300 give a 1000x650 canvas; the second is drawn at offset
            // (600,350).
            int minLeft = windows.Min(window => window.ScreenLeft);
            int minTop = windows.Min(window => window.ScreenTop);
            int maxRight = windows.Max(window => window.ScreenLeft + window.Width);
            int maxBottom = windows.Max(window => window.ScreenTop + window.Height);

            int combinedWidth = maxRight - minLeft;
            int combinedHeight = maxBottom - minTop;

            Bitmap combinedBitmap = new Bitmap(combinedWidth, combinedHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(combinedBitmap))
            {
                // Gaps between windows stay transparent. Where windows overlap, later array
                // entries are drawn over earlier ones.
                g.Clear(Color.Transparent);

                for (int i = 0; i < bitmaps.Length; i++)
                {
                    int offsetX = windows[i].ScreenLeft - minLeft;
                    int offsetY = windows[i].ScreenTop - minTop;
                    g.DrawImage(bitmaps[i], offsetX, offsetY);
                }
            }

            return combinedBitmap;
        }
    }
}
