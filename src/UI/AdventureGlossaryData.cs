/*
 * Builds a glossary of world items and Feralis species from Unity Resources catalogs, then serves
 * it to UI code as filtered, sorted lists and formatted detail pages. The constructor fills
 * Entries once and loads two optional recipe catalogs. Browse, Category and Describe read that
 * shared state. Item and Feralis pages link to each other through the recipe catalogs and through
 * "feralis:<id>" related keys. Every visible string goes through L, so text is chosen again on
 * each call.
 */
using System.Collections.Generic;
using System.Linq;
using SelroFen.Feralis;
using SelroFen.Items;
using SelroFen.Localization;
using UnityEngine;
namespace SelroFen.UI
{
    public sealed class AdventureGlossaryData
    {
        /// <summary>
        /// Data-item conversion recipes. This can be null when the resource is missing, and each
        /// reader then skips acquisition text or treats no item as data.
        /// </summary>
        private readonly FeralisAcquisitionCatalog _acquisition;
        /// <summary>
        /// Awakening recipes linking a normal form to a magic form. This can also be null, and the
        /// null-conditional reads then yield no awakening details.
        /// </summary>
        private readonly FeralisAwakeningCatalog _awakening;
        /// <summary>
        /// Passes the Spanish text first and the English text second to LocalizationService.Select,
        /// so every L call in this class must keep that argument order.
        /// </summary>
        private static string L(string es, string en) => LocalizationService.Select(es, en);
        /// <summary>
        /// Holds item entries first, then Feralis entries in ascending id order. Browse re-sorts
        /// the list, but lookups by id use it directly.
        /// </summary>
        public readonly List<GlossaryEntry> Entries = new List<GlossaryEntry>();
        public AdventureGlossaryData()
        {
            var items = Resources.Load<WorldItemCatalog>("Items/WorldItemCatalog");
            // Items are grouped by itemId and only unique ids are kept. If two definitions share
            // an id, both are dropped rather than one of them.
            if (items != null)
                foreach (var item in items.definitions.Where(x => x != null)
                    .GroupBy(x => x.itemId).Where(x => x.Count() == 1))
                    Entries.Add(new GlossaryEntry { Item = item.First() });
            // Ids are de-duplicated and sorted before loading. An id whose LoadById returns null
            // gets no entry.
            var feralis = FeralisCatalog.LoadDefault();
            if (feralis != null)
                foreach (var id in feralis.entries.Select(x => x.id).Distinct().OrderBy(x => x))
                {
                    var definition = feralis.LoadById(id);
                    if (definition != null) Entries.Add(new GlossaryEntry { Feralis = definition });
                }
            // These load after Entries is filled. Entries itself does not depend on them, but
            // IsData and Category return different results once they load.
            _acquisition = Resources.Load<FeralisAcquisitionCatalog>("Feralis/FeralisAcquisition");
            _awakening = Resources.Load<FeralisAwakeningCatalog>("Feralis/FeralisAwakening");
        }

