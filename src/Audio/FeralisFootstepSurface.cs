/*
 * Names the ground surface under a point for footstep sounds, first from an authored
 * FeralisFootstepSurface, then by collider type, then by keywords in the collider name.
 */
using UnityEngine;

namespace SelroFen.Audio
{
    public sealed class FeralisFootstepSurface : MonoBehaviour
    {
        public FeralisSurface surface = FeralisSurface.Stone;
        public static string At(Vector3 position)
        {
            // Casts from 0.35 above the point down 4 units, ignoring triggers and layer 2 (Ignore
            // Raycast); a miss gives "Dirt".
            if (!Physics.Raycast(position + Vector3.up * .35f, Vector3.down, out var hit, 4f, ~4, QueryTriggerInteraction.Ignore))
                return "Dirt";
            var authored = hit.collider.GetComponentInParent<FeralisFootstepSurface>();
            if (authored)
                return authored.surface.ToString();
            if (hit.collider is TerrainCollider)
                return "Grass";
            // The first keyword match wins, so "bridge_water" gives "Water"; no match gives
            // "Stone".
            string name = hit.collider.name.ToLowerInvariant();
            if (name.Contains("water") || name.Contains("river")) return "Water";
            if (name.Contains("wood") || name.Contains("bridge")) return "Wood";
            if (name.Contains("metal")) return "Metal";
            if (name.Contains("grass") || name.Contains("terrain")) return "Grass";
            if (name.Contains("dirt") || name.Contains("sand")) return "Dirt";
            return "Stone";
        }
    }
}
