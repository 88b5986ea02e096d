using System;
using System.IO;

namespace CyvovelCommon.Utils
{
    /// <summary>
    /// Keeps a local copy of screenshots: &lt;local application data&gt;/Cyvovel/Screenshots/&lt;folder&gt;/&lt;id&gt;.jpg.
    /// </summary>
    public static class LocalScreenshotsUtil
    {
        public static string ScreenshotsRoot =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cyvovel", "Screenshots");

        /// <summary>Writes the base64 JPEG image; an empty image or id writes nothing.</summary>
        public static void SaveScreenshotsLocally(string screenshotBase64, string screenshotId, string folder)
        {
            if (string.IsNullOrEmpty(screenshotBase64) || string.IsNullOrEmpty(screenshotId))
            {
                return;
            }
            var directory = Path.Combine(ScreenshotsRoot, folder ?? string.Empty);
            Directory.CreateDirectory(directory);
            File.WriteAllBytes(Path.Combine(directory, screenshotId + ".jpg"), Convert.FromBase64String(screenshotBase64));
        }
    }
}
