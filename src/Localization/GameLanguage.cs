namespace SelroFen.Localization
{
    /// <summary>
    /// Saved as its int value in player preferences.
    /// </summary>
    public enum GameLanguage
    {
        Spanish,
        English
    }
}
