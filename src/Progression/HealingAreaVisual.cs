/*
 * Cosmetic animation for a healing area: two rings spin in opposite directions around their local
 * up axis and a root pulses in scale, all skipped in batch mode.
 */
using UnityEngine;

namespace SelroFen.Progression
{
    [DisallowMultipleComponent]
    public sealed class HealingAreaVisual : MonoBehaviour
    {
        [SerializeField] private Transform pulseRoot;
        [SerializeField] private Transform outerRing;
        [SerializeField] private Transform innerRing;
        [SerializeField, Min(0f)] private float outerRotationSpeed = 24f;
        [SerializeField, Min(0f)] private float innerRotationSpeed = 38f;
        [SerializeField, Min(0f)] private float pulseAmount = 0.06f;
        [SerializeField, Min(.01f)] private float pulseSpeed = 2f;

        private Vector3 _baseScale = Vector3.one;

        private void Awake()
        {
            // The pulse scales relative to the scale set in the scene, captured once here.
            if (pulseRoot != null) _baseScale = pulseRoot.localScale;
        }

        private void Update()
        {
            if (Application.isBatchMode) return;
            if (outerRing != null) outerRing.Rotate(0f, outerRotationSpeed * Time.deltaTime, 0f, Space.Self);
            if (innerRing != null) innerRing.Rotate(0f, -innerRotationSpeed * Time.deltaTime, 0f, Space.Self);
            if (pulseRoot != null)
            {
                // With a pulseAmount of 0.06, the scale swings between 0.94 and 1.06 of the base.
                var scale = 1f + Mathf.Sin(Time.time * pulseSpeed) * pulseAmount;
                pulseRoot.localScale = _baseScale * scale;
            }
        }
    }
}
