using System;

namespace Cyvovel.SapGui.UI_Connections.ConnectionObjects
{
    /// <summary>
    /// Offers the three usual exception constructors, including one that wraps an inner exception.
    /// </summary>
    public class SapGuiConnectionException : Exception
    {
        public SapGuiConnectionException()
        {
        }

        public SapGuiConnectionException(string message)
            : base(message)
        {
        }

        public SapGuiConnectionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
