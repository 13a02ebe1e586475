/*
 * Holds the static upgrade data and rules. It lists the recipes, the per-level oxygen and backpack
 * values, the item names, weights and mining times, and the checks for crafting. Upgrades advance
 * one level at a time through the levels in MoonProgress. Crafting spends from the bag first and
 * then the bank. Reserve oxygen cells can be crafted again and again and go straight into the
 * bank.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MissionMoon.Gameplay
{
    public struct MoonCost
    {
        public MoonItem item;
        public int amount;
        public MoonCost(MoonItem item, int amount) { this.item = item; this.amount = amount; }
    }

    public sealed class MoonRecipe
    {
        public string id;
        public string title;
        public UpgradeKind kind;
        /// <summary>
        /// For level upgrades this is the level reached after crafting. The reserve cell recipe
        /// uses 0 and ignores it.
        /// </summary>
        public int level;
        public MoonCost[] costs;
        public MoonRecipe(string id, string title, UpgradeKind kind, int level,
            params MoonCost[] costs)
        {
            this.id = id; this.title = title; this.kind = kind;
            this.level = level; this.costs = costs;
        }
    }

    public static class MoonCatalog
    {
        public const int UpgradePanelCount = 4;
        /// <summary>
        /// Indexed by oxygen level 0 to 3; the tank recipe titles quote entries 1 to 3.
        /// </summary>
        public static readonly float[] OxygenSeconds = { 120f, 220f, 360f, 600f };
        /// <summary>
        /// Indexed by backpack level 0 to 2; the backpack recipe titles quote entries 1 and 2.
        /// </summary>
        public static readonly float[] BackpackKg = { 35f, 55f, 80f };
        public static readonly MoonRecipe[] Recipes =
        {
            new MoonRecipe("tank1", "Баллоны I · 220 секунд", UpgradeKind.Oxygen, 1,
                C(MoonItem.Iron, 8), C(MoonItem.Silicon, 4)),
            new MoonRecipe("drill2", "Бур II · добыча титана", UpgradeKind.Drill, 2,
                C(MoonItem.Iron, 10), C(MoonItem.Silicon, 6), C(MoonItem.Aluminium, 4)),
            new MoonRecipe("tank2", "Баллоны II · 360 секунд", UpgradeKind.Oxygen, 2,
                C(MoonItem.Iron, 14), C(MoonItem.Aluminium, 8), C(MoonItem.Silicon, 6)),
            new MoonRecipe("bag1", "Рюкзак I · 55 кг", UpgradeKind.Backpack, 1,
                C(MoonItem.Iron, 8), C(MoonItem.Aluminium, 6)),
            new MoonRecipe("tank3", "Баллоны III · 600 секунд", UpgradeKind.Oxygen, 3,
                C(MoonItem.Aluminium, 12), C(MoonItem.Titanium, 10), C(MoonItem.Silicon, 6)),
            new MoonRecipe("drill3", "Бур III · добыча крипа", UpgradeKind.Drill, 3,
                C(MoonItem.Titanium, 14), C(MoonItem.Aluminium, 10), C(MoonItem.Silicon, 8)),
            new MoonRecipe("bag2", "Рюкзак II · 80 кг", UpgradeKind.Backpack, 2,
                C(MoonItem.Aluminium, 12), C(MoonItem.Titanium, 6)),
            new MoonRecipe("cell", "Запасной кислород · +60 секунд", UpgradeKind.OxygenCell, 0,
                C(MoonItem.Ice, 3), C(MoonItem.Aluminium, 2))
        };

        private static MoonCost C(MoonItem item, int amount) { return new MoonCost(item, amount); }

        /// <summary>
        /// Returns the first recipe of the kind whose level is one above the current level. For
        /// example, oxygen level 1 finds tank2, and drill level 3 looks for level 4 and returns
        /// null. Reserve cells skip the level test and always get the cell recipe.
        /// </summary>
        public static MoonRecipe NextRecipe(UpgradeKind kind, MoonProgress progress)
        {
            int current = kind == UpgradeKind.Oxygen ? progress.oxygenLevel :
                kind == UpgradeKind.Drill ? progress.drillLevel : progress.backpackLevel;
            foreach (MoonRecipe recipe in Recipes)
                if (recipe.kind == kind &&
                    (kind == UpgradeKind.OxygenCell || recipe.level == current + 1))
                    return recipe;
            return null;
        }

        public static string Roman(int level)
        {
            // Only levels 1 to 3 get numerals; any other value gets the fallback word.
            return level == 3 ? "III" : level == 2 ? "II" : level == 1 ? "I" : "базовые";
        }

        public static string CategoryName(UpgradeKind kind)
        {
            return kind == UpgradeKind.Backpack ? "Рюкзак" :
                kind == UpgradeKind.Drill ? "Бур" :
                kind == UpgradeKind.Oxygen ? "Баллоны" : "Запасной кислород";
        }

        public static int CurrentLevel(UpgradeKind kind, MoonProgress progress)
        {
            return kind == UpgradeKind.Drill ? progress.drillLevel :
                kind == UpgradeKind.Oxygen ? progress.oxygenLevel : progress.backpackLevel;
        }

        public static string Name(MoonItem item)
        {
            switch (item)
            {
                case MoonItem.Iron: return "Железо";
                case MoonItem.Silicon: return "Кремний";
                case MoonItem.Aluminium: return "Алюминий";
                case MoonItem.Titanium: return "Титан";
                case MoonItem.Ice: return "Лёд";
                case MoonItem.Kreep: return "Крип";
                case MoonItem.OxygenCell: return "Запасной кислород";
                default: return "?";
            }
        }

        public static float Weight(MoonItem item)
        {
            switch (item)
            {
                case MoonItem.Iron: return .6f;
                case MoonItem.Silicon: return .35f;
                case MoonItem.Aluminium: return .4f;
                case MoonItem.Titanium: return .55f;
                case MoonItem.Ice: return .3f;
                case MoonItem.Kreep: return 1f;
                case MoonItem.OxygenCell: return 2f;
                default: return 0f;
            }
        }

        /// <summary>
        /// Minimum drill level needed: 3 for Kreep, 2 for Titanium, 1 for every other item.
        /// </summary>
        public static int RequiredDrill(MoonItem item)
        {
            if (item == MoonItem.Kreep)
                return 3;
            if (item == MoonItem.Titanium)
                return 2;
            return 1;
        }

        /// <summary>
        /// Each drill level above 1 adds 30% speed. For example, titanium at drill 2 takes 1.6 /
        /// 1.3 ≈ 1.23 s, and Kreep at drill 3 takes 2.4 / 1.6 = 1.5 s.
        /// </summary>
        public static float MineSeconds(MoonItem item, int drillLevel)
        {
            float basic = item == MoonItem.Kreep ? 2.4f :
                item == MoonItem.Titanium ? 1.6f : 1.15f;
            return basic / (1f + .3f * (drillLevel - 1));
        }

        /// <summary>
        /// For reserve cells this always returns false, which keeps them craftable without limit.
        /// </summary>
        public static bool Installed(MoonRecipe r, MoonProgress p)
        {
            if (r.kind == UpgradeKind.Oxygen)
                return p.oxygenLevel >= r.level;
            return r.kind == UpgradeKind.Drill ? p.drillLevel >= r.level :
                r.kind == UpgradeKind.Backpack && p.backpackLevel >= r.level;
        }

        /// <summary>
        /// Checks in a fixed order and reports the first failure in reason: already installed,
        /// previous level missing, a cost not covered by the bag and bank combined, then the bank's
        /// cap of 9999 cells. On success, reason holds the text for a ready recipe.
        /// </summary>
        public static bool CanCraft(MoonRecipe r, MoonProgress p, MoonInventory bag, MoonInventory bank,
            out string reason)
        {
            if (Installed(r, p)) { reason = "Установлено"; return false; }
            int current = r.kind == UpgradeKind.Oxygen ? p.oxygenLevel :
                r.kind == UpgradeKind.Drill ? p.drillLevel : p.backpackLevel;
            if (r.kind != UpgradeKind.OxygenCell && r.level != current + 1)
            {
                reason = "Сначала предыдущий уровень";
                return false;
            }
            foreach (MoonCost cost in r.costs)
                if (bag.Count(cost.item) + bank.Count(cost.item) < cost.amount)
                {
                    reason = "Не хватает: " + Name(cost.item);
                    return false;
                }
            if (r.kind == UpgradeKind.OxygenCell && bank.Count(MoonItem.OxygenCell) >= 9999)
            {
                reason = "Хранилище заполнено";
                return false;
            }
            reason = "Создать";
            return true;
        }

        public static bool TryCraft(MoonRecipe r, MoonProgress p, MoonInventory bag, MoonInventory bank,
            out string reason)
        {
            // Rechecks everything first, so nothing is removed unless the whole recipe is
            // affordable.
            if (!CanCraft(r, p, bag, bank, out reason))
                return false;
            foreach (MoonCost cost in r.costs)
            {
                // Takes what the bag has and the rest from the bank. For example, a cost of 8 iron
                // with 5 in the bag removes 5 from the bag and 3 from the bank.
                int fromBag = Mathf.Min(bag.Count(cost.item), cost.amount);
                if (fromBag > 0) bag.Remove(cost.item, fromBag);
                if (cost.amount > fromBag)
                    bank.Remove(cost.item, cost.amount - fromBag);
            }
            if (r.kind == UpgradeKind.Oxygen) p.oxygenLevel = r.level;
            else if (r.kind == UpgradeKind.Drill) p.drillLevel = r.level;
            else if (r.kind == UpgradeKind.Backpack) p.backpackLevel = r.level;
            else if (r.kind == UpgradeKind.OxygenCell) bank.amounts[(int)MoonItem.OxygenCell]++;
            reason = "Готово: " + r.title;
            return true;
        }
    }
}
