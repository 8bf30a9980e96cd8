/// <summary>
/// One species in the Feralis catalog: its ID and the Resources path of its definition.
/// </summary>
[System.Serializable]
public sealed class FeralisCatalogEntry
{
    public int id;
    public string resourcePath;
}
