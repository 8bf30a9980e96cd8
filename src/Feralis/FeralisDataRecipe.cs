/*
 * Serializable settings for one species' Data item: which enemy definition IDs drop it, the drop
 * chance and quantity, and how much Data is required. IsValid rejects entries with no item ID,
 * non-positive amounts, or a chance outside 0 to 100.
 */
using System;
using SelroFen.Items;
using UnityEngine;

namespace SelroFen.Feralis
{
    [Serializable]
    public sealed class FeralisDataRecipe
    {
        [Min(1)] public int definitionId;
        public string speciesName;
        public Sprite portrait;
        public WorldItemDefinition dataItem;
        /// <summary>IDs de enemigos que entregan esta Data. Incluye su forma Fiera cuando corresponda.</summary>
        [Tooltip("IDs de enemigos que entregan esta Data. Incluye su forma Fiera cuando corresponda.")]
        public int[] enemyDefinitionIds = Array.Empty<int>();
        [Min(1)] public int requiredData = 100;
        [Range(0, 100f)] public float dropChancePercent = 25;
        [Min(1)] public int dropQuantity = 1;
        /// <summary>
        /// The Min and Range attributes only constrain inspector input, so IsValid checks the same
        /// bounds again at runtime; the enemy ID list is not part of the check.
        /// </summary>
        public bool IsValid => definitionId > 0 && dataItem != null && !string.IsNullOrWhiteSpace(dataItem.itemId) && requiredData > 0 && dropQuantity > 0 && !float.IsNaN(dropChancePercent) && dropChancePercent >= 0 && dropChancePercent <= 100;
    }
}
