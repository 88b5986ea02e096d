namespace BririTia.Interfaces
{
    public enum AiType
    {
        /// <summary>
        /// The only member and the zero value, so an unset AiType reads as Gemini.
        /// </summary>
        Gemini
    }
}