        /// <summary>
        /// The feralis flag picks the tab. A null query becomes empty and is trimmed, and an empty
        /// query matches every row. For Feralis, filter 1 keeps evolution stage 0 and any other
        /// non-zero filter keeps stage 1. For items, filter 1 means usable, 2 quest, 3 data, and
        /// any higher value means Normal-category non-data items. The query also matches a Feralis
        /// id's digits, family name or localized element name, or an item's description.
        /// </summary>
        public List<GlossaryEntry> Browse(bool feralis, string query, int filter, int sort)
        {
            query = (query ?? "").Trim();
            var rows = Entries.Where(e => (e.Feralis != null) == feralis)
                .Where(e => filter == 0 || (feralis ? filter == 1 ? e.Feralis.evolutionStage == 0
                    : e.Feralis.evolutionStage == 1 : filter == 1 ? e.Item.HasUsableEffect
                    : filter == 2 ? e.Item.category == ItemCategory.Quest
                    : filter == 3 ? IsData(e.Item) : e.Item.category == ItemCategory.Normal && !IsData(e.Item)))
                .Where(e => query.Length == 0 || e.Name.IndexOf(query, System.StringComparison.OrdinalIgnoreCase) >= 0
                    || (e.Item == null ? e.Feralis.id.ToString().Contains(query)
                        || (e.Feralis.familyName ?? "").IndexOf(query, System.StringComparison.OrdinalIgnoreCase) >= 0
                        || Element(e.Feralis.elementType).IndexOf(query, System.StringComparison.OrdinalIgnoreCase) >= 0
                        : e.Item.LocalizedDescription.IndexOf(query, System.StringComparison.OrdinalIgnoreCase) >= 0));
            // For Feralis, sort 1 orders by name and any other value by id. For items, any
            // non-zero sort orders by descending rarity and then by name, and 0 orders by name
            // only.
            return feralis
                ? (sort == 1 ? rows.OrderBy(e => e.Name, System.StringComparer.OrdinalIgnoreCase) : rows.OrderBy(e => e.Feralis.id)).ToList()
                : (sort != 0 ? rows.OrderByDescending(e => e.Item.rarity).ThenBy(e => e.Name, System.StringComparer.OrdinalIgnoreCase)
                : rows.OrderBy(e => e.Name, System.StringComparer.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// An item counts as data only if some valid acquisition recipe names it as its data item.
        /// Without the catalog, the answer is always false.
        /// </summary>
        public bool IsData(WorldItemDefinition item) => _acquisition != null &&
            _acquisition.recipes.Any(r => r != null && r.IsValid && r.dataItem == item);

        /// <summary>
        /// The checks run in order, so the first match wins. A data item that also has food
        /// behaviour is labelled "Data Feralis", not Food.
        /// </summary>
        public string Category(GlossaryEntry entry)
        {
            if (entry.Feralis != null) return entry.Feralis.evolutionStage == 1 ? L("Magico", "Magic") : "Normal";
            if (IsData(entry.Item)) return "Data Feralis";
            return entry.Item.FoodBehavior != null ? L("Alimento", "Food")
                : entry.Item.category == ItemCategory.Quest ? L("Mision", "Quest")
                : entry.Item.HasUsableEffect ? L("Consumible", "Consumable") : L("Material", "Material");
        }

        /// <summary>
        /// An entry with an Item is described as an item; every other entry is treated as a
        /// Feralis.
        /// </summary>
        public GlossaryDetails Describe(GlossaryEntry entry) =>
            entry.Item != null ? DescribeItem(entry) : DescribeFeralis(entry);

        private GlossaryDetails DescribeItem(GlossaryEntry entry)
        {
            var item = entry.Item;
            // Uses only the first valid recipe for this item. The awakening list gathers every
            // valid recipe whose costs include the item.
            var recipe = _acquisition?.recipes.FirstOrDefault(r => r != null && r.IsValid && r.dataItem == item);
            var awakenings = _awakening?.recipes.Where(r => r != null && r.IsValid &&
                r.costs.Any(c => c.item == item)).ToArray();
            // The default texts apply to ordinary items. A data item later gets its second body
            // replaced and its first section rewritten with drop details. For food, EatingSeconds
            // is formatted "0.#", so 2.5 shows as "2.5" and 3.0 as "3".
            var details = new GlossaryDetails {
                Meta = Rarity(item.rarity) + "  /  " + Category(entry),
                Description = item.LocalizedDescription,
                FirstTitle = L("EFECTOS", "EFFECTS"),
                FirstBody = item.LocalizedDescription + "\n\n" + (item.HasUsableEffect ? item.UseSummary :
                    L("Este item no aplica un efecto directo al usarlo.", "This item has no direct use effect.")),
                SecondTitle = L("COMO UTILIZARLO", "HOW TO USE IT"),
                SecondBody = item.FoodBehavior != null ? L("Selecciona Alimentar en el inventario. Tu Feralis come durante ", "Select Feed in your inventory. Your Feralis eats for ") +
                    item.FoodBehavior.EatingSeconds.ToString("0.#") + L(" s; recupera vida al terminar. El combate tiene prioridad.", " s; health is restored when finished. Combat takes priority.") :
                    item.itemType is WorldTravelItemType ? L("Pulsa Usar para abrir el atlas, elige una region y confirma el viaje. La brujula es reutilizable y no se consume.", "Press Use to open the atlas, choose a region and confirm travel. The compass is reusable and is not consumed.") :
                    item.HasUsableEffect ? L("Selecciona el item en el inventario y pulsa Usar. Se consume una unidad cuando puede aplicar sus efectos.", "Select the item in your inventory and press Use. One unit is consumed when its effects can apply.") :
                    item.category == ItemCategory.Quest ? L("Conservalo para el objetivo que lo solicita. Consulta el Diario de misiones.", "Keep it for the objective that requires it. Check your Mission Journal.") :
                    L("Conservalo para intercambios o recetas que lo soliciten.", "Keep it for exchanges or recipes that require it."),
                ThirdTitle = L("TEN EN CUENTA", "GOOD TO KNOW"),
                ThirdBody = item.CanDiscard ? L("Se puede descartar desde el inventario.", "Can be discarded from inventory.") : L("No se puede descartar.", "Cannot be discarded.")
            };
            if (recipe != null)
            {
                // Prefers the Feralis entry's name and falls back to the recipe's own speciesName
                // when that id has no loaded entry.
                var species = Entries.FirstOrDefault(e => e.Feralis != null && e.Feralis.id == recipe.definitionId)?.Name ?? recipe.speciesName;
                details.SecondBody = L(
                    $"Reune {recipe.requiredData} unidades y visita un Conversor de Feralis para obtener {species}.",
                    $"Collect {recipe.requiredData} units and visit a Feralis Converter to obtain {species}.");
                // An empty enemy list means the species drops its own data. Only ids that have
                // Feralis entries appear in the drop names, so an unknown id is left out silently.
                var ids = recipe.enemyDefinitionIds.Length == 0 ? new[] { recipe.definitionId } : recipe.enemyDefinitionIds;
                var drops = string.Join(", ", Entries.Where(e => e.Feralis != null && ids.Contains(e.Feralis.id)).Select(e => e.Name));
                details.FirstTitle = L("OBTENCION", "ACQUISITION");
                details.FirstBody = L(
                    $"Al derrotar: {drops}.\nProbabilidad: {recipe.dropChancePercent:0.#}% | Cantidad: {recipe.dropQuantity}.",
                    $"Defeat: {drops}.\nChance: {recipe.dropChancePercent:0.#}% | Quantity: {recipe.dropQuantity}.");
                // Opens the converted species' page when selected.
                details.RelatedKey = "feralis:" + recipe.definitionId;
                details.RelatedLabel = L("Ver Feralis", "View Feralis");
            }
            // Each line reads "source -> target | xN", where N adds every cost row for this item.
            // Rows of 2 and 3 for the same item show as x5.
            if (awakenings != null && awakenings.Length > 0)
                details.ThirdBody += "\n\n" + L("Despertar magico:\n", "Magic awakening:\n") +
                    string.Join("\n", awakenings.Select(r => r.source.displayName + " -> " + r.target.displayName +
                        " | x" + r.costs.Where(c => c.item == item).Sum(c => c.quantity)));
            return details;
        }

        private GlossaryDetails DescribeFeralis(GlossaryEntry entry)
        {
            // Stats come from level 1 with only the definition, so the profile text notes that
            // individual modifiers are excluded.
            var d = entry.Feralis; var s = FeralisStatCalculator.Calculate(d, 1);
            var awakening = _awakening?.Find(d.id);
            // Finds a recipe that awakens into this species, meaning this is the magic form. Find
            // supplies the recipe starting from it.
            var backward = _awakening?.recipes.FirstOrDefault(r => r != null && r.IsValid && r.target.id == d.id);
            FeralisDataRecipe recipe = null;
            _acquisition?.TryGet(d.id, out recipe);
            // Looks up the skill at the curve's maximum level for this form's evolution stage.
            var skill = Skills.FeralisSkillCatalog.FindSkill(d.id, Progression.ExperienceCurve.MaximumLevel, d.evolutionStage);
            // The second body gives a conversion recipe first, then the form it awakens from, and
            // otherwise says none is available.
            var details = new GlossaryDetails {
                Meta = $"#{d.id:000}  /  {Category(entry)}  /  {Element(d.elementType)}",
                Description = L("Familia: ", "Family: ") + d.familyName,
                Stats = new[] { s.MaximumHealth.ToString(), s.Attack.ToString(), s.Defense.ToString(), s.Speed.ToString() },
                FirstTitle = L("PERFIL DE ESPECIE", "SPECIES PROFILE"),
                FirstBody = L("Estadisticas base de nivel 1, sin calidad individual, personalidad, Prismatico ni efectos temporales.\nCrecimiento por nivel: ", "Level 1 baseline without individual quality, personality, Prismatic or temporary effects.\nGrowth per level: ") +
                    L($"Vida +{d.healthGrowth:0.#} | Ataque +{d.attackGrowth:0.#} | Defensa +{d.defenseGrowth:0.#} | Velocidad +{d.speedGrowth:0.#}",
                      $"Health +{d.healthGrowth:0.#} | Attack +{d.attackGrowth:0.#} | Defense +{d.defenseGrowth:0.#} | Speed +{d.speedGrowth:0.#}"),
                SecondTitle = L("OBTENCION Y DESPERTAR", "ACQUISITION AND AWAKENING"),
                SecondBody = recipe != null ? L($"Intercambia {recipe.requiredData} x {recipe.dataItem.LocalizedDisplayName} en un Conversor de Feralis.",
                    $"Exchange {recipe.requiredData} x {recipe.dataItem.LocalizedDisplayName} at a Feralis Converter.") : backward != null ? L("Se obtiene al despertar a ", "Awaken ") + backward.source.displayName + "." : L("No tiene una receta de conversion disponible.", "No conversion recipe is available."),
                ThirdTitle = L("HABILIDAD", "SKILL"),
                ThirdBody = skill != null ? L(skill.displayNameSpanish, skill.displayNameEnglish) + "\n" + L(skill.descriptionSpanish, skill.descriptionEnglish) +
                    L($"\nNivel {skill.unlockLevel} | Poder extra +{skill.power:0.#}% | Recarga {skill.cooldownSeconds:0.#} s", $"\nLevel {skill.unlockLevel} | Bonus power +{skill.power:0.#}% | Cooldown {skill.cooldownSeconds:0.#} s") : L("Sin habilidad especial registrada para esta forma.", "No special skill is registered for this form.")
            };
            // When a species has both, the forward awakening's level and costs are shown rather
            // than the backward one's.
            var related = awakening ?? backward;
            if (related != null)
            {
                details.SecondBody += L("\nDespertar: nivel ", "\nAwakening: level ") + related.minimumLevel + "\n" +
                    string.Join("\n", related.costs.Select(c => c.item.LocalizedDisplayName + " x" + c.quantity));
            }
            // Links to the magic form when one exists, and otherwise back to the normal form it
            // awakens from.
            if (awakening != null || backward != null)
            {
                details.RelatedKey = "feralis:" + (awakening != null ? awakening.target.id : backward.source.id);
                details.RelatedLabel = awakening != null
                    ? L("Ver forma magica", "View magic form") : L("Ver forma normal", "View normal form");
            }
            // Max(1, …) keeps a zero or negative shinyOneIn from printing "1 in 0".
            if (_acquisition != null)
                details.ThirdBody += L($"\n\nPrismatico al nacer: 1 entre {System.Math.Max(1, _acquisition.shinyOneIn)}. Su color pertenece a ese individuo y sus estadisticas reciben un 5% extra.",
                    $"\n\nPrismatic at birth: 1 in {System.Math.Max(1, _acquisition.shinyOneIn)}. Its colors belong to that individual and its stats receive a 5% bonus.");
            return details;
        }

        /// <summary>
        /// The Spanish array is indexed by the enum's integer value, so its six entries must follow
        /// the ItemRarity declaration order. English uses the enum name.
        /// </summary>
        public static string Rarity(ItemRarity rarity) =>
            L(new[] { "Normal", "Comun", "Raro", "Especial", "Epico", "Legendario" }[(int)rarity], rarity.ToString());
        /// <summary>
        /// Legendary, Epic, Special and Rare get their own tints, and every other rarity falls to
        /// the default colour.
        /// </summary>
        public static Color RarityColor(ItemRarity rarity) => rarity switch {
            ItemRarity.Legendary => new Color(1, .76f, .2f), ItemRarity.Epic => new Color(.8f, .48f, 1),
            ItemRarity.Special => new Color(.36f, 1, .72f), ItemRarity.Rare => new Color(.25f, .72f, 1), _ => new Color(.75f, .85f, .94f) };
        /// <summary>
        /// The ten Spanish names are indexed by FeralisElementType's integer value, so their order
        /// must match the enum.
        /// </summary>
        public static string Element(FeralisElementType element) =>
            L(new[] { "Fuego", "Agua", "Naturaleza", "Hielo", "Sagrado", "Tierra", "Oscuridad", "Electricidad", "Roca", "Acero" }[(int)element], element.ToString());
    }
    /// <summary>
    /// A serializable set of UI references for one list row, holding the button, icon, selection
    /// image and two text fields, with no behaviour of its own.
    /// </summary>
    [System.Serializable] public sealed class GlossaryRow
    {
        public UnityEngine.UI.Button button; public UnityEngine.UI.Image icon, selected;
        public TMPro.TMP_Text title, subtitle;
    }
}
