namespace SelroFen.Audio
{
    /// <summary>
    /// The names are the footstep cue names.
    /// </summary>
    public enum FeralisSurface
    {
        Dirt,
        Grass,
        Water,
        Wood,
        Metal,
        Stone
    }
}
