/*
 * Derives a Feralis's combat stats in fixed stages: level growth from the definition, then an IV
 * bonus per stat, then a personality boost and penalty, then a 5% bonus for shiny instances. The
 * definition-and-level overload uses zero IVs and Explorer, which has no personality case, so
 * encounter and damage code get plain level stats. The instance overload reads IVs, personality
 * and appearance from saved data. Every stage rounds half away from zero.
 */
using System;
using UnityEngine;

namespace SelroFen.Feralis
{
    public readonly struct FeralisStats
    {
        public FeralisStats(int maximumHealth, int attack, int defense, int speed)
        {
            MaximumHealth = maximumHealth;
            Attack = attack;
            Defense = defense;
            Speed = speed;
        }

        public int MaximumHealth { get; }
        public int Attack { get; }
        public int Defense { get; }
        public int Speed { get; }
    }

    public static class FeralisStatCalculator
    {
        public const int MaximumIv = 100;
        private const double MaximumIvBonus = 0.20;

        public static bool IsValidIv(int value) => value >= 0 && value <= MaximumIv;

        public static FeralisStats Calculate(FeralisDefinition definition, int level)
            => Calculate(definition, level, 0, 0, 0, 0, FeralisPersonalityType.Explorer);

        /// <summary>
        /// Computes current combat stats from its level and persisted personal values.
        /// IVs add up to 20% to health, attack, defense and speed; personality applies
        /// a +10%/-10% pair to its two matching stats; shiny Feralis gain a further 5%.
        /// </summary>
        public static FeralisStats Calculate(FeralisDefinition definition, FeralisInstanceData instance)
        {
            // A missing instance falls back to plain level-1 stats.
            if (instance == null) return Calculate(definition, 1);
            var stats = Calculate(definition, instance.level, instance.healthIv, instance.attackIv, instance.defenseIv,
                instance.speedIv, instance.personality);
            // The shiny bonus is applied after personality.
            if (!instance.appearance.isShiny) return stats;
            return new FeralisStats(
                ShinyBonus(stats.MaximumHealth), ShinyBonus(stats.Attack), ShinyBonus(stats.Defense), ShinyBonus(stats.Speed));
        }

        public static FeralisStats Calculate(
            FeralisDefinition definition, int level,
            int healthIv, int attackIv, int defenseIv, int speedIv,
            FeralisPersonalityType personality)
        {
            // Level is clamped to the experience curve range and counted from 0, so level 1 adds
            // no growth.
            int levelOffset = Math.Clamp(level, Progression.ExperienceCurve.MinimumLevel, Progression.ExperienceCurve.MaximumLevel) - 1;

            if (definition == null)
            {
                // Without a definition, fixed defaults are used. At level 11 (offset 10) that
                // gives 220 health, 50 attack, 35 defense and 20 speed before genetics.
                return ApplyGenetics(100 + levelOffset * 12, 20 + levelOffset * 3, 15 + levelOffset * 2, 10 + levelOffset,
                    healthIv, attackIv, defenseIv, speedIv, personality);
            }

            return ApplyGenetics(
                Grow(definition.baseMaxHealth, definition.healthGrowth, levelOffset),
                Grow(definition.baseAttack, definition.attackGrowth, levelOffset),
                Grow(definition.baseDefense, definition.defenseGrowth, levelOffset),
                Grow(definition.baseSpeed, definition.speedGrowth, levelOffset),
                healthIv,
                attackIv,
                defenseIv,
                speedIv,
                personality);
        }

        /// <summary>
        /// Example: 101 × 1.05 = 106.05 rounds to 106. Results above int.MaxValue are capped before
        /// the cast.
        /// </summary>
        private static int ShinyBonus(int value)
            => (int)Math.Min(int.MaxValue, Math.Round(value * 1.05, MidpointRounding.AwayFromZero));

        /// <summary>
        /// Growth is multiplied by the offset and rounded once. Example: base 40, growth 2.5 and
        /// offset 9 give 40 + 23 (22.5 rounded away from zero) = 63, and the result is never below
        /// 1.
        /// </summary>
        private static int Grow(int baseValue, float growth, int levelOffset)
            => Math.Max(1, baseValue + (int)Math.Round(growth * levelOffset, MidpointRounding.AwayFromZero));

        private static FeralisStats ApplyGenetics(
            int health, int attack, int defense, int speed,
            int healthIv, int attackIv, int defenseIv, int speedIv,
            FeralisPersonalityType personality)
        {
            health = ApplyIv(health, healthIv);
            attack = ApplyIv(attack, attackIv);
            defense = ApplyIv(defense, defenseIv);
            speed = ApplyIv(speed, speedIv);

            // Each listed personality raises one stat by 10% and lowers another by 10%; any other
            // personality changes nothing.
            switch (personality)
            {
                case FeralisPersonalityType.Warrior:
                    attack = ApplyPersonalityBoost(attack);
                    speed = ApplyPersonalityPenalty(speed);
                    break;
                case FeralisPersonalityType.Protector:
                    defense = ApplyPersonalityBoost(defense);
                    speed = ApplyPersonalityPenalty(speed);
                    break;
                case FeralisPersonalityType.Berserker:
                    attack = ApplyPersonalityBoost(attack);
                    defense = ApplyPersonalityPenalty(defense);
                    break;
                case FeralisPersonalityType.Gladiator:
                    attack = ApplyPersonalityBoost(attack);
                    health = ApplyPersonalityPenalty(health);
                    break;
                case FeralisPersonalityType.Paladin:
                    defense = ApplyPersonalityBoost(defense);
                    attack = ApplyPersonalityPenalty(attack);
                    break;
                case FeralisPersonalityType.Assasin:
                    speed = ApplyPersonalityBoost(speed);
                    defense = ApplyPersonalityPenalty(defense);
                    break;
            }

            return new FeralisStats(health, attack, defense, speed);
        }

        private static int ApplyIv(int value, int iv)
        {
            // IV 100 gives ×1.20 and IV 50 gives ×1.10, so a base of 63 becomes 69.3 and rounds to
            // 69. Out-of-range IVs are clamped first.
            double ivBonus = 1d + Math.Clamp(iv, 0, MaximumIv) / 100d * MaximumIvBonus;
            return Math.Max(1, (int)Math.Round(value * ivBonus, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// Boost and penalty each round on their own: 55 boosted is 60.5, which becomes 61, and 55
        /// penalized is 49.5, which becomes 50.
        /// </summary>
        private static int ApplyPersonalityBoost(int value)
            => Math.Max(1, (int)Math.Round(value * 1.10, MidpointRounding.AwayFromZero));

        private static int ApplyPersonalityPenalty(int value)
            => Math.Max(1, (int)Math.Round(value * 0.90, MidpointRounding.AwayFromZero));
    }
}
