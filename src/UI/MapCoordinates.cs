/*
 * Converts between world and map space: world XZ to rounded map coordinates, and a screen point
 * over a map RawImage to the world point it shows on a flat ground plane.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SelroFen.UI
{
    public static class MapCoordinates
    {
        /// <summary>
        /// Invalid or non-positive scales fall back to 1. Example: position (105.4,0,-20), origin
        /// (100,-30) and scale 2 give (10.8,20), which rounds to (11,20).
        /// </summary>
        public static Vector2Int FromWorld(Vector3 position, Vector2 origin, float unitsPerWorldUnit)
        {
            float scale = (float.IsNaN(unitsPerWorldUnit) || float.IsInfinity(unitsPerWorldUnit) || unitsPerWorldUnit <= 0f) ? 1f : unitsPerWorldUnit;

            return new Vector2Int(
                Mathf.RoundToInt((position.x - origin.x) * scale),
                Mathf.RoundToInt((position.z - origin.y) * scale));
        }

        public static bool TryGetPointerWorldPosition(
            Camera mapCamera,
            RawImage mapImage,
            Vector2 screenPosition,
            float groundHeight,
            out Vector3 position)
        {
            position = default;
            if (mapCamera == null || mapImage == null) return false;
            Canvas canvas = mapImage.canvas;
            Camera eventCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera : null;
            RectTransform rect = mapImage.rectTransform;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    rect, screenPosition, eventCamera, out Vector2 local)) return false;
            Rect bounds = rect.rect;
            if (bounds.width <= 0f || bounds.height <= 0f || !bounds.Contains(local)) return false;
            Rect uv = mapImage.uvRect;
            // Normalises the local point across the rect and maps it into uvRect to get the camera
            // viewport coordinate. With uvRect (0.25,0.25,0.5,0.5), the rect's centre gives 0.5.
            float u = uv.x + (local.x - bounds.xMin) / bounds.width * uv.width;
            float v = uv.y + (local.y - bounds.yMin) / bounds.height * uv.height;
            Ray ray = mapCamera.ViewportPointToRay(new Vector3(u, v, 0f));
            Plane ground = new Plane(Vector3.up, new Vector3(0f, groundHeight, 0f));
            if (!ground.Raycast(ray, out float distance)) return false;
            position = ray.GetPoint(distance);
            return true;
        }
    }
}
