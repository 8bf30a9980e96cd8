/*
 * Component, at most one per GameObject, that holds a serialized array of colliders hidden from
 * the inspector and exposes it through OriginalColliders.
 */
using System;
using UnityEngine;

namespace SelroFen.Optimization
{
    [DisallowMultipleComponent]
    public sealed class SceneColliderBatch : MonoBehaviour
    {
        [SerializeField] [HideInInspector] private Collider[] originalColliders = Array.Empty<Collider>();

        public Collider[] OriginalColliders => originalColliders;
    }
}
