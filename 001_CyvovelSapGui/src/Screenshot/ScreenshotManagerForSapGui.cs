using Cyvovel.Infra.Log;
using Cyvovel.SapGui.SapGuiObjects;
using Cyvovel.SapGui.SapGuiPlayer;
using CyvovelCommon.Player.PlayableScript;
using NLog;
using SAPFEWSELib;
using SolsaZaConnector;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Cyvovel.SapGui.Screenshot
{
    /// <summary>
    /// Screenshots of a SAP session: its windows (main window and open popups) are captured and
    /// combined by screen position into one base64 JPEG, optionally with a highlight rectangle
    /// around the element a step acts on.
    /// </summary>
    public class ScreenshotManagerForSapGui
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private const int HighlightPenWidth = 3;
        private static readonly Color HighlightColor = Color.Red;

        private readonly SapGuiGlobalFunctions _sapGuiGlobalFunctions;

        public ScreenshotManagerForSapGui(SapGuiGlobalFunctions sapGuiGlobalFunctions)
        {
            _sapGuiGlobalFunctions = sapGuiGlobalFunctions;
        }

        /// <summary>
        /// Captures every open window of the session. Null when there is no session or the
        /// capture fails.
        /// </summary>
        public SapScreenshot Capture(GuiSession session)
        {
            return CaptureWindows(session, null);
        }

        /// <summary>
        /// Captures the session with a highlight rectangle (screen coordinates). windowName
        /// ("wnd[1]") limits the capture to the windows up to that one, i.e. the window the
        /// action happened in and the windows under it.
        /// </summary>
        public SapScreenshot Capture(GuiSession session, Rectangle highlight, string windowName = null)
        {
            var screenshot = CaptureWindows(session, windowName);
            if (screenshot != null)
            {
                screenshot.Bitmap = DrawHighlightRectangle(screenshot, highlight);
            }
            return screenshot;
        }

        /// <summary>
        /// Draws the rectangle (screen coordinates) onto the screenshot and returns the new base64
        /// image. An empty rectangle or an unreadable image leaves the screenshot as it was.
        /// </summary>
        public string DrawHighlightRectangle(SapScreenshot screenshot, Rectangle rectangle)
        {
            if (screenshot == null)
            {
                return null;
            }
            if (rectangle.Width <= 0 || rectangle.Height <= 0 || string.IsNullOrEmpty(screenshot.Bitmap))
            {
                return screenshot.Bitmap;
            }
            try
            {
                using (var image = FromBase64(screenshot.Bitmap))
                {
                    using (var graphics = Graphics.FromImage(image))
                    using (var pen = new Pen(HighlightColor, HighlightPenWidth))
                    {
                        graphics.DrawRectangle(pen, rectangle.X - screenshot.minLeft, rectangle.Y - screenshot.minTop, rectangle.Width, rectangle.Height);
                    }
                    return ToBase64(image);
                }
            }
            catch (Exception ex)
            {
                logger.Warn(LogCyvovelContext.SapGui, "Highlight not drawn on the screenshot: " + ex.Message);
                return screenshot.Bitmap;
            }
        }

        /// <summary>
        /// Screen rectangle of what the instruction acts on: a tree node or a grid cell when the
        /// component is such a shell, else the component itself. Empty for no component.
        /// </summary>
        public Rectangle GetHighlightRectangle(GuiVComponent component, PlayableScriptWebInstruction instruction)
        {
            if (component == null)
            {
                return Rectangle.Empty;
            }
            try
            {
                if (component is GuiTree)
                {
                    var sapTree = _sapGuiGlobalFunctions.CreateSapComponent(component);
                    return sapTree.GetHighlightRectangle(instruction?.SapGuiNodeKey ?? "", component);
                }
                if (component is GuiGridView)
                {
                    var sapGridView = _sapGuiGlobalFunctions.CreateSapComponent(component);
                    return sapGridView.GetHighlightRectangle("", component);
                }
                var rectangle = new Rectangle(component.ScreenLeft, component.ScreenTop, component.Width, component.Height);
                if (rectangle.Width == 0)
                {
                    // Not laid out: the wrapper falls back to its parent's rectangle.
                    return _sapGuiGlobalFunctions.CreateSapComponent(component).GetHighlightRectangle("", component);
                }
                return rectangle;
            }
            catch (Exception ex)
            {
                logger.Warn(LogCyvovelContext.SapGui, "Highlight rectangle not read: " + ex.Message);
                return Rectangle.Empty;
            }
        }

        /// <summary>
        /// Scrolls the component into view before it is captured: a grid view is scrolled to its
        /// current cell row when that row is outside the visible rows, an APO grid to its current
        /// cell row. Other components are left as they are.
        /// </summary>
        public void EnsureComponentVisible(GuiVComponent component)
        {
            if (component == null)
            {
                return;
            }
            try
            {
                if (component is GuiGridView gridView)
                {
                    int row = gridView.CurrentCellRow;
                    if (row >= 0 && (row < gridView.FirstVisibleRow || row >= gridView.FirstVisibleRow + gridView.VisibleRowCount))
                    {
                        gridView.FirstVisibleRow = row;
                    }
                    return;
                }
                if (component is GuiApoGrid apoGrid)
                {
                    int row = apoGrid.CurrentCellRow;
                    if (row >= 0)
                    {
                        apoGrid.FirstVisibleRow = row;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn(LogCyvovelContext.SapGui, $"Component {component.Id} not scrolled into view: {ex.Message}");
            }
        }

        private SapScreenshot CaptureWindows(GuiSession session, string windowName)
        {
            if (session == null)
            {
                return null;
            }
            try
            {
                var windows = GetWindows(session, windowName);
                if (windows.Count == 0)
                {
                    logger.Warn(LogCyvovelContext.SapGui, "Screenshot skipped: the session has no window to capture");
                    return null;
                }
                using (var bitmap = ScreenCapturer.CaptureBitmap(windows.ToArray()))
                {
                    return new SapScreenshot
                    {
                        minLeft = windows.Min(w => w.ScreenLeft),
                        minTop = windows.Min(w => w.ScreenTop),
                        Bitmap = ToBase64(bitmap)
                    };
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.SapGui, "Failed to capture the SAP session");
                return null;
            }
        }

        /// <summary>
        /// The session's windows in window order (wnd[0] first), up to windowName when given.
        /// </summary>
        private static List<ScreenshotWindowDataModel> GetWindows(GuiSession session, string windowName)
        {
            int lastWindow = WindowIndex(windowName);
            var windows = new List<ScreenshotWindowDataModel>();
            var children = session.Children;
            for (int i = 0; i < children.Count; i++)
            {
                if (!(children.ElementAt(i) is GuiFrameWindow window))
                {
                    continue;
                }
                if (lastWindow >= 0 && WindowIndex(window.Name) > lastWindow)
                {
                    continue;
                }
                if (window.Width <= 0 || window.Height <= 0)
                {
                    continue;
                }
                windows.Add(new ScreenshotWindowDataModel
                {
                    Hwnd = new IntPtr(window.Handle),
                    ScreenLeft = window.ScreenLeft,
                    ScreenTop = window.ScreenTop,
                    Width = window.Width,
                    Height = window.Height
                });
            }
            return windows;
        }

        /// <summary>
        /// K of a window name "wnd[K]"; -1 for no or another name.
        /// </summary>
        private static int WindowIndex(string windowName)
        {
            if (string.IsNullOrEmpty(windowName))
            {
                return -1;
            }
            var match = Regex.Match(windowName, @"wnd\[(\d+)\]");
            return match.Success ? int.Parse(match.Groups[1].Value) : -1;
        }

        private static Bitmap FromBase64(string base64)
        {
            using (var stream = new MemoryStream(Convert.FromBase64String(base64)))
            using (var image = Image.FromStream(stream))
            {
                // A copy in 32 bpp, so it can be drawn on whatever the source format was.
                var bitmap = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.DrawImage(image, 0, 0, image.Width, image.Height);
                }
                return bitmap;
            }
        }

        private static string ToBase64(Image image)
        {
            using (var stream = new MemoryStream())
            {
                image.Save(stream, ImageFormat.Jpeg);
                return Convert.ToBase64String(stream.ToArray());
            }
        }
    }
}
