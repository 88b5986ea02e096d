namespace Cyvovel.SapGui.Screenshot
{
    public class SapScreenshot
    {
        public int minLeft { get; set; }
        public int minTop { get; set; }
        /// <summary>
        /// Defaults to an empty string, so it is never null unless set.
        /// </summary>
        public string Bitmap { get; set; } = "";
    }
}
