using SAPFEWSELib;
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace SolsaZaConnector
{
    /// <summary>
    /// Gets the SAP GUI scripting engine the way a script does: GetObject("SAPGUI").GetScriptingEngine.
    /// </summary>
    public static class Connector
    {
        private const string SapGuiMoniker = "SAPGUI";

        /// <summary>
        /// The running SAP GUI's scripting engine, or null. Never throws; what happened is put
        /// into outputMessage.
        /// </summary>
        public static GuiApplication Connect(ref string outputMessage)
        {
            try
            {
                object sapGui = Marshal.BindToMoniker(SapGuiMoniker);
                if (sapGui == null)
                {
                    outputMessage = "SAP GUI is not running (no SAPGUI object)";
                    return null;
                }

                object engine = sapGui.GetType().InvokeMember("GetScriptingEngine", BindingFlags.InvokeMethod, null, sapGui, null);
                if (engine is GuiApplication application)
                {
                    outputMessage = "Connected to the SAP GUI scripting engine";
                    return application;
                }

                outputMessage = "SAP GUI returned no scripting engine (scripting may be disabled)";
                return null;
            }
            catch (Exception ex)
            {
                outputMessage = "Could not get the SAPGUI object: " + (ex.InnerException ?? ex).Message;
                return null;
            }
        }
    }
}
