/*
 * Finds a body-centre impact point by trying sources in order. These are a companion view's own
 * impact point, a 3D avatar at 70% of its combat height, the first child collider's bounds centre,
 * and the merged bounds of the mesh-like renderers. The transform position is the last resort.
 */
using SelroFen.Visuals;
using UnityEngine;

namespace SelroFen.Skills
{
    /// <summary>Find a common body centre for skill feedback despite each species' local origin.</summary>
    public static class SkillVfxTargeting
    {
        public static Vector3 ResolveImpactPoint(Transform target)
        {
            if (target.TryGetComponent(out FeralisCompanionView trainedCompanion))
                return trainedCompanion.CombatImpactPoint;
            // An avatar on the target itself is preferred before searching its children.
            FeralisAvatarView avatar = target.TryGetComponent(out FeralisAvatarView ownAvatar) ? ownAvatar :
                                       target.GetComponentInChildren<FeralisAvatarView>();
            if (avatar != null && avatar.IsUsing3DModel)
                return avatar.transform.position + Vector3.up * (avatar.CombatHeight * 0.7f);

            Collider collider = target.GetComponentInChildren<Collider>();
            if (collider != null)
                return collider.bounds.center;

            Renderer[] renderers = target.GetComponentsInChildren<Renderer>();
            bool found = false;
            Bounds bounds = default;
            for (int i = 0; i < renderers.Length; i++)
            {
                // Particle and trail renderers are skipped so effect geometry does not widen the
                // body bounds.
                if (renderers[i] is ParticleSystemRenderer or TrailRenderer)
                    continue;
                if (!found)
                {
                    bounds = renderers[i].bounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(renderers[i].bounds);
                }
            }
            return found ? bounds.center : target.position;
        }
    }
}
