namespace SelroFen.Audio
{
    /// <summary>
    /// Values index the volume table and the settings sliders; the names are the saved preference
    /// keys.
    /// </summary>
    public enum FeralisAudioBus
    {
        Master,
        Music,
        Ambience,
        UI,
        Effects,
        Voices
    }
}
