/*
 * An NPC that missions refer to by a stable npcId, carrying its dialogue, interaction range,
 * avatar, name label, mission indicator sprites and minimap entry. Each enabled instance in play
 * mode registers in a static, case-insensitive registry that backs lookup by id and the
 * nearest-in-range search; blank or duplicate ids are logged and left out. Server methods check
 * the caller and forward talk, accept and claim actions to MissionService. On clients, Start
 * builds the presentation, and the indicators are recomputed whenever client missions, the
 * language or tamer progress change.
 */
using SelroFen.Visuals;
using System;
using System.Collections.Generic;
using FishNet;
using FishNet.Connection;
using UnityEngine;
using TMPro;
using SelroFen.Localization;
using SelroFen.UI;
using SelroFen.Challenges;

namespace SelroFen.Missions
{
    [DisallowMultipleComponent]
    public sealed class MissionNpcTarget : MonoBehaviour
    {
        /// <summary>
        /// The registry is static, so it spans every loaded scene. OnDisable removes an entry only
        /// for the instance that owns it, and ResetRegistry empties the whole map.
        /// </summary>
        private static readonly Dictionary<string, MissionNpcTarget> ActiveNpcIds =
            new Dictionary<string, MissionNpcTarget>(StringComparer.OrdinalIgnoreCase);

        [Header("Stable Identity")]
        [Tooltip("Unique world identity used by missions and persistence. It is independent from the Feralis species ID.")]
        [SerializeField]
        private string npcId = string.Empty;
        [Tooltip("Feralis species/definition used only for this NPC's visual presentation.")]
        [SerializeField, Min(1)]
        private int monsterDefinitionId = 1;

        /// <summary>
        /// A model placed ahead of time in the prefab. InitializePresentation reuses it only while
        /// its definition id equals monsterDefinitionId and it still sits directly under
        /// ActiveMonbudRoot/ActiveMonbudVisual.
        /// </summary>
        [SerializeField, HideInInspector]
        private int authoredModelDefinitionId;
        [SerializeField, HideInInspector]
        private GameObject authoredModel;

        [Header("Dialogue")]
        [SerializeField, TextArea(2, 5)]
        private string standardDialogueSpanish = "Hola, viajero.";
        [SerializeField, TextArea(2, 5)]
        private string standardDialogueEnglish = "Hello, traveler.";

        [Header("Interaction")]
        [SerializeField, Min(0.25f)] private float interactionRange = 3f;

        [Header("Mission Indicators")]
        [SerializeField] private GameObject missionAvailableRoot;
        [SerializeField] private GameObject missionCompleteRoot;
        [Tooltip("World prompt shown only while the local player is close enough to interact.")]
        [SerializeField] private GameObject interactionPromptRoot;

        [Header("Visual")]
        [SerializeField] private FeralisAvatarView avatarView;
        [SerializeField] private TMP_Text npcNameText;

        [Header("Map And Minimap")]
        [SerializeField] private bool showOnMap = true;
        [SerializeField] private UnityEngine.Color mapIconColor = Color.white;
        [SerializeField, Min(0.25f)] private float mapIconSize = 3f;
        [SerializeField] private Sprite mapIcon;
        [SerializeField] private string displayNameSpanish = string.Empty;
        [SerializeField] private string displayNameEnglish = string.Empty;
        [SerializeField, TextArea(1, 3)] private string descriptionSpanish = "Personaje del mundo";
        [SerializeField, TextArea(1, 3)] private string descriptionEnglish = "World character";

        public string NpcId => npcId;
        public int MonsterDefinitionId => monsterDefinitionId;
        public float InteractionRange => interactionRange;
        public string DisplayNameSpanish => displayNameSpanish;
        public string DisplayNameEnglish => displayNameEnglish;

        public string LocalizedDisplayName =>
            LocalizationService.Select(displayNameSpanish, displayNameEnglish);
        public string LocalizedStandardDialogue =>
            LocalizationService.Select(standardDialogueSpanish, standardDialogueEnglish);

        /// <summary>
        /// Created lazily under the name label the first time an enabled ChallengeNpc is present
        /// and the settings provide a challenge sprite.
        /// </summary>
        private SpriteRenderer _challengeBadge;

