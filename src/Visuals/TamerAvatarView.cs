/*
 * Builds and animates a tamer's client-side look. It instantiates a model prefab or a tinted
 * capsule under the object, then each frame derives horizontal speed from position change to
 * choose idle, walk or jog Animator states, play footstep sounds and hold timed command, victory
 * and defeat gestures. ApplyAppearance resolves a TamerAppearance through a TamerCatalog loaded
 * from Resources, rebuilds the visual with fixed state names and hands the appearance to
 * TamerModelOptions for headgear and smile blend shapes. TamerFootPlacement shifts humanoid hips
 * after animation to keep feet near the floor, TamerStudioMaterials swaps skinned mesh materials
 * for template copies, and TransformPulseAnimator scales a transform along a repeating curve while
 * registered for client visual updates.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using SelroFen.Optimization;
using SelroFen.Audio;

namespace SelroFen.Visuals
{
    /// <summary>Client-only tamer silhouette that can be replaced by real models and Animator clips.</summary>
    [DisallowMultipleComponent]
    public sealed class TamerAvatarView : MonoBehaviour
    {
        /// <summary>
        /// Jog has no serialized state name, so jogging works only when the controller has a state
        /// literally named "Jog".
        /// </summary>
        readonly static int JogHash = Animator.StringToHash("Jog");
        public enum PlaceholderGender
        {
            [InspectorName("Masculino (azul)")] Male,
            [InspectorName("Femenino (rosa)")] Female
        }

        [Tooltip("Optional client-only character prefab. Leave empty until the replacement characters are imported.")]
        [SerializeField] private GameObject modelPrefab;
        [SerializeField] private Vector3 localPosition;
        [SerializeField] private Vector3 localEulerAngles;
        [SerializeField] private Vector3 localScale = Vector3.one;
        [Header("Optional Animator State Mapping")]
        [Tooltip("Use the replacement controller's state names or full paths. Empty states are ignored.")]
        [SerializeField] private string idleState = "";
        [SerializeField] private string walkState = "";
        [SerializeField] private string commandState = "";
        [SerializeField] private string victoryState = "";
        [SerializeField] private string defeatState = "";
        [SerializeField, Min(0.01f)] private float commandSeconds = 1f;
        [SerializeField, Min(0.01f)] private float victorySeconds = 1f;
        [Header("Temporary Capsule")]
        [Tooltip("Local visual test only; not saved to the account or synchronized over the network.")]
        [SerializeField] private PlaceholderGender placeholderGender;

        /// <summary>
        /// Root of the built model or capsule; stays null in batch mode because Awake builds
        /// nothing, and Update then returns at once.
        /// </summary>
        private Transform _visualRoot;
        private Animator _animator;
        private Renderer[] _renderers = Array.Empty<Renderer>();
        private Vector3 _lastPosition;
        /// <summary>
        /// Set in BuildVisual only when an Animator is found; zero means no state, which HasState
        /// rejects.
        /// </summary>
        private int _idleHash, _walkHash;
        /// <summary>
        /// Last state cross-faded to, so Update issues a new cross-fade only when the wanted state
        /// changes; gestures and defeat also write it.
        /// </summary>
        private int _lastAnimatorState;
        private bool _defeated;
        /// <summary>
        /// Time.time until which a gesture keeps Update from returning to locomotion.
        /// </summary>
        private float _gestureUntil;
        /// <summary>
        /// Moving stays true until 0.12 seconds after the last frame above 0.08 units per second,
        /// so short stalls don't drop to idle.
        /// </summary>
        private float _movingUntil, _walkClipLength = 1f;
        private float _footstepTravel, _nextFootstep;
        private Vector3? _lookTarget;
        /// <summary>
        /// Time.time until which a victory requested while moving is still waiting to play.
        /// </summary>
        private float _queuedVictoryUntil;
        private Material _placeholderMaterial;
        /// <summary>
        /// Colour currently shown by the capsule material; Update compares it with the serialized
        /// field to pick up inspector changes.
        /// </summary>
        private PlaceholderGender _appliedPlaceholderGender;
        private TamerAppearance _appearance;
        /// <summary>
        /// True after ApplyAppearance succeeds; enables jog, Animator speed scaling and reading
        /// clip lengths.
        /// </summary>
        private bool _catalogModel;
        /// <summary>
        /// Smoothed horizontal speed in units per second.
        /// </summary>
        private float _locomotionSpeed, _jogClipLength = 0.72f;
        private bool _jogging;
        public bool IsDefeated => _defeated;
        /// <summary>
        /// Returns early in batch mode or when this exact appearance is already shown, Equals
        /// comparing all five fields. An unresolvable appearance falls back to the catalog default,
        /// and if that fails too nothing changes. On success the old root is replaced, the state
        /// names are forced to fixed names and the motion timers reset, so the new model starts
        /// from idle.
        /// </summary>
        public void ApplyAppearance(TamerAppearance appearance)
        {
            if (Application.isBatchMode || _catalogModel && _appearance.Equals(appearance)) return;
            TamerCatalog catalog = Resources.Load<TamerCatalog>(TamerCatalog.ResourcePath);
            if (catalog == null) return;
            if (!catalog.TryResolve(appearance, out _, out var outfit))
            {
                appearance = catalog.DefaultAppearance;
                if (!catalog.TryResolve(appearance, out _, out outfit)) return;
            }
            _appearance = appearance; _catalogModel = true;
            // Destroy only takes effect at the end of the frame, so the old root is deactivated
            // first to hide it immediately.
            if (_visualRoot != null) { _visualRoot.gameObject.SetActive(false); Destroy(_visualRoot.gameObject); }
            if (_placeholderMaterial != null) { Destroy(_placeholderMaterial); _placeholderMaterial = null; }
            // Catalog prefabs get no offset, rotation or scale, overwriting whatever the inspector
            // held.
            modelPrefab = outfit.prefab; localPosition = Vector3.zero; localEulerAngles = Vector3.zero; localScale = Vector3.one;
            idleState = "Idle"; walkState = "Walk"; commandState = "Command"; victoryState = "Victory"; defeatState = "Defeat";
            // Resetting _lastPosition keeps the next Update from measuring distance across the
            // swap.
            _lastAnimatorState = 0; _gestureUntil = 0; _movingUntil = 0; _locomotionSpeed = 0; _jogging = false; _lastPosition = transform.position;
            BuildVisual();
            if (_visualRoot == null) return;
            // Prefabs without TamerModelOptions skip headgear and expression handling.
            _visualRoot.GetComponentInChildren<TamerModelOptions>(true)?.Apply(appearance);
            _renderers = _visualRoot.GetComponentsInChildren<Renderer>(true);
            // SetDefeated ignores repeated values, so a tamer already defeated is put straight
            // into the new model's defeat state here.
            if (_defeated && HasState(StateHash(defeatState))) _animator.Play(StateHash(defeatState));
        }

        /// <summary>
        /// Unites bounds of enabled, active renderers from the cached list, skipping particle and
        /// trail renderers; the first match seeds the box and later ones are encapsulated. Returns
        /// false with default bounds when none qualify.
        /// </summary>
        public bool TryGetVisualBounds(out Bounds bounds)
        {
            bounds = default;
            var found = false;
            foreach (Renderer renderer in _renderers)
            {
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy ||
                    renderer is ParticleSystemRenderer || renderer is TrailRenderer) continue;
                if (!found) { bounds = renderer.bounds; found = true; }
                else bounds.Encapsulate(renderer.bounds);
            }
            return found;
        }

        private void Awake()
        {
            // In batch mode no visual is built, leaving _visualRoot null.
            if (Application.isBatchMode) return;
            BuildVisual();
            if (_visualRoot != null) _renderers = _visualRoot.GetComponentsInChildren<Renderer>(true);
            _lastPosition = transform.position;
        }

        private void Update()
        {
            if (_visualRoot == null) return;
            if (_placeholderMaterial != null && _appliedPlaceholderGender != placeholderGender)
            {
                ApplyPlaceholderColor();
            }
            // Vertical movement is projected away so only horizontal travel counts as walking.
            var distance = Vector3.ProjectOnPlane(
                transform.position - _lastPosition, Vector3.up).magnitude;
            _lastPosition = transform.position;
            float immediateSpeed = Time.deltaTime > 0f ? distance / Time.deltaTime : 0f;
            // A horizontal jump over 3 units in one frame resets speed and the moving timer
            // instead of producing a huge speed spike.
            if (distance > 3f) { immediateSpeed = 0f; _movingUntil = 0f; _locomotionSpeed = 0f; }
            // Frame-rate independent smoothing: at 60 fps the factor 1 - e^(-10 × 0.0167) is about
            // 0.15, so speed covers roughly 15% of the gap each frame.
            _locomotionSpeed = Mathf.Lerp(_locomotionSpeed, immediateSpeed, 1f - Mathf.Exp(-10f * Time.deltaTime));
            // Example: 0.05 units in 0.0167 seconds is 3 units per second, above 0.08, so the
            // tamer counts as moving for the next 0.12 seconds.
            if (immediateSpeed > 0.08f) _movingUntil = Time.time + 0.12f;
            bool moving = Time.time < _movingUntil;
            // Footsteps follow distance rather than animation: one sound per 0.85 units travelled,
            // at most one every 0.18 seconds; jumps, still frames and defeat clear the accumulated
            // travel.
            if (!_defeated && distance < 3f && distance > 0.0001f)
            {
                _footstepTravel += distance;
                if (_footstepTravel >= 0.85f && Time.time >= _nextFootstep)
                {
                    _footstepTravel = 0f; _nextFootstep = Time.time + 0.18f;
                    var audio = FeralisAudioService.Instance;
                    // Plays only when the audio service exists and InRange accepts this position
                    // with radius 24; the clip name is built from the surface found at the
                    // position.
                    if (audio != null && audio.InRange(transform.position, 24f))
                        FeralisAudioService.Follow(
                            "Step_" + FeralisFootstepSurface.At(transform.position) + "_Medium",
                            transform, 0.4f);
                }
            }
            else _footstepTravel = 0f;
            // Defeated tamers only turn toward the look target; gestures and locomotion are
            // skipped.
            if (_defeated) { FaceTarget(); return; }
            // A victory queued while moving plays once the tamer stops, provided it stops within 3
            // seconds of the request.
            if (!moving && _queuedVictoryUntil > Time.time)
            {
                _queuedVictoryUntil = 0f; PlayVictory();
            }
            // While a gesture is timed and the tamer is still, keep facing the target and leave
            // the gesture state playing; moving cancels it.
            if (_gestureUntil > Time.time && !moving) { FaceTarget(); return; }
            // With no gesture, the look target is cleared and the visual eases back to its
            // configured rest rotation.
            _gestureUntil = 0f; _lookTarget = null; if (_visualRoot != null) _visualRoot.localRotation = Quaternion.Slerp(_visualRoot.localRotation, Quaternion.Euler(localEulerAngles), 1f - Mathf.Exp(-10f * Time.deltaTime));
            // Hysteresis: jogging starts above 2.55 units per second and continues until speed
            // falls below 2.15, so speeds near one threshold don't flicker between states.
            _jogging = moving && _catalogModel && HasState(JogHash) && _locomotionSpeed >
                (_jogging ? 2.15f : 2.55f);
            int state = moving ? (_jogging ? JogHash : _walkHash) : _idleHash;
            // Playback rate is speed over 4 for jog or 1.2 for walk, clamped to 0.65–1.6; walking
            // at 1.8 gives 1.5, jogging at 2.2 gives 0.55, raised to 0.65.
            if (_catalogModel && _animator != null) _animator.speed = moving
                ? Mathf.Clamp(_locomotionSpeed / (_jogging ? 4f : 1.2f), 0.65f, 1.6f) : 1f;
            if (state != _lastAnimatorState && HasState(state))
            {
                // Switching between walk and jog keeps the cycle phase: normalized time 0.5 in
                // walk becomes a 0.36-second offset into a 0.72-second jog clip. Other changes
                // start at zero.
                float phase = moving && (_lastAnimatorState == _walkHash || _lastAnimatorState == JogHash)
                    ? Mathf.Repeat(_animator.GetCurrentAnimatorStateInfo(0).normalizedTime, 1f) : 0f;
                _animator.CrossFadeInFixedTime(state, 0.16f, 0, phase * (_jogging ? _jogClipLength : _walkClipLength));
                _lastAnimatorState = state;
            }
        }

        /// <summary>
        /// Ignored while moving, while defeated or when the command state is missing.
        /// </summary>
        public void PlayCommand(Vector3 target) =>
            PlayGesture(commandState, commandSeconds, target);

        /// <summary>
        /// While moving, a victory is queued for 3 seconds rather than dropped; Update plays it
        /// when the tamer stops.
        /// </summary>
        public void PlayVictory()
        {
            if (_defeated) return;
            if (Time.time < _movingUntil) { _queuedVictoryUntil = Time.time + 3f; return; }
            PlayGesture(victoryState, victorySeconds, null);
        }

        private void PlayGesture(string state, float seconds, Vector3? target)
        {
            if (_defeated || _animator == null || Time.time < _movingUntil) return;
            int hash = StateHash(state);
            if (!HasState(hash)) return;
            _lookTarget = target;
            _gestureUntil = Time.time + seconds;
            // Locomotion may have scaled the Animator speed, so gestures reset it to normal.
            _animator.speed = 1f;
            _animator.CrossFadeInFixedTime(hash, 0.16f);
            _lastAnimatorState = hash;
        }

        /// <summary>
        /// Repeated calls with the same value do nothing. Clears gestures and any queued victory,
        /// faces the companion when defeated, and cross-fades to defeat in 0.2 seconds or idle in
        /// 0.3; if the state is missing the flags still change but the animation does not.
        /// </summary>
        public void SetDefeated(bool defeated, Vector3 companionPosition)
        {
            if (_defeated == defeated) return;
            _defeated = defeated; _gestureUntil = 0f; _queuedVictoryUntil = 0f;
            _lookTarget = defeated ? companionPosition : null;
            _movingUntil = 0f;
            _lastPosition = transform.position;
            int state = defeated ? StateHash(defeatState) : _idleHash;
            if (!HasState(state)) return;
            _animator.speed = 1f;
            _animator.CrossFadeInFixedTime(state, defeated ? 0.2f : 0.3f);
            _lastAnimatorState = state;
        }

        /// <summary>
        /// Turns the visual so its forward points horizontally at the target, with the configured
        /// rotation applied after the look rotation; targets closer than 0.1 units horizontally are
        /// ignored because their direction is unstable.
        /// </summary>
        private void FaceTarget()
        {
            if (_visualRoot == null || _lookTarget == null) return;
            var direction = Vector3.ProjectOnPlane(
                _lookTarget.Value - transform.position, Vector3.up);
            if (direction.sqrMagnitude < 0.01f) return;
            _visualRoot.rotation = Quaternion.Slerp(_visualRoot.rotation,
                Quaternion.LookRotation(direction) * Quaternion.Euler(localEulerAngles),
                1f - Mathf.Exp(-8f * Time.deltaTime));
        }

        /// <summary>
        /// Instantiates the prefab under this object with the serialized offsets, or builds the
        /// capsule when no prefab is set.
        /// </summary>
        private void BuildVisual()
        {
            if (modelPrefab == null) { BuildPlaceholder(); return; }

            if (modelPrefab != null)
            {
                var model = Instantiate(modelPrefab, transform);
                model.name = "TamerModel (Client)";
                _visualRoot = model.transform;
                _visualRoot.localPosition = localPosition;
                _visualRoot.localRotation = Quaternion.Euler(localEulerAngles);
                _visualRoot.localScale = localScale;
                _animator = model.GetComponentInChildren<Animator>(true);
                if (_animator != null)
                {
                    // Root motion is off so clips leave the model at its configured local offset.
                    _animator.applyRootMotion = false;
                    _idleHash = StateHash(idleState);
                    _walkHash = StateHash(walkState);
                    // Lengths reset to defaults, then any clip whose name contains Walk or Jog
                    // overrides them, later matches winning; only catalog models read clips.
                    _walkClipLength = 1f;
                    _jogClipLength = 0.72f;
                    if (_catalogModel && _animator.runtimeAnimatorController != null)
                        foreach (var clip in _animator.runtimeAnimatorController.animationClips)
                        {
                            if (clip.name.Contains("Walk")) _walkClipLength = clip.length;
                            if (clip.name.Contains("Jog")) _jogClipLength = clip.length;
                        }
                }
            }

        }

        /// <summary>
        /// Unity's capsule is 2 units tall, so scale 0.875 gives 1.75 and the 0.875 offset puts its
        /// base at the root origin.
        /// </summary>
        private void BuildPlaceholder()
        {
            var root = new GameObject("PlayerCapsulePlaceholder");
            _visualRoot = root.transform;
            _visualRoot.SetParent(transform, false);
            _visualRoot.localPosition = localPosition;
            _visualRoot.localRotation = Quaternion.Euler(localEulerAngles);
            _visualRoot.localScale = localScale;

            var body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            body.name = "Body";
            body.transform.SetParent(_visualRoot, false);
            body.transform.localPosition = new Vector3(0f, 0.875f, 0f);
            body.transform.localScale = new Vector3(0.6f, 0.875f, 0.6f);
            var collider = body.GetComponent<Collider>();
            // Disabled before Destroy because Destroy is deferred and the collider would otherwise
            // act for the rest of the frame.
            collider.enabled = false;
            Destroy(collider);

            var shader = Shader.Find("Universal Render Pipeline/Lit") ??
                Shader.Find("Standard");
            // Without either shader the capsule keeps its default material and
            // _placeholderMaterial stays null, so it is never recoloured.
            if (shader == null) return;
            _placeholderMaterial = new Material(shader) { name = "Player Capsule (Runtime)" };
            body.GetComponent<Renderer>().sharedMaterial = _placeholderMaterial;
            ApplyPlaceholderColor();
        }

        private void ApplyPlaceholderColor()
        {
            if (_placeholderMaterial == null) return;
            // Recording the applied gender makes Update recolour only when the field changes.
            _appliedPlaceholderGender = placeholderGender;
            _placeholderMaterial.color = placeholderGender == PlaceholderGender.Female
                ? new Color(1f, 0.22f, 0.6f) : new Color(0.08f, 0.35f, 1f);
        }

        /// <summary>
        /// The runtime capsule material is created here, so it is destroyed with this component.
        /// </summary>
        private void OnDestroy()
        { if (_placeholderMaterial != null) Destroy(_placeholderMaterial); }

        /// <summary>
        /// Blank names map to 0, which HasState treats as missing.
        /// </summary>
        private static int StateHash(string state)
        {
            return string.IsNullOrWhiteSpace(state) ? 0 : Animator.StringToHash(state);
        }

        /// <summary>
        /// Checks only layer 0 of the current controller.
        /// </summary>
        private bool HasState(int state)
        {
            return state != 0 && _animator != null &&
                _animator.runtimeAnimatorController != null && _animator.HasState(0, state);
        }
    }
    /// <summary>
    /// Strings compare by content; a default instance has null ids, which TryResolve rejects.
    /// </summary>
    [Serializable] public struct TamerAppearance : IEquatable<TamerAppearance>
    {
        public bool configured;
        public string characterId;
        public string outfitId;
        public bool hideHeadgear;
        public byte expression;
        public bool Equals(TamerAppearance other) => configured == other.configured && characterId == other.characterId &&
            outfitId == other.outfitId && hideHeadgear == other.hideHeadgear && expression == other.expression;
    }
    [Serializable] public sealed class TamerOutfit
    {
        public string id;
        public GameObject prefab;
        public bool hasHeadgear;
        public bool hasExpression;
    }
    [Serializable] public sealed class TamerDefinition
    {
        public string id, spanishName, englishName, spanishOrigin, englishOrigin;
        public Sprite portrait;
        [Min(0), Tooltip("One-time gem unlock per character and world. Zero is free; all outfits are included.")]
        public int gemPrice;
        public TamerOutfit[] outfits = Array.Empty<TamerOutfit>();
    }
    /// <summary>
    /// Loaded by ApplyAppearance from Resources at ResourcePath.
    /// </summary>
    [CreateAssetMenu(menuName = "Feralis/Tamer Catalog")]
    public sealed class TamerCatalog : ScriptableObject
    {
        public const string ResourcePath = "Tamers/TamerCatalog";
        public const float VisualHeight = 1.75f;
        public TamerDefinition[] characters = Array.Empty<TamerDefinition>();
        public Material studioMaterial;
        /// <summary>
        /// Rejects empty ids, ids over 80 characters and expressions over 100 before searching.
        /// Only the first character with a matching id is examined: if none of its outfits match
        /// with a prefab, it returns false without checking later characters.
        /// </summary>
        public bool TryResolve(TamerAppearance appearance, out TamerDefinition character, out TamerOutfit outfit)
        {
            character = null; outfit = null;
            if (string.IsNullOrEmpty(appearance.characterId) || appearance.characterId.Length > 80 ||
                string.IsNullOrEmpty(appearance.outfitId) || appearance.outfitId.Length > 80 ||
                appearance.expression > 100) return false;
            foreach (var candidate in characters)
            {
                if (candidate == null || candidate.id != appearance.characterId) continue;
                foreach (var candidateOutfit in candidate.outfits)
                    if (candidateOutfit != null && candidateOutfit.id == appearance.outfitId &&
                        candidateOutfit.prefab != null) { character = candidate; outfit = candidateOutfit; return true; }
                return false;
            }
            return false;
        }
        /// <summary>
        /// Adds to TryResolve the configured flag, allows hidden headgear only on outfits that have
        /// headgear and a nonzero expression only on outfits that support one.
        /// </summary>
        public bool IsValid(TamerAppearance appearance)
        {
            return appearance.configured && TryResolve(appearance, out _, out var outfit) &&
                (!appearance.hideHeadgear || outfit.hasHeadgear) &&
                (appearance.expression == 0 || outfit.hasExpression);
        }
        /// <summary>
        /// First outfit of the first character, with configured false and expression 0; default
        /// values when the catalog has no characters or the first has no outfits.
        /// </summary>
        public TamerAppearance DefaultAppearance => characters.Length > 0 && characters[0].outfits.Length > 0
            ? new TamerAppearance { characterId = characters[0].id, outfitId = characters[0].outfits[0].id }
            : default;
    }
    /// <summary>
    /// Execution order 100 runs this after default-order scripts so the hips shift is the last
    /// change to the pose.
    /// </summary>
    [DefaultExecutionOrder(100)] public sealed class TamerFootPlacement : MonoBehaviour
    {
        public float soleHeight = 0.065f;
        Animator _animator; Transform _hips, _left, _right;
        void Awake()
        {
            _animator = GetComponentInChildren<Animator>();
            // Non-humanoid or missing Animators disable the component, since the bones come from
            // humanoid mapping.
            if (_animator == null || !_animator.isHuman) { enabled = false; return; }
            _hips = _animator.GetBoneTransform(HumanBodyBones.Hips);
            _left = _animator.GetBoneTransform(HumanBodyBones.LeftFoot);
            _right = _animator.GetBoneTransform(HumanBodyBones.RightFoot);
        }
        void LateUpdate()
        {
            if (_hips == null || _left == null || _right == null || _animator == null || !_animator.isActiveAndEnabled) return;
            // Example: floor at y 0.065 with the lowest foot at 0.165 gives error 0.1, so the hips
            // drop 0.1; a foot below the floor gives a negative error that raises them.
            float floor = transform.position.y + soleHeight * transform.lossyScale.y;
            float error = Mathf.Min(_left.position.y, _right.position.y) - floor;
            float jog = _animator.GetCurrentAnimatorStateInfo(0).IsName("Jog") ? 1f : 0f;
            // During a transition the jog weight blends toward the next state by transition
            // progress.
            if (_animator.IsInTransition(0))
                jog = Mathf.Lerp(jog, _animator.GetNextAnimatorStateInfo(0).IsName("Jog") ? 1f : 0f, Mathf.Clamp01(_animator.GetAnimatorTransitionInfo(0).normalizedTime));
            float correction = Mathf.Clamp(error, -0.35f, 0.35f);
            // Only downward corrections fade out while jogging; at full jog the hips are only
            // raised, never lowered.
            if (correction > 0f) correction *= 1f - jog;
            _hips.position -= Vector3.up * correction;
        }
    }
    /// <summary>
    /// Applied by TamerAvatarView after a catalog model is built.
    /// </summary>
    public sealed class TamerModelOptions : MonoBehaviour
    {
        public GameObject[] headgear = Array.Empty<GameObject>();
        public SkinnedMeshRenderer[] faces = Array.Empty<SkinnedMeshRenderer>();
        public int[] smileIndices = Array.Empty<int>();
        public void Apply(TamerAppearance appearance)
        {
            foreach (var item in headgear) if (item != null) item.SetActive(!appearance.hideHeadgear);
            // faces and smileIndices are parallel; extra entries in the longer array are ignored
            // and negative indices skip that face. The expression value 0–100 is used directly as
            // blend-shape weight.
            for (var i = 0; i < faces.Length && i < smileIndices.Length; i++)
                if (faces[i] != null && smileIndices[i] >= 0) faces[i].SetBlendShapeWeight(smileIndices[i], appearance.expression);
        }
    }
    /// <summary>
    /// Replaces each material on skinned mesh renderers with a copy of a template, making one copy
    /// per distinct source so shared materials stay shared. Albedo texture, tiling, offset and base
    /// colour are carried over; sources whose _Surface is above zero get alpha blending, no depth
    /// write and queue 3000. Copies are tracked and destroyed with the component.
    /// </summary>
    public sealed class TamerStudioMaterials : MonoBehaviour
    {
        readonly List<Material> _owned = new List<Material>();
        public void Apply(Material template)
        {
            if (template == null) return;
            var replacements = new Dictionary<Material, Material>();
            foreach (var renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var materials = renderer.sharedMaterials;
                for (var i = 0; i < materials.Length; i++)
                {
                    var source = materials[i]; if (source == null) continue;
                    if (!replacements.TryGetValue(source, out var replacement))
                    {
                        replacement = new Material(template) { name = source.name + " (Studio)" };
                        string property = FindAlbedoProperty(source);
                        if (property != null)
                        {
                            replacement.SetTexture("_BaseMap", source.GetTexture(property));
                            replacement.SetTextureScale("_BaseMap", source.GetTextureScale(property));
                            replacement.SetTextureOffset("_BaseMap", source.GetTextureOffset(property));
                        }
                        if (source.HasProperty("_BaseColor")) replacement.SetColor("_BaseColor", source.GetColor("_BaseColor"));
                        if (source.HasProperty("_Surface") && source.GetFloat("_Surface") > 0f)
                        {
                            replacement.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                            replacement.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                            replacement.SetFloat("_ZWrite", 0); replacement.renderQueue = 3000;
                        }
                        replacements.Add(source, replacement); _owned.Add(replacement);
                    }
                    materials[i] = replacement;
                }
                renderer.sharedMaterials = materials;
            }
        }
        /// <summary>
        /// Returns the first candidate the material has with a texture assigned, in the listed
        /// order, or null.
        /// </summary>
        public static string FindAlbedoProperty(Material material)
        {
            string[] candidates = { "_TextureSample1", "_TextureSample", "_BaseMap", "_MainTex" };
            foreach (var name in candidates) if (material.HasProperty(name) && material.GetTexture(name) != null) return name;
            return null;
        }
        /// <summary>
        /// Destroy cannot be used outside play mode, so edit-mode cleanup uses DestroyImmediate.
        /// </summary>
        void OnDestroy() { foreach (var material in _owned) if (material != null) { if (Application.isPlaying) Destroy(material); else DestroyImmediate(material); } }
    }

    /// <summary>Client-only, scale-preserving area hint.</summary>
    [DisallowMultipleComponent]
    public sealed class TransformPulseAnimator : MonoBehaviour, IClientVisualUpdateTarget
    {
        [Header("Target")]
        [Tooltip("Transform to grow and shrink. Uses this object when left empty.")]
        [SerializeField] private Transform target;
        [Header("Pulse")]
        [SerializeField, Min(0.01f)] private float minimumScaleMultiplier = 0.92f;
        [SerializeField, Min(0.01f)] private float maximumScaleMultiplier = 1.08f;
        [Tooltip("Seconds for one complete grow-and-shrink cycle.")]
        [SerializeField, Min(0.05f)] private float cycleDuration = 0.8f;
        [SerializeField] private AnimationCurve scaleCurve = new AnimationCurve(
            new Keyframe(0f, 0f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0f));
        [SerializeField] private bool useUnscaledTime = true;
        [SerializeField] private bool randomizeStartingPhase;

        /// <summary>
        /// Scale the multiplier is applied to each frame, so pulsing never compounds.
        /// </summary>
        private Vector3 _baseScale;
        private float _elapsed;
        private bool _capturedBaseScale;
        private Renderer _visibilityRenderer;
        private bool _visualUpdatesSuspended;

        private void Awake() => CaptureBaseScale();

        /// <summary>
        /// Base scale is recaptured on every enable, after OnDisable has restored it; a random
        /// start phase keeps multiple pulsers out of step.
        /// </summary>
        private void OnEnable()
        {
            ClientVisualUpdateRegistry.Register(this);
            CaptureBaseScale();
            _elapsed = randomizeStartingPhase ? UnityEngine.Random.value * cycleDuration : 0f;
            ApplyScale();
        }

        private void Update()
        {
            // While suspended the scale and elapsed time freeze, so resuming continues from the
            // same phase.
            if (_visualUpdatesSuspended) return;
            if (!_capturedBaseScale) CaptureBaseScale();
            _elapsed += useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
            ApplyScale();
        }

        /// <summary>
        /// Restores the captured scale so a disabled target doesn't stay mid-pulse.
        /// </summary>
        private void OnDisable()
        {
            ClientVisualUpdateRegistry.Unregister(this);
            if (_capturedBaseScale && target != null) target.localScale = _baseScale;
        }

        public bool TryGetVisualBounds(out Bounds bounds)
        {
            // Caches the own renderer, or else the first child renderer including inactive ones.
            _visibilityRenderer ??= TryGetComponent(out Renderer own) ? own : GetComponentInChildren<Renderer>(true);
            if (_visibilityRenderer == null) { bounds = default; return false; }
            bounds = _visibilityRenderer.bounds;
            return true;
        }

        public void SetVisualUpdatesSuspended(bool suspended)
        {
            _visualUpdatesSuspended = suspended;
        }

        /// <summary>
        /// Keeps maximum at or above minimum, minimum at least 0.01 and the cycle at least 0.05
        /// seconds.
        /// </summary>
        private void OnValidate()
        {
            if (target == null) target = transform;
            minimumScaleMultiplier = Mathf.Max(0.01f, minimumScaleMultiplier);
            maximumScaleMultiplier = Mathf.Max(minimumScaleMultiplier, maximumScaleMultiplier);
            cycleDuration = Mathf.Max(0.05f, cycleDuration);
        }

        [ContextMenu("Capture Current Scale As Base")]
        public void CaptureBaseScale()
        {
            if (target == null) target = transform;
            _baseScale = target.localScale;
            _capturedBaseScale = true;
        }

        /// <summary>
        /// Example with defaults: 0.2 seconds into a 0.8-second cycle is 0.25; the default curve
        /// gives 0.5 there, so the multiplier is 1.0, and at 0.4 seconds it peaks at 1.08. Clamping
        /// the curve keeps the scale within the two multipliers.
        /// </summary>
        private void ApplyScale()
        {
            if (target == null) return;
            float normalized = Mathf.Repeat(_elapsed / cycleDuration, 1f);
            float curveValue = Mathf.Clamp01(scaleCurve.Evaluate(normalized));
            float multiplier = Mathf.Lerp(
                minimumScaleMultiplier, maximumScaleMultiplier, curveValue);
            target.localScale = _baseScale * multiplier;
        }
    }
}
