/*
 * Unit tests for the gameplay rules: the order of upgrade recipes, craft checks and the reason
 * texts they give, crafting that spends bag items before storage, inventory weight and count caps,
 * repair of the saved amounts array, save-version upgrade, and the pull of a gravity field. Each
 * test builds its own progress, inventories or save. The gravity test also resets Host before it
 * creates a GameObject.
 */
using MissionMoon.Gameplay;
using UnityEngine;
using Xunit;

namespace MissionMoon.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Writes counts straight into amounts by each item's enum index, skipping TryAdd, so a
        /// test can set a stack such as 9999 that the add limits would refuse.
        /// </summary>
        static MoonInventory Bag(params (MoonItem item, int count)[] items)
        {
            var inventory = new MoonInventory();
            foreach (var (item, count) in items) inventory.amounts[(int)item] = count;
            return inventory;
        }

        [Fact]
        public void NextRecipeFollowsEachLineAndEndsAtItsTop()
        {
            var progress = new MoonProgress();
            // A fresh progress yields the first recipe of each line, and the drill line begins at
            // drill2.
            Assert.Equal("tank1", MoonCatalog.NextRecipe(UpgradeKind.Oxygen, progress).id);
            Assert.Equal("drill2", MoonCatalog.NextRecipe(UpgradeKind.Drill, progress).id);
            Assert.Equal("bag1", MoonCatalog.NextRecipe(UpgradeKind.Backpack, progress).id);
            Assert.Equal("cell", MoonCatalog.NextRecipe(UpgradeKind.OxygenCell, progress).id);
            // Oxygen level 2 moves that line on to tank3, while drill level 3 and backpack level 2
            // are the tops of their lines, so NextRecipe returns null for them.
            progress.oxygenLevel = 2;
            Assert.Equal("tank3", MoonCatalog.NextRecipe(UpgradeKind.Oxygen, progress).id);
            progress.drillLevel = 3;
            progress.backpackLevel = 2;
            Assert.Null(MoonCatalog.NextRecipe(UpgradeKind.Drill, progress));
            Assert.Null(MoonCatalog.NextRecipe(UpgradeKind.Backpack, progress));
        }

        [Fact]
        public void CanCraftGivesItsReasons()
        {
            var progress = new MoonProgress { oxygenLevel = 1 };
            var recipes = MoonCatalog.Recipes;
            // With oxygenLevel 1, the first recipe counts as already installed and recipes[4] is
            // out of order, so both fail before any items are checked.
            Assert.False(MoonCatalog.CanCraft(recipes[0], progress, new MoonInventory(), new MoonInventory(), out string reason));
            Assert.Equal("Установлено", reason);
            Assert.False(MoonCatalog.CanCraft(recipes[4], progress, new MoonInventory(), new MoonInventory(), out reason));
            Assert.Equal("Сначала предыдущий уровень", reason);
            // Iron and silicon sit only in the bag and aluminium only in storage: 3 aluminium
            // fails and 4 passes, so both sources are counted together.
            Assert.False(MoonCatalog.CanCraft(recipes[1], progress, Bag((MoonItem.Iron, 10), (MoonItem.Silicon, 6)), Bag((MoonItem.Aluminium, 3)), out reason));
            Assert.Equal("Не хватает: Алюминий", reason);
            Assert.True(MoonCatalog.CanCraft(recipes[1], progress, Bag((MoonItem.Iron, 10), (MoonItem.Silicon, 6)), Bag((MoonItem.Aluminium, 4)), out reason));
            Assert.Equal("Создать", reason);
            // The items are there, but storage already holds 9999 cells, the count cap, so the new
            // cell has no room.
            Assert.False(MoonCatalog.CanCraft(recipes[7], progress, Bag((MoonItem.Ice, 3), (MoonItem.Aluminium, 2)), Bag((MoonItem.OxygenCell, 9999)), out reason));
            Assert.Equal("Хранилище заполнено", reason);
        }

        [Fact]
        public void TryCraftTakesFromTheBagBeforeTheStorage()
        {
            var progress = new MoonProgress();
            var bag = Bag((MoonItem.Iron, 5), (MoonItem.Silicon, 4));
            var bank = Bag((MoonItem.Iron, 7));
            // Iron is spent from the bag first: all 5 from the bag, then 3 of the storage's 7,
            // which leaves 4. The 4 silicon all come from the bag.
            Assert.True(MoonCatalog.TryCraft(MoonCatalog.Recipes[0], progress, bag, bank, out string reason));
            Assert.Equal("Готово: Баллоны I · 220 секунд", reason);
            Assert.Equal(1, progress.oxygenLevel);
            Assert.Equal(0, bag.Count(MoonItem.Iron));
            Assert.Equal(4, bank.Count(MoonItem.Iron));
            Assert.Equal(0, bag.Count(MoonItem.Silicon));

            bag = Bag((MoonItem.Ice, 3), (MoonItem.Aluminium, 2));
            // The cell recipe uses the bag's 3 ice and 2 aluminium, empties it and puts the cell
            // in storage. A second try then fails and names ice as missing.
            Assert.True(MoonCatalog.TryCraft(MoonCatalog.Recipes[7], progress, bag, bank, out _));
            Assert.Equal(1, bank.Count(MoonItem.OxygenCell));
            Assert.True(bag.IsEmpty);
            Assert.False(MoonCatalog.TryCraft(MoonCatalog.Recipes[7], progress, bag, bank, out reason));
            Assert.Equal("Не хватает: Лёд", reason);
        }

        [Fact]
        public void InventoryKeepsItsWeightAndCountLimits()
        {
            // Each Kreep weighs 1, so 30 plus 5 fits a 35 limit and 30 plus 6 does not. A count of
            // zero is refused.
            var bag = Bag((MoonItem.Kreep, 30));
            Assert.True(bag.CanAdd(MoonItem.Kreep, 5, 35f));
            Assert.False(bag.TryAdd(MoonItem.Kreep, 6, 35f));
            Assert.False(bag.CanAdd(MoonItem.Iron, 0, 35f));
            // A stack at 9999 takes nothing more, however large the weight limit, and removing an
            // item the bag lacks fails.
            var full = Bag((MoonItem.Ice, 9999));
            Assert.False(full.CanAdd(MoonItem.Ice, 1, 1e6f));
            Assert.False(full.Remove(MoonItem.Iron, 1));
            Assert.Equal(30f * 1f, bag.Weight, 3);
        }

        [Fact]
        public void SanitizePadsShortArraysAndClampsCounts()
        {
            // Sanitize pads the array to 7 slots and clamps -2 to 0 and 12000 to 9999. A null
            // array becomes 7 slots.
            var bag = new MoonInventory { amounts = new[] { 3, -2, 12000 } };
            bag.Sanitize();
            Assert.Equal(new[] { 3, 0, 9999, 0, 0, 0, 0 }, bag.amounts);
            var empty = new MoonInventory { amounts = null };
            empty.Sanitize();
            Assert.Equal(7, empty.amounts.Length);
        }

        [Fact]
        public void UpgradeVersionResetsTrackingAndTutorialAndRefusesUnknownVersions()
        {
            // A version 1 save moves to 2 and loses its tracked resource and tutorial progress. A
            // default save keeps its fields, and version 7 is refused.
            var old = new MoonSave { version = 1, trackedResource = 3, tutorialStep = 4, tutorialDone = true };
            Assert.True(old.UpgradeVersion());
            Assert.Equal(2, old.version);
            Assert.Equal(-1, old.trackedResource);
            Assert.Equal(0, old.tutorialStep);
            Assert.False(old.tutorialDone);
            var current = new MoonSave { trackedResource = 2 };
            Assert.True(current.UpgradeVersion());
            Assert.Equal(2, current.trackedResource);
            Assert.False(new MoonSave { version = 7 }.UpgradeVersion());
        }

        [Fact]
        public void GravityFieldPullsAlongItsShape()
        {
            // The planar field's pull follows the transform: turning it 90° about z gives 1.62
            // along +x, whatever the sample point.
            Host.Reset(System.IO.Path.GetTempPath());
            var field = new GameObject("Field").AddComponent<MoonGravityField>();
            field.transform.rotation = Quaternion.Euler(0f, 0f, 90f);
            Assert.True((field.GetAcceleration(new Vector3(5f, 5f, 5f)) - new Vector3(1.62f, 0f, 0f)).magnitude < 1e-4f);

            // The sphere is centred 100 below the origin with radius 100. It pulls 1.62 downward
            // at distance 100, half that at 50 and a quarter at 200, so the pull grows linearly
            // inside the radius, falls with the square outside it, and is zero at the centre.
            field.shape = MoonGravityField.FieldShape.Spherical;
            field.referenceRadius = 100f;
            field.transform.position = new Vector3(0f, -100f, 0f);
            Assert.Equal(1.62f, field.GetAcceleration(Vector3.zero).magnitude, 4);
            Assert.True(field.GetAcceleration(Vector3.zero).y < 0f);
            Assert.Equal(.81f, field.GetAcceleration(new Vector3(0f, -50f, 0f)).magnitude, 4);
            Assert.Equal(1.62f / 4f, field.GetAcceleration(new Vector3(0f, 100f, 0f)).magnitude, 4);
            Assert.Equal(Vector3.zero, field.GetAcceleration(field.transform.position));
        }
    }
}
