/*
 * A ground ring, heading arrow, floating crystal and halo that Present lays out each frame from a
 * character's feet, size and facing. The ring is scaled to the radius. The crystal bobs and spins
 * above head height, and the halo copies the camera rotation. Create loads the prefab from
 * Resources and parents it.
 */
using UnityEngine;
namespace SelroFen.Visuals {
    public sealed class OwnedCharacterIndicatorView : MonoBehaviour {
        [SerializeField] Transform ground, heading, crystal, halo;
        [SerializeField, Min(0f)] float floatDistance = .09f, floatSpeed = 2.2f, crystalSpin = 18f;
        public static OwnedCharacterIndicatorView Create(Transform parent) {
            if (Application.isBatchMode) return null;
            var prefab = Resources.Load<OwnedCharacterIndicatorView>("Indicators/OwnedCharacterIndicator");
            if (prefab == null) { Debug.LogError("Missing Indicators/OwnedCharacterIndicator prefab."); return null; }
            return Instantiate(prefab, parent);
        }
        public void Present(Vector3 feet, float radius, float headHeight, Vector3 forward, Camera camera, float time) {
            transform.SetPositionAndRotation(feet, Quaternion.identity);
            ground.localPosition = Vector3.up * .065f; ground.localScale = Vector3.one * radius;
            // The vertical part of forward is dropped. A vertical or zero forward keeps the
            // previous heading.
            forward.y = 0f; if (forward.sqrMagnitude > .001f) heading.localRotation = Quaternion.LookRotation(forward, Vector3.up);
            // Hovers 0.7 above head height and bobs by ±floatDistance.
            crystal.localPosition = Vector3.up * (headHeight + .7f + Mathf.Sin(time * floatSpeed) * floatDistance);
            crystal.localRotation = Quaternion.Euler(0, time * crystalSpin + 45f, 0);
            if (camera != null) halo.rotation = camera.transform.rotation;
        }
    }
}
