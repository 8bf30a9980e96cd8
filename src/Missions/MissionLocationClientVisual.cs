/*
 * Shows a client-side marker for a location trigger only while the local player holds an open
 * visit-location mission that targets it. It subscribes to MissionService.ClientMissionsChanged
 * and recomputes visibility on each change, toggling the authored visual root. On first need it
 * also creates a minimap icon and a floating world sprite, and hides both again when disabled. In
 * batch mode, which runs without graphics, it hides the visual and disables itself.
 */
using System;
using FishNet;
using UnityEngine;
using SelroFen.Networking;
using SelroFen.UI;

namespace SelroFen.Missions
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(MissionLocationTrigger))]
    public sealed class MissionLocationClientVisual : MonoBehaviour
    {
        [SerializeField]
        private GameObject visualRoot;

        private MissionLocationTrigger _location;
        private MinimapIcon _missionMarker;
        private SpriteRenderer _destinationIcon;

        private void Awake()
        {
            _location = GetComponent<MissionLocationTrigger>();
            // With nothing assigned in the inspector, falls back to a child named "ClientVisual";
            // it may still be null, which SetVisible tolerates.
            if (visualRoot == null)
                visualRoot = transform.Find("ClientVisual")?.gameObject;

            if (Application.isBatchMode)
            {
                SetVisible(false);
                enabled = false;
            }
        }

        private void OnEnable()
        {
            if (Application.isBatchMode) return;
            MissionService.ClientMissionsChanged += RefreshVisibility;
            RefreshVisibility();
        }

        /// <summary>
        /// Start runs after every Awake and OnEnable in the scene, so this second refresh can see a
        /// MissionService.Instance that was not yet set when OnEnable ran.
        /// </summary>
        private void Start() => RefreshVisibility();

        /// <summary>
        /// The lazily created markers are only hidden, not destroyed, so a later enable reuses
        /// them.
        /// </summary>
        private void OnDisable()
        {
            MissionService.ClientMissionsChanged -= RefreshVisibility;
            _missionMarker?.SetVisible(false);
            if (_destinationIcon != null) _destinationIcon.gameObject.SetActive(false);
        }

        public void SetVisualRoot(GameObject root) => visualRoot = root;

        public void RefreshVisibility()
        {
            if (Application.isBatchMode)
            {
                SetVisible(false);
                return;
            }

            if (_location == null)
                _location = GetComponent<MissionLocationTrigger>();

            MissionService service = MissionService.Instance;
            bool needed = service != null && HasMatchingMission(service);
            SetVisible(needed);

            // The marker is built once. An existing MinimapIcon anywhere below this object,
            // inactive ones included, is reused before a new one is added, and the colour falls
            // back to cyan when no badge settings asset loads.
            if (needed && _missionMarker == null)
            {
                NpcMissionBadgeSettings settings = NpcMissionBadgeSettings.LoadDefault();
                _missionMarker = GetComponentInChildren<MinimapIcon>(true) ?? gameObject.AddComponent<MinimapIcon>();
                _missionMarker.Configure(
                    MinimapIconKind.Mission,
                    settings?.destination,
                    settings != null ? settings.destinationColor : Color.cyan,
                    1.25f,
                    false,
                    true,
                    "Destino de mision",
                    "Quest destination",
                    "Explora este lugar.",
                    "Explore this location.");
            }
            _missionMarker?.SetVisible(needed);

            // The world icon is created only when the settings supply a destination sprite;
            // otherwise creation is tried again on every refresh while the marker is needed.
            if (needed && _destinationIcon == null)
            {
                NpcMissionBadgeSettings settings = NpcMissionBadgeSettings.LoadDefault();
                if (settings?.destination != null)
                {
                    GameObject badge = new GameObject("MissionDestinationIcon");
                    badge.transform.SetParent(transform, false);
                    badge.transform.localPosition = Vector3.up * 2.2f;
                    _destinationIcon = badge.AddComponent<SpriteRenderer>();
                    _destinationIcon.sprite = settings.destination;
                    _destinationIcon.color = settings.destinationColor;
                    _destinationIcon.sortingOrder = 10;
                    // Scales the sprite to 1.1 units tall in the trigger's local space whatever
                    // its own size: a sprite 0.55 units tall gets a scale of 2. The 0.01 floor
                    // keeps a zero-height sprite from dividing by zero.
                    badge.transform.localScale = Vector3.one * (1.1f / Mathf.Max(0.01f, settings.destination.bounds.size.y));
                    badge.AddComponent<SelroFen.Visuals.PaperBillboard>();
                    MissionAttentionPulse.SetWorld(_destinationIcon, true);
                }
            }
            if (_destinationIcon != null) _destinationIcon.gameObject.SetActive(needed);
        }

        /// <summary>
        /// True only when this trigger has a non-blank LocationId and some client mission is not
        /// completed, has no claimed reward, is of type VisitLocation and targets this id, ignoring
        /// case.
        /// </summary>
        private bool HasMatchingMission(MissionService service)
        {
            string locationId = _location != null ? _location.LocationId : string.Empty;
            if (string.IsNullOrWhiteSpace(locationId)) return false;
            foreach (MissionSnapshot mission in service.ClientMissions.Values)
            {
                if (!mission.Completed &&
                    !mission.RewardClaimed &&
                    mission.ObjectiveType == MissionObjectiveType.VisitLocation &&
                    string.Equals(mission.TargetId, locationId, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// SetActive is called only when the root's own active flag differs from the requested
        /// state.
        /// </summary>
        private void SetVisible(bool visible)
        {
            if (visualRoot != null && visualRoot.activeSelf != visible)
                visualRoot.SetActive(visible);
        }
    }
}
