using System;
using System.Collections.Generic;

namespace Cyvovel.SapGui.UI_Connections.ConnectionObjects
{
    [Serializable]
    public class ConnectionDetails
    {
        public string SID { get; set; }
        public string IpAddress { get; set; }
        public string Port { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public string Language { get; set; }
        public string ExePath { get; set; }
        public string Client { get; set; }
        public string SymbolicSystemName { get; set; } //Used for Message server based connections.
        public string LogonGroup { get; set; } //Parameter that defines the server group to which client programs are assigned.
        public string MessageServerHostName { get; set; } //Server node of the message server (message server's host ID).
        public string MessageServerPort { get; set; } // Listening port (port number) of the message server
        public List<string> Routers { get; set; }
        public bool UseSapConnectionFromFile { get; set; }

        public string ExePathSapVisually { get; internal set; }
        public string ConnectionName { get; internal set; }
        public bool UseSso { get; set; }
        public bool UseConnectionNameAsDefault { get; set; }



        /// <summary>
        /// Fills properties from a key=value text file on the desktop. It returns OK whenever the
        /// file exists, even if no line matched. A missing file leaves every property unchanged.
        /// </summary>
        public SapGuiConnectionStatus TakeConnectionFromFile()
        {
            // Get the Desktop path
            string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            string filePath = System.IO.Path.Combine(desktopPath, "SB-Internal-mode.txt");

            if (System.IO.File.Exists(filePath))
            {
                string[] lines = System.IO.File.ReadAllLines(filePath);

                foreach (var line in lines)
                {
                    // A line needs exactly one '='. A value that itself contains '=' splits into
                    // more parts, so that line is skipped.
                    var split = line.Split('=');
                    if (split.Length == 2)
                    {
                        var key = split[0].Trim();
                        var value = split[1].Trim();

                        // Keys are case-sensitive and unknown keys are ignored. If a key repeats,
                        // the last line wins.
                        switch (key)
                        {
                            case "IpAddress":
                                this.IpAddress = value;
                                break;

                            case "Port":
                                this.Port = value;
                                break;

                            case "UseSapConnectionFromFile":
                                // bool.Parse accepts only "true" or "false", in any case. Any
                                // other value throws out of this method, leaving the fields set by
                                // earlier lines in place.
                                this.UseSapConnectionFromFile = bool.Parse(value);
                                break;

                            case "SymbolicSystemName":
                                this.SymbolicSystemName = value;
                                break;

                            case "LogonGroup":
                                this.LogonGroup = value;
                                break;

                            case "User":
                                this.User = value;
                                break;

                            case "Password":
                                this.Password = value;
                                break;

                            case "Language":
                                this.Language = value;
                                break;

                            case "Client":
                                this.Client = value;
                                break;

                            case "SID":
                                this.SID = value;
                                break;
                            case "ConnectionName":
                                this.ConnectionName = value;
                                break;
                        }
                    }
                }
                return SapGuiConnectionStatus.OK;
            }
            return SapGuiConnectionStatus.FAILED_CONNECT_FILE_NOT_EXIST;
        }

    }
}
