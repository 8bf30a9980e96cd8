/*
 * Draws attention to an icon by pulsing its size and drawing a ring that grows and fades, for
 * either a world SpriteRenderer or a UI Image. The static SetWorld and SetUI add the component on
 * demand, and Setup builds child graphics once. Each LateUpdate computes a 0..1 phase from
 * unscaled time. For UI, the original Image is hidden and a copy plus a ring are drawn over it;
 * for world sprites, the owner transform is scaled and a ring child is drawn behind it. Restore
 * undoes all of this when the pulse is turned off or disabled.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SelroFen.UI
{
    /// <summary>
    /// Señala visualmente un NPC con misiones disponibles con un pulso del icono
    /// y un anillo que se expande, tanto en sprites del mundo como en imágenes de UI.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MissionAttentionPulse : MonoBehaviour
    {
        private Image _sourceImage;
        private Image _iconImage;
        private Image _ringImage;
        private SpriteRenderer _sourceSprite;
        private SpriteRenderer _ringSprite;
        /// <summary>
        /// The scale to return to, since the pulse overwrites the owner's localScale while it runs.
        /// </summary>
        private Vector3 _baseScale;
        private NpcMissionBadgeSettings _settings;

        public static void SetWorld(SpriteRenderer source, bool active, Vector3? baseScale = null)
        {
            // Turning the pulse off never adds the component; with no component there is nothing
            // to undo.
            var pulse = source.GetComponent<MissionAttentionPulse>();
            if (!active)
            {
                if (pulse != null)
                {
                    // A base scale passed while turning off replaces the stored one before the
                    // scale is restored.
                    if (baseScale.HasValue) pulse._baseScale = baseScale.Value;
                    pulse.Restore();
                    pulse.enabled = false;
                }
                return;
            }

            // No visuals are created in batch mode.
            if (Application.isBatchMode) return;
            pulse ??= source.gameObject.AddComponent<MissionAttentionPulse>();
            // The current localScale is captured only on first world setup, so a scale already
            // inflated by the pulse is not taken as the base.
            if (baseScale.HasValue || pulse._sourceSprite == null)
                pulse._baseScale = baseScale ?? source.transform.localScale;
            pulse._sourceSprite = source;
            pulse.Setup();
        }

        public static void SetUI(Image source, bool active)
        {
            var pulse = source.GetComponent<MissionAttentionPulse>();
            if (!active)
            {
                if (pulse != null)
                {
                    pulse.Restore();
                    pulse.enabled = false;
                }
                return;
            }

            if (Application.isBatchMode) return;
            pulse ??= source.gameObject.AddComponent<MissionAttentionPulse>();
            pulse._sourceImage = source;
            pulse.Setup();
        }

        private void Setup()
        {
            _settings = NpcMissionBadgeSettings.LoadDefault();
            // Runs only with settings, animateAttention on and a ring sprite; otherwise the source
            // is restored and the component stays off.
            enabled = _settings != null && _settings.animateAttention && _settings.attentionRing != null;
            if (!enabled)
            {
                Restore();
                return;
            }

            // The children are created once; the ring comes first so the icon copy, a later
            // sibling, draws on top.
            if (_sourceImage != null && _ringImage == null)
            {
                _ringImage = CreateImage("MissionPulseRing");
                _iconImage = CreateImage("MissionPulseIcon");
            }
            if (_sourceSprite != null && _ringSprite == null)
            {
                var ringObject = new GameObject("MissionPulseRing") { layer = gameObject.layer };
                ringObject.transform.SetParent(transform, false);
                _ringSprite = ringObject.AddComponent<SpriteRenderer>();
                _ringSprite.sharedMaterial = _sourceSprite.sharedMaterial;
                _ringSprite.sortingLayerID = _sourceSprite.sortingLayerID;
                // One below the source's order, so the ring draws behind the icon.
                _ringSprite.sortingOrder = _sourceSprite.sortingOrder - 1;
            }
        }

        private Image CreateImage(string label)
        {
            // Stretch anchors with zero offsets make the child fill the source's rect; with
            // raycastTarget off, clicks still reach the original.
            var graphicObject = new GameObject(label, typeof(RectTransform), typeof(Image))
            { layer = gameObject.layer };
            graphicObject.transform.SetParent(transform, false);
            var image = graphicObject.GetComponent<Image>();
            image.raycastTarget = false;
            image.preserveAspect = true;
            var rect = image.rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            return image;
        }

        private void LateUpdate()
        {
            RenderAt(Time.unscaledTime);
        }

        /// <summary>
        /// Time is a parameter; LateUpdate passes unscaled time so a paused game keeps pulsing.
        /// </summary>
        public void RenderAt(float time)
        {
            if (!enabled || _settings == null)
                return;

            // Period is floored at 0.4 s. With a period of 2, time 4.5 gives 2.25, so the phase is
            // 0.25.
            float cycle = Mathf.Repeat(time / Mathf.Max(0.4f, _settings.attentionPeriod), 1f);
            // Icon growth is 1 at both ends of the cycle and peaks at mid-cycle; at phase 0.25 it
            // is 1 + 0.707 × growth.
            float sinePulse = 1f + _settings.attentionIconGrowth * Mathf.Sin(cycle * Mathf.PI);
            float ringScale = Mathf.Lerp(1.15f, 2.10f, cycle);
            // Opacity is zero at both ends, so the ring's jump back from 2.10 to 1.15 is unseen;
            // at phase 0.25 it is 0.707 × 0.75 ≈ 0.53 of the setting.
            float ringOpacity = _settings.attentionRingOpacity
                * Mathf.Sin(cycle * Mathf.PI) * (1f - cycle);

            if (_sourceImage != null && _iconImage != null && _ringImage != null)
            {
                // Alpha 0 on the CanvasRenderer hides the original while leaving it active and
                // clickable.
                _sourceImage.canvasRenderer.SetAlpha(0f); // evita duplicados sin desmontar el botón original
                _iconImage.gameObject.SetActive(true);
                _ringImage.gameObject.SetActive(true);
                _iconImage.sprite = _sourceImage.sprite;
                _iconImage.color = _sourceImage.color;
                _iconImage.rectTransform.localScale = Vector3.one * sinePulse;
                _ringImage.sprite = _settings.attentionRing;
                var ringColor = _sourceImage.color;
                ringColor.a *= ringOpacity;
                _ringImage.color = ringColor;
                _ringImage.rectTransform.localScale = Vector3.one * ringScale;
            }

            if (_sourceSprite != null && _ringSprite != null && _sourceSprite.sprite != null)
            {
                // Scaling the owner also scales the ring child, so the ring scale below divides by
                // sinePulse to cancel it.
                transform.localScale = _baseScale * sinePulse;
                _ringSprite.enabled = true;
                _ringSprite.sprite = _settings.attentionRing;
                var ringColor = _sourceSprite.color;
                ringColor.a *= ringOpacity;
                _ringSprite.color = ringColor;
                float iconSize = Mathf.Max(_sourceSprite.sprite.bounds.size.x, _sourceSprite.sprite.bounds.size.y);
                float ringSize = Mathf.Max(0.01f, _settings.attentionRing.bounds.size.x);
                // Matches the ring's width to the icon's longest side, then applies ringScale. An
                // icon of 1, a ring of 2, ringScale 1.39 and pulse 1.1 give about 0.63.
                _ringSprite.transform.localScale = Vector3.one * (iconSize / ringSize * ringScale / sinePulse);
            }
        }

        private void OnDisable() => Restore();

        private void Restore()
        {
            if (_sourceImage != null) _sourceImage.canvasRenderer.SetAlpha(1f);
            if (_iconImage != null) _iconImage.gameObject.SetActive(false);
            if (_ringImage != null) _ringImage.gameObject.SetActive(false);
            // World mode puts the owner back at its stored base scale.
            if (_sourceSprite != null) transform.localScale = _baseScale;
            if (_ringSprite != null) _ringSprite.enabled = false;
        }
    }
}
