namespace CyvovelCommon.Player.PlayableScript
{
    /// <summary>Recorded position and size of an element, relative to its window.</summary>
    public class ElementLocationData
    {
        public int ElementX { get; set; }
        public int ElementY { get; set; }
        public int ElementWidth { get; set; }
        public int ElementHeight { get; set; }
        public float BrowserZoomLevel { get; set; }
    }
}
