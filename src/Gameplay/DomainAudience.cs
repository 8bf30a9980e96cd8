/*
 * Shows a client-only crowd of spectator models that walk along designer routes to standing places
 * around a domain arena while a run is held. Update checks that the local player is nearby and has
 * a fresh snapshot for this domain and channel, then passes it to Present. Present adds at most
 * one guest per call once that seat's arrival time is reached, moves each guest along its route
 * and plays its animations. When the run ends or changes, guests walk back along their routes and
 * are destroyed. _occupied, _guests and the run and channel fields are shared state, and Clear
 * resets all of them.
 */
using System;
using System.Collections.Generic;
using SelroFen.Visuals;
using UnityEngine;
using UnityEngine.Rendering;

namespace SelroFen.Gameplay
{
    /// <summary>Peaceful training tamers that gather around the visible floor without joining the arena.</summary>
    [DisallowMultipleComponent]
    public sealed class DomainAudience : MonoBehaviour
    {
        /// <summary>
        /// One standing place, which a spectator reaches by walking its route in order.
        /// </summary>
        [Serializable]
        public sealed class Place
        {
            public string label;
            [Tooltip("Local points: entrance, aisle, stairs, standing place. Never crosses the combat floor.")]
            public Vector3[] route = Array.Empty<Vector3>();
        }

        public DomainArena arena;
        public Place[] places = Array.Empty<Place>();
        [Min(1)] public int maximumSpectators = 96;
        [Min(1)] public int arrivalsPerWave = 8;
        [Min(5f)] public float waveSeconds = 60f;
        [Min(.4f)] public float arrivalSpacing = 1.1f;
        [Min(.5f)] public float walkSpeed = 1.7f;
        [Min(25f)] public float visibleDistance = 100f;

        private static readonly int Idle = Animator.StringToHash("Idle");
        private static readonly int Walk = Animator.StringToHash("Walk");
        private static readonly int Cheer = Animator.StringToHash("Victory");
        private readonly List<Guest> _guests = new();
        private readonly List<TamerOutfit> _outfits = new();
        private bool[] _occupied;
        private int _channel = -1;
        private string _run;
        private int _wins;
        private float _nextSpawn;
        /// <summary>
        /// Seats are limited both by the configured maximum and by how many places exist, and are
        /// never negative.
        /// </summary>
        public int Capacity => Mathf.Min(Mathf.Max(0, maximumSpectators), places?.Length ?? 0);
        public int VisibleCount => _guests.Count;
        public int SettledCount { get; private set; }

        /// <summary>
        /// Seats arrive in waves: the wave index sets a base of whole wave lengths, and the
        /// position inside the wave adds spacing. With 8 per wave, 60 s waves and 1.1 s spacing,
        /// seat 10 arrives at 1*60 + 2*1.1 = 62.2 s. The clamps repeat the inspector minimums, so
        /// values set from code stay usable.
        /// </summary>
        public float ArrivalTime(int seat) => (seat / Mathf.Max(1, arrivalsPerWave)) * Mathf.Max(5f, waveSeconds) + ((seat % Mathf.Max(1, arrivalsPerWave)) * Mathf.Max(.4f, arrivalSpacing));

        /// <summary>
        /// Counts the seats whose arrival time has passed. With the defaults, 5 held seconds admits
        /// seats 0 to 4 (0 to 4.4 s), giving 5.
        /// </summary>
        public int DesiredCount(float heldSeconds)
        {
            if (float.IsNaN(heldSeconds) || heldSeconds < 0f) return 0;
            int count = 0;
            for (int i = 0; i < Capacity; i++) if (heldSeconds >= ArrivalTime(i)) count++;
            return count;
        }

