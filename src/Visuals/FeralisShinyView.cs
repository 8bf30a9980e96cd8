/*
 * Recolors fur palette entries on renderers whose materials use the Malbers/Color4x4 shader by
 * writing per-slot MaterialPropertyBlocks, and plays a sparkle particle system with it.
 * FeralisShinyPreview keeps each block it overwrote so RestorePalette can put the renderer back
 * before every reapply and on disable. Inspector edits only raise a flag that the next Update
 * consumes. FeralisShinyView adds one preview at runtime and drives it from appearance data: it
 * copies the hue, saturation and brightness values, aims the sparkles at the first active skinned
 * mesh, then calls ApplyPreview.
 */
using System.Linq;
using SelroFen.Feralis;
using UnityEngine;
namespace SelroFen.Visuals {
    [ExecuteAlways, DisallowMultipleComponent]
    public sealed class FeralisShinyPreview : MonoBehaviour {
        [Header("Shiny / vista previa")] public bool shiny = true;
        [Range(-180f, 180f)] public float hueShift = 170f;
        [Range(0f, 2f)] public float saturation = 1.15f;
        [Range(0f, 2f)] public float brightness = 1f;
        [Range(0f, 1f), Tooltip("Permite colorear pelajes casi grises.")] public float minimumSaturation = .5f;
        [Tooltip("Aclara pelajes negros antes de cambiar su tono."), Range(0f, .6f)] public float shadowLift;
        [Tooltip("Casillas de la paleta Malbers que se recolorean. Ojos, boca y dientes quedan fuera.")] public int[] paletteSlots = { 1, 2, 3, 4, 6, 7, 10, 13 };
        public Renderer[] targets = System.Array.Empty<Renderer>();
        [Header("Destellos All In 1 VFX")] public ParticleSystem sparkles;
        public bool showSparkles = true;
        [Tooltip("Anima los destellos sin Play cuando este prefab esta abierto o seleccionado.")] public bool previewParticlesInEditor = true;
        /// <summary>
        /// Set by OnValidate and cleared by the next Update, so edits are reapplied outside the
        /// validation callback.
        /// </summary>
        bool _pending;
        /// <summary>
        /// Holds one entry per renderer material slot that ApplyPreview tinted. RestorePalette
        /// writes them back and clears the list, so it never mixes entries from two passes.
        /// </summary>
        readonly System.Collections.Generic.List<OriginalBlock> _originals = new();
        /// <summary>
        /// HadBlock records whether the slot carried any overrides before tinting. If it did not,
        /// the restore passes null to clear the slot rather than writing an empty block.
        /// </summary>
        sealed class OriginalBlock { public Renderer Renderer; public int Slot; public MaterialPropertyBlock Block; public bool HadBlock; }
        void OnEnable() { ApplyPreview(); }
        void OnValidate() { _pending = true; }
        void Update() { if (_pending) ApplyPreview(); }
        [ContextMenu("Actualizar vista shiny")] public void ApplyPreview() {
            // Restoring first makes a repeated call tint from the material colors again instead of
            // shifting an already shifted block. Every early return leaves the renderers at their
            // originals.
            _pending = false; RestorePalette();
            if (Application.isBatchMode || !isActiveAndEnabled || !shiny) { StopSparkles(); return; }
            if (targets != null) foreach (var renderer in targets) {
                if (renderer == null) continue;
                var materials = renderer.sharedMaterials;
                for (var slot = 0; slot < materials.Length; slot++) {
                    var palette = materials[slot];
                    if (palette == null || palette.shader.name != "Malbers/Color4x4") continue;
                    var original = new MaterialPropertyBlock(); renderer.GetPropertyBlock(original, slot);
                    _originals.Add(new() { Renderer = renderer, Slot = slot, Block = original, HadBlock = !original.isEmpty });
                    // A second read gives a separate copy that keeps any other overrides on the
                    // slot, so only the listed colors change.
                    var tinted = new MaterialPropertyBlock(); renderer.GetPropertyBlock(tinted, slot);
                    if (paletteSlots != null) foreach (var number in paletteSlots) {
                        // Only slot numbers 1 to 16 become _Color1.._Color16 property ids.
                        // Anything else is ignored.
                        if (number < 1 || number > 16) continue;
                        var property = Shader.PropertyToID("_Color" + number);
                        // The source color comes from the shared material, not from an existing
                        // override, so the shift is always relative to the authored palette.
                        if (palette.HasProperty(property)) tinted.SetColor(property, ShiftColor(palette.GetColor(property)));
                    }
                    renderer.SetPropertyBlock(tinted, slot);
                }
            }
            if (!showSparkles) { StopSparkles(); return; }
            // Sparkles start only in play mode. In edit mode this path neither plays nor stops
            // them.
            if (Application.isPlaying && sparkles != null && !sparkles.isPlaying) sparkles.Play();
        }
        public Color ShiftColor(Color source) {
            Color.RGBToHSV(source, out var h, out var sat, out var value);
            // Example: a hue of 0.9 with hueShift 170 gives Repeat(0.9 + 0.472, 1) ≈ 0.372.
            // Saturation is raised to at least minimumSaturation, and shadowLift is added to value
            // before brightness multiplies it; both results are clamped to 0..1.
            var shifted = Color.HSVToRGB(Mathf.Repeat(h + hueShift / 360f, 1f), Mathf.Clamp01(Mathf.Max(minimumSaturation, sat * saturation)), Mathf.Clamp01((value + shadowLift) * brightness));
            shifted.a = source.a; return shifted;
        }
        void RestorePalette() {
            // Renderers destroyed since tinting are skipped.
            foreach (var original in _originals) if (original.Renderer != null) original.Renderer.SetPropertyBlock(original.HadBlock ? original.Block : null, original.Slot);
            _originals.Clear();
        }
        void StopSparkles() { if (sparkles != null) sparkles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); }
        void OnDisable() { RestorePalette(); StopSparkles(); }
    }
    [DisallowMultipleComponent]
    public sealed class FeralisShinyView : MonoBehaviour {
        FeralisShinyPreview _preview;
        FeralisAppearanceData _appearance;
        Renderer _firstRenderer;
        bool _configured;
        public void Apply(FeralisAvatarView avatar, FeralisAppearanceData appearance) {
            if (Application.isBatchMode) return;
            var firstRenderer = avatar.ModelRenderers.FirstOrDefault();
            // Only the first renderer is compared to detect a model change. An equal appearance on
            // the same first renderer skips the rebuild.
            if (_configured && firstRenderer == _firstRenderer && appearance.Equals(_appearance)) return;
            _configured = true; _appearance = appearance; _firstRenderer = firstRenderer;
            // Disabling runs the preview's OnDisable, which restores the palette and stops the
            // sparkles, so a non-shiny or invalid appearance leaves the model untinted.
            if (_preview != null) _preview.enabled = false;
            if (!appearance.isShiny || !appearance.IsValid) return;
            if (_preview == null) {
                _preview = gameObject.AddComponent<FeralisShinyPreview>();
                _preview.previewParticlesInEditor = false;
                var prefab = Resources.Load<GameObject>("Feralis/ShinySparkles");
                // Without the prefab, sparkles stays null and only tinting happens.
                if (prefab != null) _preview.sparkles = Instantiate(prefab, transform).GetComponent<ParticleSystem>();
            }
            _preview.targets = avatar.ModelRenderers.ToArray();
            _preview.hueShift = appearance.hueShift; _preview.saturation = appearance.saturation; _preview.brightness = appearance.brightness;
            // These fixed values override the preview defaults of .5 and 0.
            _preview.minimumSaturation = .4f; _preview.shadowLift = .08f; _preview.shiny = true;
            if (_preview.sparkles != null) {
                var skinned = avatar.ModelRenderers.OfType<SkinnedMeshRenderer>().FirstOrDefault(r => r.gameObject.activeInHierarchy);
                // With no active skinned renderer the shape module is turned off, and particles
                // emit without a shape.
                var shape = _preview.sparkles.shape; shape.enabled = skinned != null;
                if (skinned != null) { shape.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer; shape.skinnedMeshRenderer = skinned; }
            }
            // A newly added component runs OnEnable before targets are set, so this explicit call
            // applies the values assigned above.
            _preview.enabled = true; _preview.ApplyPreview();
        }
    }
}