        private void OnEnable()
        {
            // Batch mode has no rendering, so the authored avatar hierarchy is switched off.
            if (Application.isBatchMode)
            {
                var authoredVisual = transform.Find("ActiveMonbudRoot");
                if (authoredVisual != null) authoredVisual.gameObject.SetActive(false);
            }
            // Registration also runs in batch mode, because the server methods and TryGetById
            // depend on it; the event subscriptions that follow are made only on clients with
            // graphics.
            if (Application.isPlaying) RegisterStableId();
            if (Application.isPlaying && !Application.isBatchMode)
            {
                MissionService.ClientMissionsChanged += RefreshMissionIndicators;
                LocalizationService.LanguageChanged += RefreshPresentation;
                TamerProgressState.Changed += RefreshMissionIndicators;
                RefreshMissionIndicators();
            }
        }

        private void Start()
        {
            // Building the presentation can add components and destroy children, so it is skipped
            // entirely in batch mode.
            if (!Application.isBatchMode) InitializePresentation();
        }

        private void OnDisable()
        {
            // Removing handlers that were never added is harmless in C#, so the batch-mode path
            // can run the same unsubscribes.
            MissionService.ClientMissionsChanged -= RefreshMissionIndicators;
            LocalizationService.LanguageChanged -= RefreshPresentation;
            TamerProgressState.Changed -= RefreshMissionIndicators;
            if (!Application.isBatchMode)
                GetComponent<MinimapIcon>()?.SetBadge(null);
            if (!Application.isPlaying || string.IsNullOrWhiteSpace(npcId)) return;
            // Only the instance that owns the slot removes it, so disabling a rejected duplicate
            // leaves the original registered.
            if (ActiveNpcIds.TryGetValue(npcId, out MissionNpcTarget registered) && registered == this)
                ActiveNpcIds.Remove(npcId);
        }

        private void OnValidate()
        {
            // Editor-only upkeep: trims the id so stray spaces cannot create a distinct key, keeps
            // the definition id at 1 or more and fills empty references from children with known
            // names.
            npcId = npcId.Trim();
            monsterDefinitionId = Mathf.Max(1, monsterDefinitionId);
            if (avatarView == null) avatarView = GetComponent<FeralisAvatarView>();
            if (interactionPromptRoot == null) interactionPromptRoot = transform.Find("Container")?.gameObject;
            ResolveMissionPresentationReferences();
            interactionRange = Mathf.Max(0.25f, interactionRange);
        }

        /// <summary>
        /// Blank ids and ids held by another instance are logged and not registered, so the first
        /// instance enabled keeps the slot. Enabling the same instance again just rewrites its own
        /// entry.
        /// </summary>
        private void RegisterStableId()
        {
            if (string.IsNullOrWhiteSpace(npcId))
            {
                Debug.LogError($"NPC '{name}' has no stable NPC ID. Assign one before using it in missions.", this);
                return;
            }
            if (ActiveNpcIds.TryGetValue(npcId, out MissionNpcTarget existing) && existing != this)
            {
                Debug.LogError($"Duplicate NPC ID '{npcId}' on '{name}' and '{existing.name}'. Each NPC instance needs a unique ID even when both use the same Feralis definition.", this);
                return;
            }
            ActiveNpcIds[npcId] = this;
        }

        private void InitializePresentation()
        {
            FeralisDefinition definition = LoadDefinition();
            // Without a definition the method stops before the prompt, name label and minimap are
            // set up.
            if (definition == null)
            {
                Debug.LogError($"NPC '{npcId}' cannot load Feralis definition {monsterDefinitionId}.", this);
                return;
            }

            if (avatarView == null)
                avatarView = TryGetComponent(out FeralisAvatarView existingAvatar) ? existingAvatar : gameObject.AddComponent<FeralisAvatarView>();

            Transform activeVisualRoot = transform.Find("ActiveMonbudRoot/ActiveMonbudVisual");
            // The authored model is reused only when it was made for the current definition and is
            // still in its expected place; otherwise null is passed and the avatar view builds its
            // own.
            GameObject reusableModel = authoredModelDefinitionId == monsterDefinitionId &&
                authoredModel != null && authoredModel.transform.parent == activeVisualRoot
                ? authoredModel
                : null;
            // While the avatar is not yet showing a 3D model, each child of the visual root that
            // holds a renderer anywhere below it is removed, except the reusable model; children
            // without renderers stay. SetActive(false) hides the child at once, because Destroy
            // takes effect only at the end of the frame.
            if (!avatarView.IsUsing3DModel && activeVisualRoot != null)
            {
                foreach (Transform child in activeVisualRoot)
                {
                    if (child.gameObject == reusableModel || child.GetComponentInChildren<Renderer>(true) == null) continue;
                    child.gameObject.SetActive(false);
                    Destroy(child.gameObject);
                }
            }

            avatarView.SetDefinition(monsterDefinitionId, reusableModel);

            if (interactionPromptRoot == null)
                interactionPromptRoot = transform.Find("Container")?.gameObject;
            SetInteractionPromptVisible(false);

            ResolveMissionPresentationReferences();
            RefreshPresentation();

            MinimapIcon minimapIcon = GetComponent<MinimapIcon>();
            // Returning early is enough for the indicators, because RefreshPresentation above has
            // already refreshed them.
            if (!showOnMap)
            {
                minimapIcon?.SetVisible(false);
                return;
            }

            if (minimapIcon == null) minimapIcon = gameObject.AddComponent<MinimapIcon>();
            // Blank per-language names fall back to the definition's displayName, and an unset
            // mapIcon falls back to the definition's portraitSprite.
            string spanish = string.IsNullOrWhiteSpace(displayNameSpanish) ? definition.displayName : displayNameSpanish;
            string english = string.IsNullOrWhiteSpace(displayNameEnglish) ? definition.displayName : displayNameEnglish;
            minimapIcon.Configure(MinimapIconKind.Npc, mapIcon != null ? mapIcon : definition.portraitSprite,
                mapIconColor, mapIconSize, false, true, spanish, english, descriptionSpanish, descriptionEnglish);
            // Refreshes again now that the minimap icon exists, so it receives its mission badge.
            RefreshMissionIndicators();
        }