        private void Awake()
        {
            // Headless builds never show the crowd.
            if (Application.isBatchMode) { enabled = false; return; }
            if (arena == null) arena = GetComponentInParent<DomainArena>();
            TamerCatalog catalog = Resources.Load<TamerCatalog>("Tamers/TamerCatalog");
            if (catalog != null)
                foreach (var character in catalog.characters)
                    if (character?.outfits != null)
                        foreach (var dress in character.outfits)
                            if (dress?.prefab != null) _outfits.Add(dress);
            // Sized once from Capacity. Present rebuilds it if Capacity changes later.
            _occupied = new bool[Capacity];
        }

        private void Update()
        {
            var local = PlayerShardController.LocalInstance;
            // The crowd is removed when there is no local player, the player is in another area,
            // or the player is farther than visibleDistance from the combat centre.
            if (local == null || arena == null || arena.rules == null || local.Shard.Area != arena.rules.area || (local.transform.position - arena.CombatCenter).sqrMagnitude > visibleDistance * visibleDistance)
            { Clear(); return; }
            var snapshot = local.ClientDomain;
            // A snapshot for another domain or channel, or one older than 3 s, also hides the
            // crowd. The snapshot's age is capped at 0.4 s, so a late packet cannot push arrivals
            // far ahead.
            if (snapshot.Id != arena.rules.id || snapshot.Channel != local.Shard.Channel || Time.unscaledTime - local.DomainReceivedAt > 3f) { Clear(); return; }
            Present(snapshot, Mathf.Min(.4f, Time.unscaledTime - local.DomainReceivedAt), Time.deltaTime);
        }

