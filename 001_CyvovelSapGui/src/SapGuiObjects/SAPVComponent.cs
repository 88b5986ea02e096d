using System;
using System.Drawing;
using NLog;
using Cyvovel.Infra.IoC;
using Cyvovel.Infra.Log;
using Cyvovel.SapGui.SapGuiPlayer;
using SAPFEWSELib;

namespace Cyvovel.SapGui.SapGuiObjects;

/// <summary>
/// Reads the common visual properties once at construction; each group is read separately so one
/// unsupported property does not lose the others.
/// </summary>
public class SAPVComponent : SAPComponent
{
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    private readonly SapGuiGlobalFunctions _sapGuiGlobalFunctions;

    public string AccTooltip { get; } = "";

    public bool Changeable { get; }

    public string DefaultTooltip { get; } = "";

    public int Height { get; }

    public string IconName { get; } = "";

    public string LeftLabelText { get; set; } = "";

    public string LeftLabelType { get; set; } = "";

    public int ScreenLeft { get; }

    public int ScreenTop { get; }

    public string Text { get; } = "";

    public string Tooltip { get; } = "";

    public int Width { get; }

    public SAPVComponent(GuiVComponent? component, bool initParent = true, string? componentType = null)
        : base(component, initParent, componentType)
    {
        _sapGuiGlobalFunctions = IocContainer.Resolve<SapGuiGlobalFunctions>();
        try
        {
            if (component != null)
            {
                try
                {
                    Tooltip = component.Tooltip;
                    ControlVisualDesc = DefaultTooltip = component.DefaultTooltip;
                }
                catch (Exception)
                {
                }
                try
                {
                    AccTooltip = component.AccTooltip;
                }
                catch (Exception)
                {
                }
                try
                {
                    Height = component.Height;
                    Width = component.Width;
                    ScreenLeft = component.ScreenLeft;
                    ScreenTop = component.ScreenTop;
                }
                catch (Exception)
                {
                }
                // This overwrites the value set in the first try block; if DefaultTooltip could
                // not be read it stays "".
                ControlVisualDesc = DefaultTooltip;
                Text = component.Text;
                // Trailing or leading blanks in the field are dropped from the compared value but
                // kept in Text.
                ComponentValue = Text.Trim();
                Changeable = component.Changeable;
                IconName = component.IconName;
            }
        }
        catch (Exception exception)
        {
            logger.Error(LogCyvovelContext.SapGui, $"SAPVComponent {exception}");
        }
    }

    public virtual Rectangle GetHighlightRectangle(string node = "", GuiVComponent guiVComponent = null)
    {
        // A zero width means the size could not be read or the element is not laid out, so the
        // parent's rectangle found through the tree is used, or an empty rectangle when the tree
        // has none.
        if (Width == 0)
        {
            Rectangle? rectangleOfParentByTree = _sapGuiGlobalFunctions.GetRectangleOfParentByTree(ParentId);
            return rectangleOfParentByTree ?? Rectangle.Empty;
        }
        return new Rectangle(ScreenLeft, ScreenTop, Width, Height);
    }
}
