/*
 * Supplies one sprite per icon kind, built on first request and cached for the rest of the
 * session. For Portal it first tries a sprite from Resources. Otherwise it rasterises the kind's
 * shape into a 64x64 texture: white fill so the renderer colour tints it, a dark outline and a
 * transparent outside.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SelroFen.UI
{
    /// <summary>
    /// Sprites vectoriales diminutos usados cuando un icono no tiene un asset propio.
    /// </summary>
    internal static class MinimapIconSprites
    {
        /// <summary>
        /// With 64 pixels per unit, a generated sprite measures one world unit on each side.
        /// </summary>
        private const int TextureSize = 64;
        private static readonly Dictionary<MinimapIconKind, Sprite> Cache = new();

        public static Sprite Get(MinimapIconKind kind)
        {
            if (Cache.TryGetValue(kind, out Sprite existing))
                return existing;

            if (kind == MinimapIconKind.Portal)
            {
                existing = Resources.Load<Sprite>("UI/MapIcons/portal_gateway");
                if (existing != null)
                {
                    Cache[kind] = existing;
                    return existing;
                }
            }

            var texture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, false)
            {
                name = $"Minimap_{kind}",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };

            var pixels = new Color[TextureSize * TextureSize];
            for (int y = 0; y < TextureSize; y++)
            {
                for (int x = 0; x < TextureSize; x++)
                {
                    // Pixel centres map into -1..1: x = 0 gives -0.984 and x = 63 gives 0.984.
                    float px = ((x + 0.5f) / TextureSize) * 2f - 1f;
                    float py = ((y + 0.5f) / TextureSize) * 2f - 1f;
                    bool inside = IsInside(kind, px, py);
                    // A pixel is border if it is inside but falls outside once scaled by 1.18. For
                    // the Mission diamond (|x|+|y| < 0.82), that is the band from about 0.695 to
                    // 0.82.
                    bool border = inside && !IsInside(kind, px * 1.18f, py * 1.18f);
                    pixels[y * TextureSize + x] = !inside ? Color.clear
                        : border ? new Color(0.01f, 0.08f, 0.12f, 1f)
                        : Color.white;
                }
            }

            texture.SetPixels(pixels);
            // Dropping the readable CPU copy saves memory, but SetPixels can no longer be used on
            // this texture.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            existing = Sprite.Create(texture, new Rect(0, 0, TextureSize, TextureSize), new Vector2(0.5f, 0.5f), TextureSize);
            existing.name = $"Minimap_{kind}";
            existing.hideFlags = HideFlags.HideAndDontSave;
            Cache[kind] = existing;
            return existing;
        }

        /// <summary>
        /// Player is a shape that narrows upward (half-width 1.10 at the bottom, 0.40 at the top),
        /// Mission a diamond, Portal a ring of radius 0.5 to 0.85, Healing a plus and the rest a
        /// disc of radius about 0.84. The ring's inner edge gets no outline because scaling only
        /// pushes points outward.
        /// </summary>
        private static bool IsInside(MinimapIconKind kind, float x, float y) => kind switch
        {
            MinimapIconKind.Player => y > -0.72f && y < 0.85f && Mathf.Abs(x) < 0.78f - y * 0.45f,
            MinimapIconKind.Mission => Mathf.Abs(x) + Mathf.Abs(y) < 0.82f,
            MinimapIconKind.Portal => x * x + y * y < 0.72f && x * x + y * y > 0.25f,
            MinimapIconKind.Healing => (Mathf.Abs(x) < 0.23f && Mathf.Abs(y) < 0.72f)
                || (Mathf.Abs(y) < 0.23f && Mathf.Abs(x) < 0.72f),
            _ => x * x + y * y < 0.70f,
        };
    }
}
