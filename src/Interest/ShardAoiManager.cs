/*
 * Decides which shard entities an observer should see. A candidate counts only when it is in the
 * observer's shard and lies within a radius. That radius comes from the world config once
 * Initialize runs, and from the serialized default otherwise. QueryRelevant scans every active
 * MonoBehaviour in the scene, filters them through ShouldObserve and fills one list that is reused
 * between calls.
 */
using SelroFen.Config;
using System.Collections.Generic;
using UnityEngine;

namespace SelroFen.Interest
{
    public sealed class ShardAoiManager : MonoBehaviour
    {
        [SerializeField] private float defaultRadius = 80f;
        private float _radius;
        private readonly List<IShardEntity> _scratch = new();

        /// <summary>
        /// The serialized defaultRadius is used when the config is null, has no interest section,
        /// or gives a radius of zero or less.
        /// </summary>
        public void Initialize(WorldConfig config) =>
            _radius = config?.interestManagement?.radius > 0 ? config.interestManagement.radius : defaultRadius;

        public bool ShouldObserve(IShardEntity observer, IShardEntity candidate,
            Transform observerTransform, Transform candidateTransform)
        {
            if (!observer.Shard.Equals(candidate.Shard)) return false;
            // Before Initialize runs, _radius is zero, so defaultRadius applies. Squared distances
            // are compared: at radius 80, a candidate 79 units away gives 6241 ≤ 6400 and is
            // observed.
            float radius = _radius > 0 ? _radius : defaultRadius;
            return Vector3.SqrMagnitude(observerTransform.position - candidateTransform.position) <= radius * radius;
        }

        public IReadOnlyList<IShardEntity> QueryRelevant(IShardEntity observer, Transform observerTransform)
        {
            _scratch.Clear();
            foreach (MonoBehaviour monoBehaviour in FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Exclude))
            {
                if (monoBehaviour is not IShardEntity candidate || candidate == observer) continue;
                if (ShouldObserve(observer, candidate, observerTransform, monoBehaviour.transform)) _scratch.Add(candidate);
            }
            // This is the shared scratch list, so the next call replaces its contents; copy it to
            // keep a result.
            return _scratch;
        }
    }
}
