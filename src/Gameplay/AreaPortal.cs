/*
 * Keeps a static registry of enabled portals so other code can look one up by source area and
 * portal ID. It also exposes where a player interacts with the portal and where an arriving player
 * is placed. OnEnable and OnDisable keep the registry current, and a subsystem-registration hook
 * empties it. Reach checks combine a distance test with a line-of-sight cast. In batch mode, Awake
 * stops every child particle system and disables every child renderer.
 */
using System.Collections.Generic;
using SelroFen.Localization;
using UnityEngine;

namespace SelroFen.Gameplay
{
    [DisallowMultipleComponent]
    public sealed class AreaPortal : MonoBehaviour
    {
        /// <summary>
        /// Holds only portals whose OnEnable has run without a later OnDisable; TryFind still skips
        /// null or inactive entries.
        /// </summary>
        static readonly HashSet<AreaPortal> Active = new HashSet<AreaPortal>();

        [Header("Identity")]
        [Tooltip("Unique portal ID within this area. Used by return links.")]
        [SerializeField] string portalId = "town_north";
        [SerializeField] string sourceArea = "town";

        [Header("Destination")]
        [SerializeField] bool travelEnabled = true;
        [SerializeField] string destinationArea = "forest";
        [SerializeField] string destinationPortalId = "forest_town";
        [SerializeField] string titleSpanish = "Bosque";
        [SerializeField] string titleEnglish = "Forest";

        [Header("Interaction And Arrival")]
        [SerializeField, Min(.5f)] float interactionRange = 3.5f;
        [SerializeField] Transform interactionPoint;
        [SerializeField] Transform arrivalPoint;

        public static IEnumerable<AreaPortal> ActivePortals => Active;
        public string PortalId => portalId;
        public string SourceArea => sourceArea;
        public string DestinationArea => destinationArea;
        public string DestinationPortalId => destinationPortalId;
        public string Title => LocalizationService.Select(titleSpanish, titleEnglish);
        /// <summary>
        /// Travel needs the travel flag, non-blank destination area and portal ID, and a
        /// destination area that differs from the source ignoring case, so source "town" with
        /// destination "Town" is refused.
        /// </summary>
        public bool CanTravel => isActiveAndEnabled && travelEnabled &&
            !string.IsNullOrWhiteSpace(destinationArea) && !string.IsNullOrWhiteSpace(destinationPortalId) &&
            !string.Equals(sourceArea, destinationArea, System.StringComparison.OrdinalIgnoreCase);

        public Vector3 InteractionPosition =>
            interactionPoint != null ? interactionPoint.position : transform.position;
        /// <summary>
        /// With no arrival transform, arrivals land 5 units in front of the portal along its
        /// forward axis.
        /// </summary>
        public Vector3 ArrivalPosition =>
            arrivalPoint != null ? arrivalPoint.position : transform.position + transform.forward * 5f;
        void Awake()
        {
            if (!Application.isBatchMode) return;
            foreach (var effect in GetComponentsInChildren<ParticleSystem>(true))
                effect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
                renderer.enabled = false;
        }
        void OnEnable() { Active.Add(this); }
        void OnDisable() { Active.Remove(this); }
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetRegistry() { Active.Clear(); }
        public bool IsWithinReach(Vector3 position)
        {
            // The 0.5 minimum is rechecked here because Min only constrains inspector edits. The
            // squared distance is compared with range squared, so a range of 3.5 accepts squared
            // distances up to 12.25. Non-finite coordinates or range fail at once.
            if (!isActiveAndEnabled || !float.IsFinite(position.x) || !float.IsFinite(position.y) ||
                !float.IsFinite(position.z) || !float.IsFinite(interactionRange) ||
                interactionRange < .5f || (position - InteractionPosition).sqrMagnitude >
                    interactionRange * interactionRange) return false;
            // Casts between points 0.8 units above both positions, ignoring triggers; a hit on the
            // portal's own hierarchy still counts as reachable, so only other geometry blocks it.
            return !Physics.Linecast(position + Vector3.up * .8f,
                InteractionPosition + Vector3.up * .8f, out var blocker,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) || blocker.transform.IsChildOf(transform);
        }
        public static bool TryFind(string area, string id, out AreaPortal result)
        {
            result = null;
            foreach (var candidate in Active)
            {
                // Area matching ignores case but portal IDs must match exactly, so "town"/"North"
                // differs from "town"/"north".
                if (candidate == null || !candidate.isActiveAndEnabled ||
                    !string.Equals(candidate.sourceArea, area,
                        System.StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(candidate.portalId, id,
                        System.StringComparison.Ordinal)) continue;
                // A second match makes the lookup ambiguous, so it returns false with a null
                // result rather than picking one.
                if (result != null) { result = null; return false; }
                result = candidate;
            }
            return result != null;
        }
    }
}
