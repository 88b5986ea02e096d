using Cyvovel.Infra.Log;
using Cyvovel.SapGui.RecorderLogic.Builders;
using Cyvovel.SapGui.Screenshot;
using Cyvovel.SapGui.SapGuiPlayer;
using NLog;
using PlayerLogic.Interfaces;
using SAPFEWSELib;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Cyvovel.SapGui.Listeners
{
    /// <summary>
    /// Element capture mode: while it runs, the SAP element under the mouse is highlighted, and a
    /// click records a capture step for it (with its cell or node when the element is a grid or
    /// tree). The session UI is locked by the caller before it starts, so the click does not act
    /// in SAP; it is unlocked again when the capture is cancelled.
    /// </summary>
    public class CaptureAndHighlightElement
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private const int PollIntervalMs = 100;
        private const int VK_LBUTTON = 0x01;

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT point);

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);
        private const int StopTimeoutMs = 2000;

        private readonly IRecorderLogic _recorderLogic;
        private readonly SapGuiHandler _sapGuiHandler;
        private readonly SapGuiInstructionBuilder _instructionBuilder;
        private readonly ScreenshotManagerForSapGui _screenshotManagerForSapGui;

        private volatile bool _cancelled;
        private Thread _hoverThread;

        private GuiVComponent _hovered;
        private string _hoveredId = "";
        private string _hoveredNodeKey = "";

        public CaptureAndHighlightElement(IRecorderLogic recorderLogic, SapGuiHandler sapGuiHandler, SapGuiInstructionBuilder instructionBuilder,
            ScreenshotManagerForSapGui screenshotManagerForSapGui)
        {
            _recorderLogic = recorderLogic;
            _sapGuiHandler = sapGuiHandler;
            _instructionBuilder = instructionBuilder;
            _screenshotManagerForSapGui = screenshotManagerForSapGui;
        }

        /// <summary>
        /// Starts the hover loop on a background STA thread (the scripting objects are COM).
        /// </summary>
        public void Start()
        {
            _cancelled = false;
            _hoverThread = new Thread(HoverLoop) { IsBackground = true, Name = "SapGuiCaptureElement" };
            _hoverThread.SetApartmentState(ApartmentState.STA);
            _hoverThread.Start();
        }

        /// <summary>
        /// Stops the hover loop, removes the highlight and unlocks the session UI.
        /// </summary>
        public void CancelActivity()
        {
            _cancelled = true;
            if (_hoverThread != null && _hoverThread != Thread.CurrentThread)
            {
                _hoverThread.Join(StopTimeoutMs);
            }
            RemoveHighlight();
            try
            {
                _sapGuiHandler.GuiSession?.UnlockSessionUI();
            }
            catch (Exception ex)
            {
                Logger.Warn(LogCyvovelContext.Plugin, "Session UI not unlocked after capture: " + ex.Message);
            }
        }

        private void HoverLoop()
        {
            bool wasPressed = false;
            while (!_cancelled)
            {
                try
                {
                    var session = _sapGuiHandler.GuiSession;
                    if (session != null)
                    {
                        GetCursorPos(out POINT position);
                        HighlightAt(session, position.X, position.Y);

                        // A click is a press followed by its release over an element.
                        bool pressed = (GetAsyncKeyState(VK_LBUTTON) & 0x8000) != 0;
                        if (wasPressed && !pressed && _hovered != null)
                        {
                            CaptureHovered();
                        }
                        wasPressed = pressed;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Debug(LogCyvovelContext.Plugin, "Capture element: " + ex.Message);
                }
                Thread.Sleep(PollIntervalMs);
            }
        }

        /// <summary>
        /// Highlights the element at the screen position; the previous one is switched off when
        /// the mouse leaves it.
        /// </summary>
        private void HighlightAt(GuiSession session, int x, int y)
        {
            var hit = session.FindByPosition(x, y, false);
            string id = hit != null && hit.Count > 0 ? hit.ElementAt(0) as string : null;
            string nodeKey = hit != null && hit.Count > 1 ? hit.ElementAt(1) as string ?? "" : "";
            if (string.IsNullOrEmpty(id))
            {
                RemoveHighlight();
                return;
            }
            if (id == _hoveredId && nodeKey == _hoveredNodeKey)
            {
                return;
            }
            RemoveHighlight();
            if (session.FindById(id, false) is GuiVComponent component)
            {
                if (string.IsNullOrEmpty(nodeKey))
                {
                    component.Visualize(true);
                }
                else
                {
                    component.Visualize(true, nodeKey);
                }
                _hovered = component;
                _hoveredId = id;
                _hoveredNodeKey = nodeKey;
            }
        }

        private void RemoveHighlight()
        {
            var previous = _hovered;
            _hovered = null;
            _hoveredId = "";
            _hoveredNodeKey = "";
            try
            {
                previous?.Visualize(false);
            }
            catch (Exception ex)
            {
                Logger.Debug(LogCyvovelContext.Plugin, "Highlight not removed: " + ex.Message);
            }
        }

        /// <summary>
        /// Records a capture step for the hovered element and hands it to the recorder logic.
        /// </summary>
        private void CaptureHovered()
        {
            var component = _hovered;
            var nodeKey = _hoveredNodeKey;
            try
            {
                Logger.Info(LogCyvovelContext.Plugin, $"Capture element {component.Id} {nodeKey}");
                // The highlight would show in the screenshot, so it is switched off first.
                RemoveHighlight();
                var instruction = _instructionBuilder.CreateInstructionForCaptureElement(component, "", nodeKey);
                if (instruction.Screenshot != null)
                {
                    instruction.Screenshot.Bitmap = _screenshotManagerForSapGui.DrawHighlightRectangle(instruction.Screenshot, instruction.HighlightRectangle);
                }
                _recorderLogic.PassEventToQueue(instruction.ConvertToSapGuiAction());
            }
            catch (Exception ex)
            {
                Logger.Error(ex, LogCyvovelContext.Plugin, "Capture element failed");
            }
        }
    }
}
