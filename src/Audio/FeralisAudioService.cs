/*
 * Plays named cues from a catalog through a fixed pool of AudioSources and drives looping music
 * and ambience, while a separate director turns game events and periodic polling into those cues.
 * Callers use the static Play, At and Follow entry points. Emit claims a pool slot and starts
 * loading the clip, and Update starts the source once the clip has loaded, moves it with a
 * followed transform, refreshes its volume and frees the slot when it finishes. SetSoundscape
 * fades between the two sources of each loop pair. The director subscribes to game events while
 * enabled, compares new snapshots with the copies it keeps, and every 0.2 seconds passes music and
 * ambience ids to SetSoundscape.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SelroFen.Audio
{
    /// <summary>
    /// Pooled cue playback with distance culling and per-cue cooldowns. Clips load before
    /// their sources start; a fixed 24-source pool serves all cues, and music and ambience
    /// each cross-fade between two looping sources.
    /// </summary>
    [DefaultExecutionOrder(-600)]
    public sealed class FeralisAudioService : MonoBehaviour
    {
        /// <summary>
        /// Set by the first non-batch instance in Awake, and cleared by ResetSession and OnDestroy.
        /// </summary>
        public static FeralisAudioService Instance { get; private set; }
        const int PoolSize = 24;

        [SerializeField] FeralisAudioCatalog catalog;
        /// <summary>
        /// Indexed by the bus enum's int value, and Awake replaces these defaults with saved
        /// values. Gain multiplies entry 0 into every bus.
        /// </summary>
        readonly float[] _volumes = { 0.8f, 0.45f, 0.35f, 0.7f, 0.65f, 0.7f };
        /// <summary>
        /// The cooldown key pairs a cue id with a followed entity, so one cue on two followed
        /// transforms has two cooldowns. Calls without a follow target share the default entity.
        /// </summary>
        readonly Dictionary<(string id, EntityId follow), float> _cooldowns = new();
        readonly Dictionary<string, int> _lastVariation = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds each clip's last play time, which Trim uses to unload clips left idle for 45
        /// seconds.
        /// </summary>
        readonly Dictionary<AudioClip, float> _loaded = new();
        /// <summary>
        /// Scratch lists let Trim collect keys first and remove them afterwards, instead of
        /// changing a dictionary while enumerating it.
        /// </summary>
        readonly List<AudioClip> _expired = new();
        readonly List<(string, EntityId)> _expiredKeys = new();
        /// <summary>
        /// Two loops per channel, so a new track can fade in on one source while the old one fades
        /// out on the other.
        /// </summary>
        readonly Loop[] _music = { new(), new() };
        readonly Loop[] _ambience = { new(), new() };
        Slot[] _pool;
        AudioListener _listener;
        /// <summary>
        /// _listenerRetry limits listener searches to one per second, _nextTrim schedules Trim, and
        /// _duckUntil holds the music duck.
        /// </summary>
        float _listenerRetry, _nextTrim, _duckUntil;
        string _musicId, _ambienceId;
        int _musicIndex, _ambienceIndex;

        /// <summary>
        /// Clears the statics at subsystem registration, so a play session started without a domain
        /// reload does not see an old instance or old subscribers.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetSession()
        {
            Instance = null;
            VolumesChanged = null;
        }

        void Awake()
        {
            // Batch-mode and duplicate instances destroy themselves, so only the first one
            // survives.
            if (Application.isBatchMode || Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            DontDestroyOnLoad(gameObject);
            if (!catalog) catalog = Resources.Load<FeralisAudioCatalog>("Audio/FeralisAudioCatalog");
            for (var bus = 0; bus < _volumes.Length; bus++)
            {
                const string Root = "Feralis.Audio.";
                // Keys are the prefix plus the bus enum name, the same format SetVolume writes,
                // and the built-in value is the fallback.
                var saved = PlayerPrefs.GetFloat(Root + (FeralisAudioBus)bus, _volumes[bus]);
                // A non-finite saved value keeps the default, and a finite one is clamped to 0–1.
                _volumes[bus] = float.IsFinite(saved) ? Mathf.Clamp01(saved) : _volumes[bus];
            }
            _pool = new Slot[PoolSize];
            for (var index = 0; index < PoolSize; index++) _pool[index] = new() { source = Source("Cue " + index) };
            foreach (var loop in _music) loop.source = Source("Music");
            foreach (var loop in _ambience) loop.source = Source("Ambience");
        }

        /// <summary>
        /// Creates a child source with 2D defaults. Emit sets the spatial blend and max distance
        /// per cue.
        /// </summary>
        AudioSource Source(string label)
        {
            var holder = new GameObject(label);
            holder.transform.SetParent(transform, false);
            var source = holder.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.dopplerLevel = 0; source.spatialBlend = 0;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 2;
            return source;
        }

        public float Volume(FeralisAudioBus bus) => _volumes[(int)bus];
        public void SetVolume(FeralisAudioBus bus, float value)
        {
            // NaN or infinity is ignored and raises no event.
            if (!float.IsFinite(value)) return;
            _volumes[(int)bus] = Mathf.Clamp01(value);
            PlayerPrefs.SetFloat("Feralis.Audio." + bus, _volumes[(int)bus]);
            VolumesChanged?.Invoke();
        }
        /// <summary>
        /// SetVolume only stages prefs. This call, and OnDestroy through it, writes them to disk.
        /// </summary>
        public void SaveVolumes() => PlayerPrefs.Save();
        /// <summary>
        /// Example: entry 0 at 0.8 and a bus at 0.45 give 0.36. Without an instance the gain is 1.
        /// </summary>
        public static float Gain(FeralisAudioBus bus) => Instance ? Instance._volumes[0] * Instance._volumes[(int)bus] : 1;
        public static event Action VolumesChanged;

        public static void Play(string id) => Instance?.Emit(id, null, null, 1);
        public static void At(string id, Vector3 point, float gain = 1) => Instance?.Emit(id, point, null, gain);
        /// <summary>
        /// A missing transform plays nothing. The range check uses the transform's position at call
        /// time.
        /// </summary>
        public static void Follow(string id, Transform source, float gain = 1) { if (source) Instance?.Emit(id, source.position, source, gain); }
        /// <summary>
        /// Frees only attached slots that follow this transform.
        /// </summary>
        public static void StopAttached(Transform source)
        {
            if (!Instance || Instance._pool == null) return;
            foreach (var slot in Instance._pool)
                if (slot.attached && slot.follow == source) Instance.Release(slot);
        }

        /// <summary>
        /// Returns false whenever no active listener is found.
        /// </summary>
        public bool InRange(Vector3 point, float distance)
        {
            // A missing or disabled listener starts a new search, but at most once per second, and
            // the check returns false in between.
            if (!_listener || !_listener.isActiveAndEnabled)
            {
                if (Time.unscaledTime < _listenerRetry) return false;
                _listenerRetry = Time.unscaledTime + 1;
                _listener = null;
                foreach (var listener in FindObjectsByType<AudioListener>()) if (listener.isActiveAndEnabled) { _listener = listener; break; }
            }
            // Compares squared lengths: a distance of 20 accepts points up to 400 squared units
            // away.
            return _listener && (_listener.transform.position - point).sqrMagnitude <= distance * distance;
        }

        void Emit(string id, Vector3? point, Transform follow, float gain)
        {
            // Drops the cue for an unknown id, a cue with no variations, a bus whose gain is near
            // zero, or a positional cue outside range. Plain Play has no point, so it skips the
            // range check.
            if (!Application.isPlaying || Application.isBatchMode || !isActiveAndEnabled ||
                !catalog || !catalog.TryGet(id, out var cue) || cue.variations.Length == 0 ||
                Gain(cue.bus) <= .0001f || point.HasValue && !InRange(point.Value, cue.distance)) return;
            var key = (id, follow ? follow.GetEntityId() : default);
            var now = Time.unscaledTime;
            if (_cooldowns.TryGetValue(key, out var ready) && now < ready) return;
            Slot slot = null;
            // Non-positional cues take slots 0–5 and positional cues take 6–23, each picking the
            // first free slot. A full range drops the cue and never takes over a busy slot.
            for (var index = point.HasValue ? 6 : 0; index < (point.HasValue ? PoolSize : 6); index++)
                if (_pool[index].cue == null) { slot = _pool[index]; break; }
            if (slot == null) return;
            var variation = UnityEngine.Random.Range(0, cue.variations.Length);
            // Avoids an immediate repeat. With 3 variations, last 2 and a roll of 2, the choice
            // becomes (2+1)%3 = 0.
            if (cue.variations.Length > 1 && _lastVariation.TryGetValue(id, out var previous) && variation == previous)
                variation = (variation + 1) % cue.variations.Length;
            var clip = cue.variations[variation];
            // A missing clip returns before the variation, the cooldown or the slot is claimed.
            if (!clip) return;
            _lastVariation[id] = variation;
            _cooldowns[key] = now + cue.cooldown;
            slot.cue = cue; slot.gain = Mathf.Clamp01(gain); slot.follow = follow;
            slot.attached = follow != null;
            var source = slot.source;
            source.clip = clip;
            source.spatialBlend = point == null ? 0 : 1;
            source.transform.position = point ?? Vector3.zero;
            source.maxDistance = cue.distance; source.priority = cue.priority;
            // Only Effects cues get a random pitch of up to ±3%.
            source.pitch = cue.bus == FeralisAudioBus.Effects ? UnityEngine.Random.Range(.97f, 1.03f) : 1;
            source.volume = cue.volume * slot.gain * Gain(cue.bus);
            _loaded[clip] = now;
            if (clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
            // The slot waits until the clip loads. If it is not loaded within 0.45 seconds, Update
            // frees it.
            slot.pending = true; slot.expires = now + .45f;
            // UI cues whose ids start with "Game_" duck the music for the clip's length, capped at
            // 2 seconds, and extend any duck already running.
            if (cue.bus == FeralisAudioBus.UI && id.StartsWith("Game_", StringComparison.Ordinal)) _duckUntil = Mathf.Max(_duckUntil, now + Mathf.Min(clip.length, 2));
        }

        void Update()
        {
            // Awake builds the pool, and Update does nothing before that.
            if (_pool == null) return;
            var now = Time.unscaledTime;
            foreach (var slot in _pool)
            {
                if (slot.cue == null) continue;
                // A followed transform that is destroyed or inactive ends its cue.
                if (slot.attached && (!slot.follow || !slot.follow.gameObject.activeInHierarchy)) { Release(slot); continue; }
                if (slot.attached) slot.source.transform.position = slot.follow.position;
                // The volume is recomputed every frame, so bus changes reach cues that are already
                // playing.
                slot.source.volume = slot.cue.volume * slot.gain * Gain(slot.cue.bus);
                if (slot.pending)
                {
                    if (slot.source.clip.loadState == AudioDataLoadState.Loaded)
                    {
                        slot.pending = false; slot.source.Play();
                        // Example: a 2.06-second clip at pitch 1.03 plays for 2 seconds, so the
                        // slot expires 2.1 seconds later.
                        slot.expires = now + slot.source.clip.length / slot.source.pitch + .1f;
                    }
                    else if (now > slot.expires) Release(slot);
                }
                else if (now > slot.expires) Release(slot);
            }
            // While a duck is active, music plays at 55 percent.
            foreach (var loop in _music) UpdateLoop(loop, now < _duckUntil ? .55f : 1);
            foreach (var loop in _ambience) UpdateLoop(loop, 1);
            // Trim runs at most once every 10 seconds.
            if (now >= _nextTrim) { _nextTrim = now + 10; Trim(now); }
        }
        /// <summary>
        /// A slot counts as free once its cue is null, which is the check Emit uses.
        /// </summary>
        void Release(Slot slot)
        {
            slot.source.Stop(); slot.source.clip = null;
            slot.cue = null; slot.follow = null; slot.attached = slot.pending = false;
        }

        /// <summary>
        /// The director calls this every scan, and SwitchLoop returns at once when the id has not
        /// changed.
        /// </summary>
        public void SetSoundscape(string music, string ambience)
        {
            SwitchLoop(music, ref _musicId, _music, ref _musicIndex);
            SwitchLoop(ambience, ref _ambienceId, _ambience, ref _ambienceIndex);
        }
        void SwitchLoop(string id, ref string current, Loop[] loops, ref int index)
        {
            if (id == current) return;
            current = id;
            // Every loop of the pair fades out, so a null or unknown id ends in silence.
            foreach (var other in loops) other.target = 0;
            if (string.IsNullOrEmpty(id) || !catalog ||
                !catalog.TryGet(id, out var cue) || cue.variations.Length == 0) return;
            // Flips to the other source of the pair. ReleaseLoop then cuts off whatever was still
            // fading out on it.
            index = 1 - index;
            var loop = loops[index];
            ReleaseLoop(loop);
            loop.cue = cue;
            // Loops play only the cue's first variation.
            loop.source.clip = cue.variations[0]; loop.source.loop = true;
            loop.source.priority = 32; loop.source.volume = 0; loop.weight = 0; loop.target = 1;
            loop.pending = true;
            if (loop.source.clip && loop.source.clip.loadState == AudioDataLoadState.Unloaded) loop.source.clip.LoadAudioData();
        }
        void UpdateLoop(Loop loop, float duck)
        {
            if (loop.cue == null || !loop.source.clip) return;
            if (loop.pending)
            {
                // A loop still loading is dropped if it was told to fade out or its clip failed to
                // load.
                if (loop.target == 0 || loop.source.clip.loadState == AudioDataLoadState.Failed) { ReleaseLoop(loop); return; }
                if (loop.source.clip.loadState != AudioDataLoadState.Loaded) return;
                loop.pending = false; loop.source.Play();
            }
            // The weight moves by 1/1.5 per second, so a full fade takes 1.5 seconds. At 60 fps
            // each frame moves it by about 0.011.
            loop.weight = Mathf.MoveTowards(loop.weight, loop.target, Time.unscaledDeltaTime / 1.5f);
            loop.source.volume = loop.cue.volume * loop.weight * Gain(loop.cue.bus) * duck;
            if (loop.target == 0 && loop.weight <= 0) ReleaseLoop(loop);
        }
        /// <summary>
        /// Unloads the clip only when no other loop source or pool slot still holds it.
        /// </summary>
        void ReleaseLoop(Loop loop)
        {
            var clip = loop.source.clip;
            loop.source.Stop(); loop.source.clip = null; loop.cue = null; loop.pending = false;
            if (!clip) return;
            foreach (var other in _music) if (other.source && other.source.clip == clip) return;
            foreach (var other in _ambience) if (other.source && other.source.clip == clip) return;
            foreach (var other in _pool) if (other.source.clip == clip) return;
            clip.UnloadAudioData();
        }
        /// <summary>
        /// Frees only positional cues (spatial blend above zero) and leaves 2D cues playing.
        /// </summary>
        public void StopWorldSounds()
        {
            if (_pool != null) foreach (var slot in _pool) if (slot.source.spatialBlend > 0) Release(slot);
        }
        void Trim(float now)
        {
            _expired.Clear();
            // Clips older than 45 seconds that a pool source is still using are kept.
            foreach (var clip in _loaded) if (now - clip.Value >= 45)
            {
                var active = false;
                foreach (var slot in _pool) if (slot.source.clip == clip.Key) { active = true; break; }
                if (!active) _expired.Add(clip.Key);
            }
            foreach (var clip in _expired) { clip.UnloadAudioData(); _loaded.Remove(clip); }
            _expiredKeys.Clear();
            // Cooldown entries are dropped 5 seconds after they expire.
            foreach (var cooldown in _cooldowns) if (now > cooldown.Value + 5) _expiredKeys.Add(cooldown.Key);
            foreach (var cooldown in _expiredKeys) _cooldowns.Remove(cooldown);
        }
        void OnDestroy()
        {
            if (Instance != this) return;
            SaveVolumes(); Instance = null;
        }

        /// <summary>
        /// A pool entry: cue is null while the slot is free, pending means waiting for the clip to
        /// load, and expires is a load or play deadline.
        /// </summary>
        sealed class Slot
        {
            public AudioSource source;
            public FeralisAudioCue cue;
            public Transform follow;
            public bool attached, pending;
            public float expires, gain;
        }
        /// <summary>
        /// One cross-fade source: weight is its current fade level, and target is 0 or 1.
        /// </summary>
        sealed class Loop
        {
            public AudioSource source;
            public FeralisAudioCue cue;
            public float weight, target;
            public bool pending;
        }
    }

    /// <summary>Turns game state changes into cues and picks the music and ambience loops.</summary>
    public sealed class FeralisAudioDirector : MonoBehaviour
    {
        public static FeralisAudioDirector Instance { get; private set; }
        /// <summary>
        /// Previous snapshots, compared with new ones to choose cues.
        /// </summary>
        readonly Dictionary<string, Missions.MissionSnapshot> _missions = new();
        readonly Dictionary<string, Progression.MonbudRosterMemberSnapshot> _roster = new();
        readonly HashSet<EntityId> _healing = new();
        PlayerShardController _player;
        int _level;
        string _activeId;
        float _combatUntil, _nextScan, _nextUiScan;
        /// <summary>
        /// _ready turns on once a local player exists and loading has finished. Until then, updates
        /// record a baseline without playing cues.
        /// </summary>
        bool _boss, _inventory, _ready;
        Items.WorldItemCatalog _items;

        /// <summary>
        /// Batch mode disables the director before it subscribes to anything.
        /// </summary>
        void OnEnable()
        {
            if (Application.isBatchMode) { enabled = false; return; }
            Instance = this;
            Items.ChestLootNotifications.Received += Loot;
            SelroFen.Missions.MissionService.ClientMissionsChanged += Missions;
            Feralis.FeralisRosterState.Changed += Roster;
            UI.TamerProgressState.Changed += Progress;
            Inputs.GameInputContext.Changed += Menu;
            PlayerShardController.ConverterResponse += Conversion;
            PlayerShardController.ManagerResponse += Manager;
            _inventory = Inputs.GameInputContext.IsInventoryPanelOpen;
        }
        void OnDisable()
        {
            Items.ChestLootNotifications.Received -= Loot;
            SelroFen.Missions.MissionService.ClientMissionsChanged -= Missions;
            Feralis.FeralisRosterState.Changed -= Roster;
            UI.TamerProgressState.Changed -= Progress;
            Inputs.GameInputContext.Changed -= Menu;
            PlayerShardController.ConverterResponse -= Conversion;
            PlayerShardController.ManagerResponse -= Manager;
            if (Instance == this) Instance = null;
        }
        /// <summary>
        /// Each call extends combat to 8 seconds from now. The boss flag stays set until that
        /// window lapses.
        /// </summary>
        public static void Combat(bool boss = false) { if (Instance) { Instance._combatUntil = Time.unscaledTime + 8; Instance._boss |= boss; } }
        public static void Healing(EntityId source, bool active)
        {
            if (!Instance) return;
            if (active)
            {
                var first = Instance._healing.Count == 0;
                // The heal cue plays only when the set goes from empty to holding a new source.
                if (Instance._healing.Add(source) && first) FeralisAudioService.Play("Game_Heal");
            }
            else Instance._healing.Remove(source);
        }
        void Update()
        {
            if (Time.unscaledTime >= _nextUiScan)
            {
                _nextUiScan = Time.unscaledTime + .5f;
                // Every 0.5 seconds, adds FeralisUiAudio to each Selectable that does not have
                // one.
                foreach (var selectable in UnityEngine.UI.Selectable.allSelectablesArray)
                    if (selectable && !selectable.GetComponent<FeralisUiAudio>()) selectable.gameObject.AddComponent<FeralisUiAudio>();
            }
            if (Time.unscaledTime < _nextScan) return;
            _nextScan = Time.unscaledTime + .2f;
            var player = PlayerShardController.LocalInstance;
            // A new local player, or losing one, clears all tracked state. Missions and Roster
            // then rebuild the baseline silently, because _ready is false.
            if (_player != player) { _ready = false; _player = player; _missions.Clear(); _roster.Clear(); _combatUntil = 0; _boss = false; _healing.Clear(); _activeId = null; _level = UI.TamerProgressState.Level; Missions(); Roster(); FeralisAudioService.Instance?.StopWorldSounds(); }
            if (!_ready && player && UI.LoadingScreenController.Instance?.IsLoading != true) { Missions(); Roster(); _level = UI.TamerProgressState.Level; _ready = true; FeralisAudioService.Play("Game_WorldStart"); }
            if (_inventory != Inputs.GameInputContext.IsInventoryPanelOpen) { _inventory = Inputs.GameInputContext.IsInventoryPanelOpen; FeralisAudioService.Play(_inventory ? "World_BagOpen" : "World_BagClose"); }
            // Combat counts only once ready and within the window set by Combat.
            var combat = _ready && Time.unscaledTime < _combatUntil;
            if (!combat) _boss = false;
            var area = player ? player.Shard.Area : "";
            // Example: area "harbor" maps to "Dungeon", so its music is "Music_Dungeon_Loop". Any
            // unlisted area maps to "Town".
            var env = area is "forest" or "meadow" or "farm" ? "Forest" : area is "desert" or "harbor" or "dungeon" or "industry" ? "Dungeon" : "Town";
            // The loaded tutorial scene wins, then boss, then battle, then healing, then the area,
            // and "Title" when there is no player.
            var state = UnityEngine.SceneManagement.SceneManager.GetSceneByName("Tutorial_Feralis").isLoaded ? "Tutorial" : combat ? _boss ? "Boss" : "Battle" : _ready && _healing.Count > 0 ? "Healing" : player ? env : "Title";
            // With no player, ambience gets a null id, which fades it out.
            var ambience = !player ? null : _healing.Count > 0 ? "Healing" : env;
            FeralisAudioService.Instance?.SetSoundscape("Music_" + state + "_Loop", ambience == null ? null : "Ambience_" + ambience + "_Loop");
        }
        void Loot(Items.ChestLootResult result)
        {
            var rare = false;
            _items ??= Resources.Load<Items.WorldItemCatalog>("Items/WorldItemCatalog");
            // Items of Rare rarity or higher count as rare loot.
            if (_items) foreach (var entry in result.Entries) if (_items.TryGet(entry.ItemId, out var item) && item.rarity >= Items.ItemRarity.Rare) { rare = true; break; }
            // An empty chest plays its own cue before rarity is considered.
            FeralisAudioService.Play(result.Entries.Length == 0 ? "Game_ChestEmpty" : rare ? "Game_RareLoot" : "Game_ChestLoot");
        }
        void Missions()
        {
            var current = SelroFen.Missions.MissionService.Instance?.ClientMissions;
            if (current == null) return;
            foreach (var pair in current)
            {
                var value = pair.Value;
                if (_ready)
                {
                    // The else-if chain plays at most one cue per mission per change, in the order
                    // accept, turn-in, complete, objective. A new mission whose reward is already
                    // claimed plays nothing.
                    if (!_missions.TryGetValue(pair.Key, out var old)) { if (!value.RewardClaimed) FeralisAudioService.Play("Game_QuestAccept"); }
                    else if (!old.RewardClaimed && value.RewardClaimed) FeralisAudioService.Play("Game_QuestTurnIn");
                    else if (!old.Completed && value.Completed) FeralisAudioService.Play("Game_QuestComplete");
                    else if (value.ObjectiveIndex > old.ObjectiveIndex) FeralisAudioService.Play("Game_QuestObjective");
                }
                _missions[pair.Key] = value;
            }
            // Entries are cleared only when the service reports no missions at all.
            if (current.Count == 0) _missions.Clear();
        }
        /// <summary>
        /// The level is recorded even before ready, so the first update after loading does not play
        /// a level-up.
        /// </summary>
        void Progress() { if (_ready && UI.TamerProgressState.Level > _level) FeralisAudioService.Play("Game_LevelUp"); _level = UI.TamerProgressState.Level; }
        void Roster()
        {
            var members = Feralis.FeralisRosterState.Members;
            foreach (var member in members)
            {
                if (_ready && _roster.TryGetValue(member.InstanceId, out var old))
                {
                    if (old.DefinitionId != member.DefinitionId) FeralisAudioService.Play("Game_MagicTransform");
                    if (old.Level < member.Level) FeralisAudioService.Play("Game_LevelUp");
                }
                _roster[member.InstanceId] = member;
            }
            // The active index is clamped. For example, index 5 with 3 members selects member 2.
            var current = members.Length == 0 ? null : members[Mathf.Clamp(Feralis.FeralisRosterState.ActiveIndex, 0, members.Length - 1)].InstanceId;
            // Losing the active member plays recall, and gaining or changing it plays summon.
            if (_ready && current != _activeId) FeralisAudioService.Play(current == null ? "Game_Recall" : "Game_Summon");
            _activeId = current;
        }
        void Conversion(Progression.FeralisReservePage response)
        {
            // Created with an instance id plays a reveal cue. Any other status except None and
            // Withdrawn plays the error cue.
            if (response.Status == Progression.FeralisConversionStatus.Created && !string.IsNullOrEmpty(response.Created.InstanceId)) FeralisAudioService.Play(response.Created.Appearance.isShiny ? "Game_ShinyReveal" : "Game_FeralisObtained");
            else if (response.Status != Progression.FeralisConversionStatus.None && response.Status != Progression.FeralisConversionStatus.Withdrawn) FeralisAudioService.Play("UI_Error");
        }
        void Manager(Progression.FeralisManagerPage response)
        {
            // Saved and FoodOffered have their own cues. Any other status except None plays the
            // error cue.
            if (response.Status == Progression.FeralisManagerStatus.Saved) FeralisAudioService.Play("UI_Confirm");
            else if (response.Status == Progression.FeralisManagerStatus.FoodOffered) FeralisAudioService.Play("Game_FeedOffer");
            else if (response.Status != Progression.FeralisManagerStatus.None) FeralisAudioService.Play("UI_Error");
        }
        void Menu(Inputs.GameInputProfile profile)
        {
            // Area transfers and text entry play nothing. Gameplay counts as closing a window, and
            // every other profile counts as opening one.
            if (profile == Inputs.GameInputProfile.AreaTransfer || profile == Inputs.GameInputProfile.TextEntry) return;
            if (profile == Inputs.GameInputProfile.NpcInteraction) { FeralisAudioService.Play("Game_InteractTalk"); return; }
            FeralisAudioService.Play(profile == Inputs.GameInputProfile.Gameplay ? "UI_WindowClose" : "UI_WindowOpen");
        }
    }
}
