/*
 * Spawns the world effect of the skill that FeralisSkillCatalog resolves for a definition, level
 * and stage, and plays a cast sound at the source. The effect runs between an offset source point
 * and a resolved impact point. If the prefab carries FeralisSkillVfx3D, placement and lifetime are
 * handed to it. Otherwise the effect is set at the impact point and destroyed after the attack
 * duration.
 */
using UnityEngine;

namespace SelroFen.Skills
{
    /// <summary>Instantiates the 3D world VFX assigned to a Feralis skill.</summary>
    public static class FeralisSkillVisualPlayer
    {
        public static void Play(
            int definitionId,
            int level,
            int evolutionStage,
            Transform source,
            Transform impactTarget,
            Vector3 fallbackImpactWorldPoint,
            float attackDurationSeconds,
            bool useAuthoritativeImpactPoint = false)
        {
            // Batch mode spawns no effects.
            if (Application.isBatchMode)
                return;

            FeralisSkillDefinition skill =
                FeralisSkillCatalog.FindSkill(definitionId, level, evolutionStage);
            if (skill == null || skill.worldEffectPrefab == null)
                return;

            // The planar offset follows the source's own right and forward axes, while the height
            // uses world up. Example: offset (0, 1) with height 0.55 puts the point one unit ahead
            // of the source and 0.55 above it.
            Vector3 sourcePoint = source.position +
                                  source.right * skill.effectPlanarOffset.x +
                                  source.forward * skill.effectPlanarOffset.y +
                                  Vector3.up * skill.effectHeight;
            Vector3 impactPoint;
            // The impact point comes first from a PlayerShardController client impact point, tried
            // even when useAuthoritativeImpactPoint is set. Next comes SkillVfxTargeting, used
            // only when the flag is off and a target exists. Last comes the fallback world point.
            if (impactTarget != null &&
                impactTarget.TryGetComponent(out PlayerShardController controller) &&
                controller.TryGetClientCombatImpactPoint(out Vector3 interpolatedImpactPoint))
            {
                impactPoint = interpolatedImpactPoint;
            }
            else
            {
                impactPoint = !useAuthoritativeImpactPoint && impactTarget != null
                    ? SkillVfxTargeting.ResolveImpactPoint(impactTarget)
                    : fallbackImpactWorldPoint;
            }
            // The target offset is added after whichever point was chosen, using the source's
            // right and forward axes and world up.
            impactPoint += source.right * skill.effectTargetOffset3D.x +
                           Vector3.up * skill.effectTargetOffset3D.y +
                           source.forward * skill.effectTargetOffset3D.z;

            GameObject instance = Object.Instantiate(skill.worldEffectPrefab, sourcePoint, Quaternion.identity);
            SelroFen.Audio.FeralisAudioService.At(
                "Combat_MagicCast_Medium",
                sourcePoint,
                0.65f);
            instance.name = skill.skillId + "_WorldVfx3D";
            instance.transform.localScale = Vector3.one * Mathf.Max(0.01f, skill.effectScale);

            FeralisSkillVfx3D typedVfx = instance.GetComponent<FeralisSkillVfx3D>();
            if (typedVfx != null)
            {
                typedVfx.Play(sourcePoint, impactPoint, attackDurationSeconds);
                return;
            }

            // Without the component, the effect sits at the impact point from the start and lives
            // for the attack duration floored at 0.01 s, with no serialized lifetime to fall back
            // on.
            instance.transform.position = impactPoint;
            DisableGameplayColliders(instance);
            foreach (ParticleSystem particles in instance.GetComponentsInChildren<ParticleSystem>(true))
                particles.Play(true);
            Object.Destroy(instance, Mathf.Max(0.01f, attackDurationSeconds));
        }

        private static void DisableGameplayColliders(GameObject instance)
        {
            foreach (Collider collider in instance.GetComponentsInChildren<Collider>(true))
                collider.enabled = false;
        }
    }
}
