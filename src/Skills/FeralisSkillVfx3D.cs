/*
 * Places and plays a spawned skill effect, then schedules its destruction. Play turns off every
 * collider under the object and stops any running travel. It then puts the root at the source or
 * impact point according to the motion setting, starts all child particle systems and destroys the
 * object after the lifetime. With TravelToImpact, a coroutine also moves the effect from source to
 * impact over that same lifetime.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace SelroFen.Skills
{
    /// <summary>
    /// Client-only 3D world VFX prefab controller. VFX are never damage hitboxes.
    /// </summary>
    [MovedFrom(true, "SelroFen.Skills", "Assembly-CSharp", "MonbudSkillVfx3D")]
    [DisallowMultipleComponent]
    public sealed class FeralisSkillVfx3D : MonoBehaviour
    {
        [SerializeField] private SkillVfxMotion3D motion;
        [SerializeField, Min(0.01f)] private float lifetimeSeconds = 1.5f;
        [SerializeField] private bool faceTravelDirection = true;

        public void Play(Vector3 sourcePoint, Vector3 impactPoint, float attackDurationSeconds)
        {
            // A positive attack duration overrides the serialized lifetime, and either result is
            // floored at 0.01 s. Example: duration 0 with lifetimeSeconds 1.5 gives 1.5, and
            // duration 0.24 gives 0.24.
            float lifetime = Mathf.Max(0.01f,
                attackDurationSeconds > 0 ? attackDurationSeconds : this.lifetimeSeconds);
            this.DisableGameplayColliders();
            // A second Play on the same instance stops the earlier Travel coroutine instead of
            // running two at once.
            this.StopAllCoroutines();
            switch (this.motion)
            {
                case SkillVfxMotion3D.TravelToImpact:
                    this.transform.position = sourcePoint;
                    this.StartCoroutine(this.Travel(impactPoint, lifetime));
                    break;
                case SkillVfxMotion3D.Source:
                    this.transform.position = sourcePoint;
                    break;
                // Any motion value other than TravelToImpact and Source places the effect straight
                // at the impact point.
                default:
                    this.transform.position = impactPoint;
                    break;
            }

            this.PlayParticles();
            Object.Destroy(this.gameObject, lifetime);
        }

        private IEnumerator Travel(Vector3 destination, float duration)
        {
            Vector3 origin = transform.position;
            Vector3 travel = destination - origin;
            // Rotation is skipped for near-zero travel, where normalizing would give no usable
            // direction for LookRotation.
            if (this.faceTravelDirection && travel.sqrMagnitude > 0.000001f)
                this.transform.rotation = Quaternion.LookRotation(travel.normalized, Vector3.up);
            float elapsed = 0;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                // Clamp01 keeps a last frame whose elapsed time passes the duration from
                // overshooting; the line after the loop then snaps exactly onto the destination.
                this.transform.position = Vector3.Lerp(origin, destination, Mathf.Clamp01(elapsed / duration));
                yield return null;
            }
            this.transform.position = destination;
        }

        private void PlayParticles()
        {
            foreach (ParticleSystem particles in this.GetComponentsInChildren<ParticleSystem>(true))
                particles.Play(true);
        }

        private void DisableGameplayColliders()
        {
            foreach (Collider collider in this.GetComponentsInChildren<Collider>(true))
                collider.enabled = false;
        }
    }
}
