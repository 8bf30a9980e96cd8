using UnityEngine;

namespace SelroFen.Items
{
    /// <summary>
    /// An item type a Feralis companion can eat.
    /// </summary>
    public interface IFeralisFood
    {
        bool IsValid { get; }
        float EatingSeconds { get; }
        float BiteFraction { get; }
        int RestoreHealth { get; }
        GameObject WholePrefab { get; }
        GameObject BittenPrefab { get; }
        string Summary { get; }
    }
}
