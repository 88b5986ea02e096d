using System;
using SAPFEWSELib;

namespace Cyvovel.SapGui.SapGuiObjects
{
    public class SapOkCodeField : SAPVComponent
    {
        public SapOkCodeField(GuiOkCodeField guiOkCode) : base(guiOkCode)
        {
            // The description is fixed, so every OK code field is recorded the same way and only
            // the entered text varies.
            ControlVisualDesc = "Transaction";
            ComponentValue = guiOkCode.Text.Trim();
        }
    }
}
