using UnityEngine;

namespace SelroFen.Optimization
{
    /// <summary>
    /// Optional authored classification for camera-occluding props.
    ///
    /// Disable it when a prop should physically snap the camera. Enable it for props that should be temporarily
    /// hidden from the camera while they block the focused character or target.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("SelroFen/Camera/Camera Occlusion Obstacle")]
    public sealed class CameraOcclusionObstacle : MonoBehaviour
    {
        [Tooltip("Hide this prop for the gameplay camera when it blocks a character. Disable for solid camera obstacles.")]
        [SerializeField] private bool hideWhenObstructing = true;
        /// <summary>
        /// Disabling the component also vetoes hiding, and because it is still found in the
        /// parents, it stops automatic detection too.
        /// </summary>
        public bool HideWhenObstructing => enabled && hideWhenObstructing;
    }
}
