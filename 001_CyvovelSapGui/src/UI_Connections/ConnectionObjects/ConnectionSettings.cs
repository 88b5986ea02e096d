using Cyvovel.Infra.Log;
using SAPFEWSELib;
using System;

namespace Cyvovel.SapGui.UI_Connections.ConnectionObjects
{
    /// <summary>
    /// Target connection that open sessions are matched against. Its constructor copies only part
    /// of ConnectionDetails.
    /// </summary>
    public class ConnectionSettings
    {
        private readonly static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public string ExePath { get; set; }
        public string Client { get; set; }
        public string SID { get; set; }
        public string User { get; set; }
        public string Password { get; set; }

        public string ExePathSapVisually { get; set; }

        public string ConnectionName { get; set; }

        public bool ContinueWithMultipleLogon { get; set; } = false;
        public bool UseSso { get; set; }
        public bool UseConnectionNameAsDefault {  get; set; }
        public string Language { get; set; }

        public ConnectionSettings()
        {
        }

        /// <summary>
        /// Check if connection details or connection settings are equals.
        /// </summary>
        public bool IsEqualTo(SapGuiSessionInfo sessionInfo)
        {
            try
            {
                // Matching narrows as data allows. If either user is empty, only the client is
                // compared. If SID is empty, client and user are compared. Otherwise SID, client
                // and user are compared. Users are compared case-insensitively; SID and client
                // compare exactly after trimming.
                if (string.IsNullOrEmpty(User) || string.IsNullOrEmpty(sessionInfo.User))
                {
                    logger.Info(LogCyvovelContext.SapGui, "ConnectionSettings User is empty");
                    return Client?.Trim() == sessionInfo.Client?.Trim();
                }
                if (string.IsNullOrEmpty(SID))
                {
                    logger.Info(LogCyvovelContext.SapGui, "ConnectionSettings SID is empty");
                    return Client?.Trim() == sessionInfo.Client?.Trim() && User.Trim().ToUpper() == sessionInfo.User.Trim().ToUpper();
                }
                return SID?.Trim() == sessionInfo.SystemName?.Trim() &&
                    Client?.Trim() == sessionInfo.Client?.Trim() && User.Trim().ToUpper() == sessionInfo.User.Trim().ToUpper();
            }
            catch
            {
                logger.Error(LogCyvovelContext.SapGui, "IsEqualTo SapGuiSessionInfo failed");
                // Any exception counts as a match, so a failing comparison never rejects a
                // session.
                return true;
            }
        }

        /// <summary>
        /// Check if connection details or connection settings are equals.
        /// </summary>
        public bool IsEqualTo(GuiSession guiSession)
        {
            try
            {
                if (string.IsNullOrEmpty(User) || string.IsNullOrEmpty(guiSession.Info.User))
                {
                    logger.Info(LogCyvovelContext.SapGui, $"ConnectionSettings User is empty Client{Client}=={guiSession.Info.Client}");
                    return Client?.Trim() == guiSession.Info.Client?.Trim();
                }
                // This overload has no empty-SID fallback, so an empty SID matches only an empty
                // system name.
                return SID?.Trim() == guiSession.Info.SystemName?.Trim() &&
                    Client?.Trim() == guiSession.Info.Client?.Trim() && User.Trim().ToUpper() == guiSession.Info.User.Trim().ToUpper();
            }
            catch (Exception ex)
            {
                logger.Error(ex, LogCyvovelContext.SapGui, "IsEqualTo GuiSession failed");
                // A session whose info cannot be read is not the target.
                return false;
            }
        }

        /// <summary>
        /// IpAddress, Port, routers, message server values and UseSapConnectionFromFile are not
        /// carried over. ContinueWithMultipleLogon stays false.
        /// </summary>
        public ConnectionSettings(ConnectionDetails connectionDetails)
        {
            User = connectionDetails.User;
            Password = connectionDetails.Password;
            ExePath = connectionDetails.ExePath;
            Client = connectionDetails.Client;
            SID = connectionDetails.SID;
            ConnectionName = connectionDetails.ConnectionName;
            ExePathSapVisually = connectionDetails.ExePathSapVisually;
            UseSso = connectionDetails.UseSso;
            UseConnectionNameAsDefault = connectionDetails.UseConnectionNameAsDefault;
            Language = connectionDetails.Language;
        }
    }
}