        public void Present(DomainSnapshot snapshot, float age, float delta)
        {
            if (Application.isBatchMode || arena == null || _occupied == null) return;
            // A changed channel or place count invalidates every seat assignment, so the crowd is
            // rebuilt from scratch.
            if (_occupied.Length != Capacity) { Clear(); _occupied = new bool[Capacity]; }
            if (_channel != snapshot.Channel) { Clear(); _channel = snapshot.Channel; }
            // Only an open phase with a run id counts as a run. A closed domain sets run to null,
            // and this sends the whole crowd home.
            bool active = snapshot.Phase != DomainPhase.Closed && !string.IsNullOrEmpty(snapshot.RunId);
            string run = active ? snapshot.RunId : null;
            if (_run != run)
            {
                _run = run; _wins = snapshot.Wins;
                // On a run change every current guest starts leaving, each 0.12 s after the one
                // before it, so they file out one by one. _wins is rebased so that the new run's
                // count does not trigger a cheer.
                for (int i = 0; i < _guests.Count; i++) { _guests[i].leaving = true; _guests[i].exitAt = Time.time + i * .12f; }
            }
            // Held time is extrapolated by the snapshot age, so arrivals line up with the server
            // clock.
            float heldSeconds = snapshot.HeldSeconds + Mathf.Max(0f, age);
            // At most one guest spawns per call, with 0.06 s between spawns, to spread out
            // instantiation cost. The lowest free seat that is due goes first. Routes with fewer
            // than two points are skipped.
            if (active && _guests.Count < Capacity && Time.time >= _nextSpawn && _outfits.Count > 0)
                for (int seat = 0; seat < Capacity; seat++)
                    if (!_occupied[seat] && heldSeconds >= ArrivalTime(seat) && places[seat].route.Length >= 2)
                    { Spawn(seat, heldSeconds - ArrivalTime(seat), StableSeed(run)); _nextSpawn = Time.time + .06f; break; }
            // Any increase in wins since the last call schedules a cheer for settled guests.
            bool cheer = snapshot.Wins > _wins;
            _wins = snapshot.Wins;
            SettledCount = 0;
            // The loop runs backwards so that RemoveAt leaves the remaining indices valid.
            for (int i = _guests.Count - 1; i >= 0; i--)
            {
                Guest guest = _guests[i];
                // A leaving guest waits for its exitAt time. An arriving guest moves until it
                // reaches the end of its route.
                bool moving = guest.leaving ? Time.time >= guest.exitAt : guest.distance < guest.total;
                // The frame step is capped at 0.1 s, so a hitch cannot make a guest jump far along
                // its route.
                if (moving) guest.distance = Mathf.Clamp(guest.distance + (guest.leaving ? -1 : 1) * walkSpeed * Mathf.Min(delta, .1f), 0f, guest.total);
                // A guest that has walked back to the start frees its seat and is destroyed.
                if (guest.leaving && moving && guest.distance <= 0f) { _occupied[guest.seat] = false; Destroy(guest.root.gameObject); _guests.RemoveAt(i); continue; }
                Vector3 position = Along(places[guest.seat].route, guest.distance, out Vector3 direction);
                guest.root.localPosition = position;
                bool settled = !guest.leaving && guest.distance >= guest.total - .01f;
                // Settled guests turn to face the combat centre in local space. Leaving guests
                // face back along their route.
                if (settled) { SettledCount++; direction = transform.InverseTransformPoint(arena.CombatCenter) - position; }
                else if (guest.leaving) direction = -direction;
                direction.y = 0;
                // Exponential smoothing makes the turn rate independent of frame rate.
                if (direction.sqrMagnitude > .001f) guest.root.localRotation = Quaternion.Slerp(guest.root.localRotation, Quaternion.LookRotation(direction), 1f - Mathf.Exp(-10f * delta));
                // Min keeps an earlier scheduled cheer. Seat modulo 9 staggers the cheers across
                // the crowd in steps of 0.18 s.
                if (settled && cheer) guest.cheerAt = Mathf.Min(guest.cheerAt, Time.time + (guest.seat % 9) * .18f);
                if (guest.animator != null)
                {
                    // Settled guests run their animator by hand: it stays disabled and is stepped
                    // in chunks, every 0.1 s, or every 0.05 s while cheering. The initial offset
                    // (seat modulo 10, times 0.01) keeps guests from stepping on the same frame.
                    if (guest.manualAnimation != settled)
                    {
                        guest.manualAnimation = settled;
                        guest.animator.enabled = !settled;
                        guest.animationTime = (guest.seat % 10) * .01f;
                    }
                    if (settled)
                    {
                        guest.animationTime += delta;
                        float cadence = guest.state == Cheer ? .05f : .1f;
                        // Enabling the animator for one Update call and disabling it again depends
                        // on keepAnimatorStateOnDisable, which is set in Spawn.
                        if (guest.animationTime >= cadence) { guest.animator.enabled = true; guest.animator.Update(guest.animationTime); guest.animator.enabled = false; guest.animationTime = 0f; }
                    }
                }
                if (settled && Time.time >= guest.cheerAt && guest.animator != null && guest.animator.HasState(0, Cheer))
                { guest.animator.speed = 1f; guest.animator.CrossFadeInFixedTime(Cheer, .2f); guest.state = Cheer; guest.cheerAt = Time.time + 8f + guest.seat % 13; }
                if (guest.state == Cheer && settled && guest.animator != null)
                {
                    // While the cheer is still blending in, or has not played through once, the
                    // guest stays in it rather than being switched to Idle.
                    if (guest.animator.IsInTransition(0)) continue;
                    if (guest.animator.GetCurrentAnimatorStateInfo(0).shortNameHash != Cheer) continue;
                    if (guest.animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1f) continue;
                }
                int state = moving && !settled ? Walk : Idle;
                if (guest.animator != null)
                {
                    // Walk playback is scaled to walkSpeed relative to 1.2, within 0.65 to 1.6, to
                    // limit foot sliding.
                    guest.animator.speed = state == Walk ? Mathf.Clamp(walkSpeed / 1.2f, .65f, 1.6f) : 1f;
                    if (state != guest.state && guest.animator.HasState(0, state))
                    { guest.animator.CrossFadeInFixedTime(state, .18f); guest.state = state; }
                }
            }
        }

