using UnityEngine;

/// <summary>
/// One badge icon for a Feralis data category and key.
/// </summary>
[System.Serializable]
public sealed class FeralisDataBadgeEntry
{
    public string category;
    public string key;
    public Sprite sprite;
}
