/*
 * Draws a healing effect on a companion avatar from a strength, tint and glow value passed to
 * Present each frame. Present picks the avatar's largest visible skinned mesh and rebinds the mote
 * and star particle systems and a glow overlay whenever that choice changes. It then sizes the
 * particles and ground ring from the avatar's visual bounds and starts or stops emission as
 * strength crosses a small threshold. The overlay is a second SkinnedMeshRenderer sharing the
 * chosen mesh's bones, so it deforms with the animated body.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace SelroFen.Visuals
{
    /// <summary>
    /// Lightweight, reusable healing effect that follows the rigged skinned
    /// mesh without parenting particle systems to bones.
    ///
    /// Particles are bound to the live skinned mesh so green motes, upward
    /// stars, and the ground seal travel with the animated body. A native-size
    /// copy of the real mesh supplies a soft rim-lit vitality pass.
    /// The object can be instantiated dynamically at runtime.
    /// </summary>
    public sealed class FeralisHealingVfx : MonoBehaviour
    {
        /// <summary>
        /// Particles per second at full strength; Present multiplies these rates by the strength
        /// passed in.
        /// </summary>
        [SerializeField, Min(0f)] private float moteRate = 26f;
        [SerializeField, Min(0f)] private float starRate = 7f;
        [SerializeField] private ParticleSystem bodyMotes;
        [SerializeField] private ParticleSystem healingStars;
        [SerializeField] private ParticleSystem groundRing;
        [SerializeField] private Material bodyGlow;

        /// <summary>
        /// _skin is the renderer the effect is currently bound to; null means ConfigureBody uses
        /// its box fallback.
        /// </summary>
        private SkinnedMeshRenderer _skin;
        private SkinnedMeshRenderer _overlay;
        private MaterialPropertyBlock _block;
        private bool _emitting;

        public void Present(FeralisAvatarView avatar, float strength, Color tint, float glow)
        {
            // Without visual bounds there is nothing to size against, so any running effect is
            // cleared instead.
            if (Application.isBatchMode || !avatar.TryGetVisualBounds(out var bounds))
            { Clear(); return; }

            SkinnedMeshRenderer renderer = null;
            float largest = 0f;
            // Picks the enabled, active skinned renderer with the largest bounds, compared by the
            // squared size diagonal; non-skinned renderers are ignored.
            foreach (var candidate in avatar.ModelRenderers)
            {
                if (candidate is SkinnedMeshRenderer skinned && skinned.enabled &&
                    skinned.gameObject.activeInHierarchy &&
                    skinned.bounds.size.sqrMagnitude > largest)
                {
                    renderer = skinned;
                    largest = skinned.bounds.size.sqrMagnitude;
                }
            }
            // Rebinding happens only when the choice changes, including to null when no candidate
            // qualifies.
            if (renderer != _skin) Bind(renderer);

            // Sizes scale with the clamped height. A 2-unit body gives motes of 0.11 to 0.24 and
            // stars of 0.32 to 0.46, while a 0.2-unit body is treated as 0.5.
            float height = Mathf.Clamp(bounds.size.y, 0.5f, 3.5f);
            float moteScale = height * 0.055f;
            ConfigureBody(bodyMotes, bounds, moteScale, height * 0.12f, moteRate * strength, tint);
            ConfigureBody(healingStars, bounds, height * 0.16f, height * 0.23f,
                starRate * strength, Color.Lerp(tint, Color.white, 0.4f));

            // The ring sits just above the bottom of the bounds, centered horizontally. Its size
            // is the wider footprint axis times 0.95, held between 0.7 and 3.6.
            groundRing.transform.position = new Vector3(bounds.center.x, bounds.min.y + 0.035f, bounds.center.z);
            float ringWidth = Mathf.Clamp(Mathf.Max(bounds.size.x, bounds.size.z) * 0.95f, 0.7f, 3.6f);
            var ringMain = groundRing.main;
            ringMain.startSize = ringWidth;
            ringMain.startColor = new Color(tint.r, tint.g, tint.b, 0.45f * strength);
            var ringEmission = groundRing.emission;
            // The ring spawns new instances only above strength 0.1, while the systems play from
            // 0.02, so during a fade the ring can play with a zero rate.
            ringEmission.rateOverTime = strength > 0.1f ? 1.1f : 0f;

            // Play and Stop are issued only when strength crosses the threshold, not every frame.
            // Stopping with StopEmitting lets live particles finish.
            bool wanted = strength > 0.02f;
            if (wanted != _emitting)
            {
                _emitting = wanted;
                if (wanted)
                {
                    bodyMotes.Play(); healingStars.Play(); groundRing.Play();
                    // One ring is emitted at once instead of waiting for the slow 1.1-per-second
                    // rate.
                    groundRing.Emit(1);
                }
                else
                {
                    bodyMotes.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    healingStars.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    groundRing.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }

            if (_overlay != null)
            {
                // The property block sets per-renderer values without modifying the shared
                // bodyGlow material.
                _block ??= new MaterialPropertyBlock();
                // The overlay is shown only while emitting and while the skin it copies is itself
                // enabled.
                _overlay.enabled = wanted && _skin != null && _skin.enabled;
                _block.SetColor("_Color", new Color(tint.r, tint.g, tint.b, 1f));
                _block.SetFloat("_Alpha", 0.025f * strength);
                _block.SetColor("_RimColor", tint);
                _block.SetFloat("_RimIntensity", glow * 1.6f);
                _overlay.SetPropertyBlock(_block);
            }
        }

        private void ConfigureBody(
            ParticleSystem ps, Bounds bounds, float minSize, float maxSize,
            float rate, Color tint)
        {
            var main = ps.main;
            main.startSize = new ParticleSystem.MinMaxCurve(minSize, maxSize);
            main.startColor = tint;
            var emission = ps.emission;
            emission.rateOverTime = rate;

            // Without a skinned mesh, fall back to a box around the visual bounds.
            if (_skin == null)
            {
                var shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Box;
                // The box is placed in this object's local space at the bounds center and sized to
                // 80 percent of the bounds.
                shape.position = transform.InverseTransformPoint(bounds.center);
                shape.scale = bounds.size * 0.8f;
            }
        }

        private void Bind(SkinnedMeshRenderer skin)
        {
            // The old binding is stopped, hidden and its overlay removed before switching. A null
            // skin leaves the particle shapes untouched, and ConfigureBody then turns them into a
            // box.
            Clear();
            DestroyOverlay();
            _skin = skin;
            BindParticles(bodyMotes, skin);
            BindParticles(healingStars, skin);

            // Without a mesh or a glow material no overlay is built, but the particle binding
            // above still applies.
            if (skin == null || skin.sharedMesh == null || bodyGlow == null) return;
            var overlay = new GameObject("Healing body glow");
            overlay.layer = skin.gameObject.layer;
            // The overlay is parented under the skin, placed on its layer, and shares its mesh,
            // bones and root bone, so it is culled with the body and deforms with it.
            overlay.transform.SetParent(skin.transform, false);
            _overlay = overlay.AddComponent<SkinnedMeshRenderer>();
            _overlay.sharedMesh = skin.sharedMesh;
            _overlay.bones = skin.bones;
            _overlay.rootBone = skin.rootBone;
            _overlay.localBounds = skin.localBounds;
            _overlay.updateWhenOffscreen = false;
            // One glow material is assigned per submesh, with at least one, so every part of the
            // mesh gets the pass.
            var materials = new Material[Mathf.Max(1, skin.sharedMesh.subMeshCount)];
            for (int i = 0; i < materials.Length; i++) materials[i] = bodyGlow;
            _overlay.sharedMaterials = materials;
            // The overlay casts and receives no shadows and ignores probes, so it only adds the
            // rim glow.
            _overlay.shadowCastingMode = ShadowCastingMode.Off;
            _overlay.receiveShadows = false;
            _overlay.lightProbeUsage = LightProbeUsage.Off;
            _overlay.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }

        private static void BindParticles(ParticleSystem ps, SkinnedMeshRenderer skin)
        {
            if (skin == null) return;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer;
            shape.skinnedMeshRenderer = skin;
            shape.meshShapeType = ParticleSystemMeshShapeType.Triangle;
            // Particles spawn on mesh triangles, pushed slightly out along the normal. Position
            // and scale are reset in case the box fallback had changed them.
            shape.normalOffset = 0.035f;
            shape.position = Vector3.zero;
            shape.scale = Vector3.one;
        }

        public void Clear()
        {
            _emitting = false;
            // Unlike the Stop in Present, this removes live particles at once. _emitting is reset,
            // so the next Present with enough strength plays again.
            if (bodyMotes != null) bodyMotes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (healingStars != null) healingStars.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (groundRing != null) groundRing.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (_overlay != null) _overlay.enabled = false;
        }

        private void DestroyOverlay()
        {
            if (_overlay == null) return;
            // Object.Destroy cannot be used outside Play Mode, so edit-time cleanup uses
            // DestroyImmediate.
            if (Application.isPlaying) Object.Destroy(_overlay.gameObject);
            else Object.DestroyImmediate(_overlay.gameObject);
            _overlay = null;
        }

        private void OnDisable() { Clear(); }

        /// <summary>
        /// The overlay lives under the skin rather than under this object, so it has to be
        /// destroyed explicitly.
        /// </summary>
        private void OnDestroy() { DestroyOverlay(); }
    }
}