        private void Spawn(int seat, float elapsed, uint seed)
        {
            Vector3[] route = places[seat].route;
            // The outfit is chosen from the run's seed and the seat, so the same run gives every
            // seat the same look each time. Unsigned arithmetic keeps the index non-negative.
            TamerOutfit outfit = _outfits[(int)((uint)(seed + seat * 17) % (uint)_outfits.Count)];
            Transform root = new GameObject("Publico_Domador_" + (seat + 1).ToString("000")).transform;
            root.SetParent(transform, false);
            // A guest spawned after its arrival time starts at the point it would have reached by
            // now, capped at the route's end.
            float length = Length(route), distance = Mathf.Min(length, elapsed * walkSpeed);
            root.localPosition = Along(route, distance, out Vector3 first);
            first.y = 0; if (first.sqrMagnitude > .001f) root.localRotation = Quaternion.LookRotation(first);
            GameObject model = Instantiate(outfit.prefab, root, false);
            foreach (Collider collider in model.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            foreach (AudioSource source in model.GetComponentsInChildren<AudioSource>(true)) source.enabled = false;
            // Spectators are decorative: they have no collisions, no audio and no shadows.
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true)) { renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false; }
            Animator animator = model.GetComponentInChildren<Animator>(true);
            if (animator != null)
            {
                animator.applyRootMotion = false;
                // State is kept while disabled, because Present steps settled guests with the
                // animator switched off.
                animator.keepAnimatorStateOnDisable = true;
                animator.writeDefaultValuesOnDisable = false;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // The start time of the Idle loop is offset by seat (seat times 0.137, modulo 1),
                // so neighbours are out of phase.
                animator.Play(Idle, 0, seat * .137f % 1f);
            }
            _occupied[seat] = true;
            _guests.Add(new Guest { seat = seat, root = root, animator = animator, total = length, distance = distance, cheerAt = Time.time + 2f + seat % 13, state = Idle });
        }

        public static float Length(Vector3[] route)
        { float length = 0; for (int i = 1; i < route.Length; i++) length += Vector3.Distance(route[i - 1], route[i]); return length; }

        /// <summary>
        /// Walks the segments in order until the remaining distance fits inside one. Segments of
        /// near-zero length are passed over. Past the end, the last point is returned, with
        /// direction set to the last segment.
        /// </summary>
        public static Vector3 Along(Vector3[] route, float distance, out Vector3 direction)
        {
            direction = Vector3.forward;
            if (route == null || route.Length == 0) return Vector3.zero;
            for (int i = 1; i < route.Length; i++)
            {
                direction = route[i] - route[i - 1]; float segment = direction.magnitude;
                if (distance <= segment && segment > .0001f) return Vector3.Lerp(route[i - 1], route[i], distance / segment);
                distance -= segment;
            }
            return route[route.Length - 1];
        }

        /// <summary>
        /// 32-bit FNV-1a hash, so a run id always gives the same seed.
        /// </summary>
        private static uint StableSeed(string value)
        { uint h = 2166136261u; foreach (char c in value) h = (h ^ c) * 16777619u; return h; }
        private void OnDisable() => Clear();
        private void Clear()
        {
            foreach (var guest in _guests) if (guest.root != null) Destroy(guest.root.gameObject);
            // Resetting the run and channel makes the next Present treat its snapshot as new.
            _guests.Clear(); _run = null; _channel = -1; SettledCount = 0;
            if (_occupied != null) Array.Clear(_occupied, 0, _occupied.Length);
        }
        private void OnDrawGizmosSelected()
        {
            if (places == null) return;
            Gizmos.color = new Color(.1f, .85f, 1f, .7f);
            foreach (var place in places)
                if (place?.route != null && place.route.Length > 0)
                    Gizmos.DrawWireSphere(transform.TransformPoint(place.route[place.route.Length - 1]), .28f);
        }
        /// <summary>
        /// distance and total are measured along the route. exitAt and cheerAt are times in
        /// Time.time. manualAnimation records whether the animator is being stepped by hand.
        /// </summary>
        private sealed class Guest { public int seat; public Transform root; public Animator animator; public float distance, total, cheerAt, exitAt, animationTime; public bool manualAnimation; public int state; public bool leaving; }
    }
}
