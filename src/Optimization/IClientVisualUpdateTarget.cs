using UnityEngine;

namespace SelroFen.Optimization
{
    /// <summary>
    /// A client visual whose per-frame updates can be suspended while it is off screen.
    /// </summary>
    public interface IClientVisualUpdateTarget
    {
        bool TryGetVisualBounds(out Bounds bounds);
        void SetVisualUpdatesSuspended(bool suspended);
    }
}