        private FeralisDefinition LoadDefinition()
        {
            FeralisCatalog catalog = FeralisCatalog.LoadDefault();
            return catalog?.LoadById(monsterDefinitionId);
        }

        /// <summary>
        /// Does nothing on clients, for an NPC with a blank id, or for a player without an owning
        /// connection.
        /// </summary>
        public void ServerReportTalk(PlayerShardController player)
        {
            if (!InstanceFinder.IsServerStarted || string.IsNullOrWhiteSpace(npcId) || player == null || player.Owner == null)
                return;
            MissionService.Instance?.ReportNpcTalk(player.Owner, npcId);
        }

        /// <summary>
        /// Accepting needs a valid server interaction, a known mission definition and this NPC as a
        /// giver of that mission. Only after AssignMission succeeds does it also report a talk with
        /// this NPC, the same report ServerReportTalk sends.
        /// </summary>
        public bool ServerTryAcceptMission(PlayerShardController player, string missionId)
        {
            MissionService service = MissionService.Instance;
            if (!IsValidServerInteraction(player, missionId, service) ||
                !service.TryGetDefinition(missionId, out MissionDefinition definition) ||
                !definition.IsGivenBy(npcId))
            {
                return false;
            }
            if (!service.AssignMission(player.Owner, missionId)) return false;
            service.ReportNpcTalk(player.Owner, npcId);
            return true;
        }

        /// <summary>
        /// The checks run in order and stop at the first failure, so
        /// CompleteFinalNpcObjectiveAndClaim is reached only when this NPC is where the mission is
        /// turned in.
        /// </summary>
        public bool ServerTryClaimMission(PlayerShardController player, string missionId)
        {
            MissionService service = MissionService.Instance;
            return IsValidServerInteraction(player, missionId, service) &&
                   service.TryGetDefinition(missionId, out MissionDefinition definition) &&
                   definition.IsTurnedInAt(npcId) &&
                   service.CompleteFinalNpcObjectiveAndClaim(player.Owner, missionId, npcId);
        }

        public bool TryGetPrimaryMission(out string missionId, out MissionState state)
        {
            // The out values are set first, so without a service the caller still gets an empty id
            // and Locked.
            missionId = string.Empty;
            state = MissionState.Locked;
            MissionService service = MissionService.Instance;
            if (service == null) return false;
            return service.TryGetPrimaryNpcMission(npcId, out missionId, out state);
        }

        /// <summary>
        /// The Unity null check also rejects a destroyed NPC whose entry is still in the map.
        /// </summary>
        public static bool TryGetById(string stableNpcId, out MissionNpcTarget npc)
        {
            if (!string.IsNullOrWhiteSpace(stableNpcId) &&
                ActiveNpcIds.TryGetValue(stableNpcId, out npc) && npc != null)
            {
                return true;
            }
            npc = null;
            return false;
        }

        public void SetInteractionPromptVisible(bool visible)
        {
            // Batch mode always hides the prompt, whatever the caller asked for.
            if (Application.isBatchMode) visible = false;
            if (interactionPromptRoot == null) interactionPromptRoot = transform.Find("Container")?.gameObject;
            if (interactionPromptRoot != null && interactionPromptRoot.activeSelf != visible)
                interactionPromptRoot.SetActive(visible);
        }

