/*
 * Draws a world-space health bar from two child SpriteRenderers: a background scaled to the
 * configured size, and a fill scaled by the current-to-maximum health ratio and pinned to the
 * inner left edge. SetHealth stores clamped values and calls ApplyVisuals, which lays out both
 * sprites, picks the fill colour and then calls UpdateVisibility. The component also runs in edit
 * mode, so Awake and OnValidate repeat the same resolve-then-apply steps and inspector changes
 * show at once. Update only polls the damage countdown during play.
 */
using UnityEngine;

namespace SelroFen.Enemies
{
    /// <summary>
    /// Lightweight world-space health bar composed from two sprites. It needs no particles,
    /// post-processing, Canvas Camera setup, or rebuilding for each monster.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public sealed class EnemyHealthBar3D : MonoBehaviour
    {
        [Header("Placement")]
        [SerializeField] private Vector3 localOffset = new Vector3(0f, 1.65f, 0f);
        [SerializeField] private Vector2 size = new Vector2(1.35f, 0.14f);
        [SerializeField, Min(0f)] private float innerPadding = 0.025f;

        [Header("References")]
        [SerializeField] private SpriteRenderer backgroundRenderer;
        [SerializeField] private SpriteRenderer fillRenderer;

        [Header("Appearance")]
        [SerializeField] private Sprite backgroundSprite;
        [SerializeField] private Sprite fillSprite;
        [SerializeField] private Color backgroundColor = new Color(0.04f, 0.06f, 0.08f, 0.92f);
        [SerializeField] private Color healthyColor = new Color(0.15f, 0.90f, 0.25f, 1f);
        [SerializeField] private Color warningColor = new Color(1f, 0.72f, 0.05f, 1f);
        [SerializeField] private Color dangerColor = new Color(0.95f, 0.12f, 0.08f, 1f);
        [SerializeField, Range(0.01f, 0.99f)] private float warningThreshold = 0.55f;
        [SerializeField, Range(0.01f, 0.99f)] private float dangerThreshold = 0.25f;
        [SerializeField] private int sortingOrder = 120;

        [Header("Visibility")]
        [SerializeField] private EnemyHealthBarVisibility visibility = EnemyHealthBarVisibility.AfterDamage;
        [SerializeField, Min(0.1f)] private float visibleAfterDamageSeconds = 5f;
        [SerializeField] private bool hideWhenDefeated = true;
        /// <summary>
        /// Both start at 1, so the bar reads full before the first SetHealth, and a first call with
        /// current 0 still counts as damage.
        /// </summary>
        private int _currentHealth = 1;
        private int _maximumHealth = 1;
        /// <summary>
        /// This is the Time.unscaledTime up to which an AfterDamage bar stays visible, so the
        /// countdown keeps running while Time.timeScale is zero.
        /// </summary>
        private float _visibleUntil;
        /// <summary>
        /// Shared by every bar and created on first need.
        /// </summary>
        private static Sprite _fallbackSprite;

        private void Awake()
        {
            ResolveReferences();
            ApplyVisuals();
        }

        private void Update()
        {
            // Only the AfterDamage countdown changes with time. In other modes and in edit mode,
            // visibility is set only when ApplyVisuals runs.
            if (!Application.isPlaying || visibility != EnemyHealthBarVisibility.AfterDamage) return;
            UpdateVisibility();
        }

        private void OnValidate()
        {
            // Keeps the warning threshold at or above the danger threshold. For example, warning
            // 0.2 with danger 0.25 becomes 0.25, and the warning colour can then never be picked.
            warningThreshold = Mathf.Max(warningThreshold, dangerThreshold);
            ResolveReferences();
            ApplyVisuals();
        }

        /// <summary>
        /// Shows a damage-driven bar for another few seconds when the monster takes damage.
        /// </summary>
        public void SetHealth(int current, int maximum)
        {
            var previous = _currentHealth;
            // A maximum of zero or less becomes 1, which also keeps the ratio in ApplyVisuals from
            // dividing by zero.
            _maximumHealth = Mathf.Max(1, maximum);
            _currentHealth = Mathf.Clamp(current, 0, _maximumHealth);
            // Only a drop in health restarts the countdown: going from 80 to SetHealth(60, 100)
            // shows the bar for visibleAfterDamageSeconds more, while a heal or an unchanged value
            // does not.
            if (Application.isPlaying && _currentHealth < previous)
                _visibleUntil = Time.unscaledTime + visibleAfterDamageSeconds;
            ApplyVisuals();
        }

        private void ResolveReferences()
        {
            // Unassigned renderers are looked up on direct children named Background and Fill.
            if (backgroundRenderer == null)
                backgroundRenderer = transform.Find("Background")?.GetComponent<SpriteRenderer>();
            if (fillRenderer == null)
                fillRenderer = transform.Find("Fill")?.GetComponent<SpriteRenderer>();
        }

        private void ApplyVisuals()
        {
            transform.localPosition = localOffset;
            // Without both renderers, only the bar's placement is applied.
            if (backgroundRenderer == null || fillRenderer == null) return;

            var fallback = GetFallbackSprite();
            backgroundRenderer.sprite = backgroundSprite != null ? backgroundSprite : fallback;
            fillRenderer.sprite = fillSprite != null ? fillSprite : fallback;
            backgroundRenderer.color = backgroundColor;
            backgroundRenderer.sortingOrder = sortingOrder;
            // The fill draws one sorting step above the background so it stays on top.
            fillRenderer.sortingOrder = sortingOrder + 1;

            // Floors keep the bar from collapsing when size is set to zero or negative.
            var safeWidth = Mathf.Max(0.05f, size.x);
            var safeHeight = Mathf.Max(0.02f, size.y);
            backgroundRenderer.transform.localPosition = Vector3.zero;
            backgroundRenderer.transform.localScale = new Vector3(safeWidth, safeHeight, 1f);

            // Worked example with the defaults and 30 of 100 health: ratio 0.3, inner size 1.3 by
            // 0.09, fill width 0.39.
            var ratio = Mathf.Clamp01((float)_currentHealth / _maximumHealth);
            var innerWidth = Mathf.Max(0.001f, safeWidth - innerPadding * 2f);
            var innerHeight = Mathf.Max(0.001f, safeHeight - innerPadding * 2f);
            var fillWidth = innerWidth * ratio;
            fillRenderer.transform.localScale = new Vector3(fillWidth, innerHeight, 1f);
            // Centre x = -0.65 + 0.195 = -0.455, so the fill's left edge sits at -0.65, the inner
            // left edge, and it shrinks toward the left. The small negative z sets it just in
            // front of the background.
            fillRenderer.transform.localPosition =
                new Vector3(-innerWidth * 0.5f + fillWidth * 0.5f, 0f, -0.002f);
            // With ratio 0.3, danger 0.25 and warning 0.55, the first test fails and the second
            // passes, so the fill turns warningColor.
            fillRenderer.color = ratio <= dangerThreshold ? dangerColor
                : ratio <= warningThreshold ? warningColor : healthyColor;
            UpdateVisibility();
        }

        private void UpdateVisibility()
        {
            // A defeated bar hides when hideWhenDefeated is set. During play in AfterDamage mode,
            // the countdown must also still be running.
            var visible = !hideWhenDefeated || _currentHealth > 0;
            if (Application.isPlaying && visibility == EnemyHealthBarVisibility.AfterDamage)
                visible &= Time.unscaledTime <= _visibleUntil;
            if (backgroundRenderer != null)
                backgroundRenderer.enabled = visible;
            if (fillRenderer != null)
                fillRenderer.enabled = visible;
        }

        private static Sprite GetFallbackSprite()
        {
            if (_fallbackSprite != null) return _fallbackSprite;
            // Setting pixels per unit to the texture width makes the sprite one unit across (the
            // white texture is square), so a renderer's localScale equals its size in units.
            _fallbackSprite = Sprite.Create(Texture2D.whiteTexture,
                new Rect(0f, 0f, Texture2D.whiteTexture.width, Texture2D.whiteTexture.height),
                new Vector2(0.5f, 0.5f), Texture2D.whiteTexture.width);
            _fallbackSprite.name = "EnemyHealthBarFallback";
            // These flags keep the generated sprite out of saved scenes and builds and hide it
            // from the editor.
            _fallbackSprite.hideFlags = HideFlags.DontSaveInEditor | HideFlags.DontSaveInBuild
                | HideFlags.HideAndDontSave;
            return _fallbackSprite;
        }
    }
}
