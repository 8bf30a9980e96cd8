/*
 * Consumes one food item and heals a living companion as one unit. Health is raised first, then
 * the caller's save callback persists the inventory without that item. If saving returns false or
 * throws, the companion's health is put back.
 */
using System;
using SelroFen.Feralis;

namespace SelroFen.Items
{
    public static class FeralisFoodConsumption
    {
        public static bool TryCommit(InventoryData inventory, string itemId,
            FeralisInstanceData animal, int maximumHealth, int restoreHealth,
            Func<InventoryData, bool> save)
        {
            if (inventory == null || animal == null || animal.currentHealth <= 0 ||
                maximumHealth <= 0 || restoreHealth < 0 || save == null ||
                !inventory.TryRemove(itemId, 1L, inventory.revision, out InventoryData next)) return false;
            int before = animal.currentHealth;
            bool saved = false;
            try
            {
                // Summing in long avoids int overflow. With 95 health, maximum 100 and restore 10,
                // the result is 100.
                animal.currentHealth = (int)Math.Min((long)maximumHealth, (long)before + restoreHealth);
                saved = save(next);
                return saved;
            }
            finally { if (!saved) animal.currentHealth = before; }
        }
    }
}