        /// <summary>
        /// Picks the closest registered NPC that is active and enabled and whose range, at least
        /// 0.25, reaches the point. Example: an NPC 2 units away with range 3 (4 ≤ 9) is kept, and
        /// one 4 units away with range 3 (16 &gt; 9) is skipped. On an exact tie the candidate
        /// enumerated first stays.
        /// </summary>
        public static bool TryGetNearest(Vector3 worldPosition, out MissionNpcTarget nearest)
        {
            nearest = null;
            float bestSqr = float.PositiveInfinity;
            foreach (MissionNpcTarget candidate in ActiveNpcIds.Values)
            {
                if (candidate == null || !candidate.isActiveAndEnabled) continue;
                float sqr = (candidate.transform.position - worldPosition).sqrMagnitude;
                float range = Mathf.Max(0.25f, candidate.interactionRange);
                if (sqr > range * range || sqr >= bestSqr) continue;
                nearest = candidate;
                bestSqr = sqr;
            }
            return nearest != null;
        }

        /// <summary>
        /// The service is checked for null here, so callers can dereference it once this returns
        /// true.
        /// </summary>
        private static bool IsValidServerInteraction(PlayerShardController player, string missionId,
            MissionService service)
        {
            return InstanceFinder.IsServerStarted && player != null && player.Owner != null &&
                service != null && !string.IsNullOrWhiteSpace(missionId);
        }

        /// <summary>
        /// The indicator roots are looked up by child name only while they are unassigned. The name
        /// label is looked up on every call, first at "NpcData/NpcName", then at any descendant
        /// named "NpcName", and it replaces the assigned label only when a TMP_Text is found.
        /// </summary>
        private void ResolveMissionPresentationReferences()
        {
            if (missionAvailableRoot == null)
                missionAvailableRoot = transform.Find("MissionAvailable")?.gameObject;
            if (missionCompleteRoot == null)
                missionCompleteRoot = transform.Find("MissionComplete")?.gameObject;

            Transform nameTransform = transform.Find("NpcData/NpcName") ?? FindDescendantByName(transform, "NpcName");
            TMP_Text resolvedNameText = nameTransform == null ? null : nameTransform.GetComponent<TMP_Text>();
            if (resolvedNameText != null) npcNameText = resolvedNameText;
        }

        /// <summary>
        /// Depth-first search that returns the first exact, case-sensitive match in child order,
        /// going down into each child's subtree before moving to its next sibling.
        /// </summary>
        private static Transform FindDescendantByName(Transform root, string childName)
        {
            foreach (Transform child in root)
            {
                if (string.Equals(child.name, childName, StringComparison.Ordinal))
                    return child;

                Transform nested = FindDescendantByName(child, childName);
                if (nested != null) return nested;
            }
            return null;
        }

        /// <summary>
        /// Reached on language changes and from InitializePresentation: relabels the name in the
        /// current language, then recomputes the indicators.
        /// </summary>
        private void RefreshPresentation()
        {
            ResolveMissionPresentationReferences();
            if (npcNameText != null) npcNameText.text = LocalizedDisplayName;
            RefreshMissionIndicators();
        }

