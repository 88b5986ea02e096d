using System;

namespace PlayerLogic.WebPlayer
{
    /// <summary>Outcome of highlighting the element of one locator.</summary>
    public class HighlightElementByLocatorRunResult
    {
        public Guid? LocatorId { get; set; }
        public bool IsFound { get; set; }
        public string Message { get; set; }
    }
}