        private void RefreshMissionIndicators()
        {
            if (Application.isBatchMode) return;
            ResolveMissionPresentationReferences();
            // The return value is ignored; the out values drive everything below, and without a
            // service they are an empty id and Locked.
            TryGetPrimaryMission(out string missionId, out MissionState state);
            // The snapshot is null when there is no service or the client holds no copy of that
            // mission.
            MissionSnapshot? mission = MissionService.Instance != null &&
                MissionService.Instance.ClientMissions.TryGetValue(missionId, out MissionSnapshot discovered)
                ? discovered
                : default(MissionSnapshot?);
            bool destination = NpcMissionBadgeSettings.IsDestination(state, mission, npcId);

            // The "available" root also covers missions already in progress, and the "complete"
            // root covers Completed alone.
            SetIndicatorActive(missionAvailableRoot, state == MissionState.Available || state == MissionState.Active);
            SetIndicatorActive(missionCompleteRoot, state == MissionState.Completed);

            var minimapIcon = GetComponent<MinimapIcon>();
            var badges = NpcMissionBadgeSettings.LoadDefault();
            bool challenge = TryGetComponent<ChallengeNpc>(out var challengeNpc) &&
                             challengeNpc.isActiveAndEnabled;
            // The challenge badge is toggled even when the badge settings fail to load, so an
            // existing badge still follows the ChallengeNpc state.
            if (_challengeBadge != null)
                _challengeBadge.gameObject.SetActive(challenge);
            if (badges != null)
            {
                // The available indicator pulses for a new offer or when this NPC is the mission's
                // destination, and the complete indicator always pulses.
                ApplyMissionSprite(missionAvailableRoot,
                    badges.GetNpcSprite(state, destination), badges.GetNpcColor(state, destination),
                    state == MissionState.Available || destination);
                ApplyMissionSprite(missionCompleteRoot, badges.readyToTurnIn, badges.completeColor, true);
                // The challenge badge needs both a challenge sprite and a name label to attach to.
                if (challenge && badges.challenge != null && npcNameText != null)
                {
                    if (_challengeBadge == null)
                    {
                        var badge = new GameObject("ChallengeBadge");
                        badge.transform.SetParent(npcNameText.transform, false);
                        _challengeBadge = badge.AddComponent<SpriteRenderer>();
                    }
                    _challengeBadge.sprite = badges.challenge;
                    _challengeBadge.sortingOrder = 20;
                    var nameBounds = npcNameText.rectTransform.rect;
                    var parentScale = npcNameText.transform.lossyScale;
                    // Places the badge to the right of the label's rect, 0.65 world units past its
                    // right edge, converted to local units by the parent's scale: with a parent x
                    // scale of 0.01 the gap is 65 local units. The badge is centred vertically on
                    // the label.
                    _challengeBadge.transform.localPosition = new Vector3(
                        nameBounds.xMax + 0.65f / Mathf.Max(0.01f, parentScale.x),
                        nameBounds.center.y, 0f);
                    // Sizes the badge to 0.74 world units tall: a sprite 0.5 units high gets 1.48,
                    // which is then divided by the parent's scale to cancel it.
                    float challengeScale = 0.74f / Mathf.Max(0.01f, badges.challenge.bounds.size.y);
                    _challengeBadge.transform.localScale = new Vector3(
                        challengeScale / Mathf.Max(0.01f, parentScale.x),
                        challengeScale / Mathf.Max(0.01f, parentScale.y),
                        1f);
                }
            }
            if (minimapIcon != null)
            {
                // The minimap pulse is off for challenge NPCs. Without badge settings the badge
                // sprite is null, its relative size falls back to 0.44, and the challenge colour
                // stays white.
                minimapIcon.MissionAttention = !challenge &&
                    (state == MissionState.Available || state == MissionState.Completed || destination);
                minimapIcon.SetBadge(challenge
                    ? badges?.challenge
                    : badges?.GetNpcSprite(state, destination),
                    badges != null ? badges.relativeSize : 0.44f,
                    challenge ? Color.white : badges?.GetNpcColor(state, destination));
            }
        }

        /// <summary>
        /// Targets the first SpriteRenderer under the root, inactive ones included. Its scale makes
        /// it 1.1 world units tall whatever the parent's scale: a 0.55-unit sprite under a parent
        /// of scale 0.5 gets s = 2 and a local scale of 4. The new local scale is passed on to
        /// MissionAttentionPulse along with the attention flag.
        /// </summary>
        private static void ApplyMissionSprite(GameObject root, Sprite sprite, Color color, bool attention)
        {
            if (root == null || sprite == null) return;
            SpriteRenderer badge = root.GetComponentInChildren<SpriteRenderer>(true);
            if (badge == null) return;
            badge.sprite = sprite;
            badge.color = color;
            Transform parent = badge.transform.parent;
            Vector3 parentWorldScale = parent != null ? parent.lossyScale : Vector3.one;
            float targetWorldSize = 1.1f;
            float s = targetWorldSize / Mathf.Max(0.01f, sprite.bounds.size.y);
            badge.transform.localScale = new Vector3(
                s / Mathf.Max(0.01f, parentWorldScale.x),
                s / Mathf.Max(0.01f, parentWorldScale.y), 1f);
            MissionAttentionPulse.SetWorld(badge, attention, badge.transform.localScale);
        }

        private static void SetIndicatorActive(GameObject indicator, bool active)
        {
            if (indicator != null && indicator.activeSelf != active)
                indicator.SetActive(active);
        }

        /// <summary>
        /// SubsystemRegistration runs when play starts, before any scene loads, so entries left
        /// from an earlier session are dropped even when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRegistry() => ActiveNpcIds.Clear();
    }
}
