/*
 * Plays the Moon scene through Session commands and checks gameplay state in s.Game.State, HUD
 * text read by name, save files on disk and scene changes. Session.Saved builds a data folder
 * holding a save made from three floats plus an optional edit to the save object. Items turns item
 * and count pairs into the amounts array such a save uses. keepData leaves the folder on disk
 * after disposal, so a later session can load or inspect it.
 */
using System.IO;
using System.Linq;
using MissionMoon.Gameplay;
using UnityEngine;
using Xunit;

namespace MissionMoon.Tests
{
    // The lunar gameplay jobs, played through the Player on the Moon scene.
    public class MoonJobTests
    {
        /// <summary>
        /// Builds a seven-slot array indexed by the MoonItem value. Items not named stay 0, and a
        /// repeated item keeps its last count.
        /// </summary>
        static int[] Items(params (MoonItem item, int count)[] items)
        {
            var amounts = new int[7];
            foreach (var (item, count) in items) amounts[(int)item] = count;
            return amounts;
        }

        [Fact]
        public void J5NewExpeditionIsSavedAndContinued()
        {
            // One folder shared by both sessions, so the second loads what the first wrote.
            string data = Session.NewFolder();
            using (var s = new Session("Moon", data, keepData: true))
            {
                // A new expedition starts with 120 s of oxygen.
                Assert.Equal("O<sub>2</sub> 02:00 / 120 с", s.Text("oxygenText"));
                Assert.StartsWith("БАЗА", s.Text("statusText"));
                Assert.Equal("ЗНАКОМСТВО · 1 / 6", s.Text("titleText"));
                Assert.StartsWith("Главная цель", s.Text("toastText"));
                // The save file exists right after the scene starts, before any action.
                Assert.True(File.Exists(s.SavePath));
                // Two seconds forward reaches the iron deposit. 2.5 s of mining yields two units,
                // leaving 22 in the node.
                s.Do("hold 2 W", "hold 2.5 E");
                Host.Quit();
            }
            // Without keepData this session loads the same folder the first one left behind.
            using (var s = new Session("Moon", data))
            {
                Assert.StartsWith("Экспедиция загружена", s.Text("toastText"));
                Assert.Equal(2, s.Game.State.bag.Count(MoonItem.Iron));
                // The z check proves the walked position was restored, not the spawn point.
                Assert.True(s.Game.Player.transform.position.z > 2f);
                Assert.Equal(22, s.Game.State.nodes.First(n => n.id == "ore-iron").remaining);
            }
        }

        [Fact]
        public void J5BrokenSaveFallsBackToBackupThenToANewGame()
        {
            // A valid save with 5 ice in the bank.
            string data = Session.Saved(0f, 0f, 0f, save => save.bank.amounts = Items((MoonItem.Ice, 5)));
            string path = Path.Combine(data, "MissionMoon_Gameplay_v1.json");
            // Moving the good file to .bak and writing broken JSON in its place forces loading to
            // fall back to the backup.
            File.Move(path, path + ".bak");
            File.WriteAllText(path, "{ broken");
            using (var s = new Session("Moon", data, keepData: true))
            {
                Assert.StartsWith("Экспедиция загружена", s.Text("toastText"));
                Assert.Equal(5, s.Game.State.bank.Count(MoonItem.Ice));
            }
            File.WriteAllText(path, "{ broken");
            // Both files now fail to load: the main file is broken and the backup holds only
            // version 9. The session therefore starts a new game, shown by the intro toast.
            File.WriteAllText(path + ".bak", "{\"version\": 9}");
            using (var s = new Session("Moon", data))
                Assert.StartsWith("Главная цель", s.Text("toastText"));
        }

        [Fact]
        public void J6WalkSprintJumpLookAndCursor()
        {
            using var s = new Session("Moon");
            var player = s.Game.Player.transform;
            s.Do("hold 1 W");
            float walked = player.position.z;
            s.Do("hold 1 W LeftShift");
            // Sprint must beat walking by more than half a metre in the same second. For example,
            // a 2.0 m walk needs more than 2.5 m of sprint.
            Assert.True(player.position.z - walked > walked + .5f);
            s.Do("wait 1", "press Space", "wait .6");
            // 0.6 s after Space the player is above 1 m.
            Assert.True(player.position.y > 1f);
            float z = player.position.z;
            s.Do("hold .5 W");
            // Holding W while airborne moves the player less than 0.05 m.
            Assert.True(Mathf.Abs(player.position.z - z) < .05f);
            s.Do("wait 3");
            Assert.True(s.Game.Player.IsGrounded);
            s.Do("look 100 0");
            // A 100-unit horizontal look gives 12° of yaw, that is 0.12° per unit.
            Assert.Equal(12f, player.eulerAngles.y, 1);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            s.Do("press Escape");
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            s.Do("click resumeButton");
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        }

        [Fact]
        public void J7MiningTakesOneUnitPerMineSecondsAndMovesTheDrill()
        {
            using var s = new Session("Moon");
            s.Do("hold 2 W");
            var drill = s.Game.PlayerCamera.GetComponentInChildren<MoonDrillMotion>();
            // Rest pose of the drill, used to prove it moves while mining.
            Vector3 home = drill.transform.localPosition;
            string screen = s.Do("hold 2.5 E");
            // The second unit mined shows the running count of 2 in the pickup label.
            Assert.Contains("pickupLabel: +1 Железо (2)", screen);
            Assert.Equal(22, s.Game.GetComponentsInChildren<MoonInteractable>().First(o => o.resource == MoonItem.Iron).remaining);
            Assert.True((drill.transform.localPosition - home).magnitude > .05f);
            Assert.True(s.Game.GetComponentInChildren<ParticleSystem>().particleCount > 0);
        }

        [Fact]
        public void J7WeakDrillFullBagAndEmptiedDeposit()
        {
            using (var s = new Session("Moon", Session.Saved(9f, 3f, 0f)))
                Assert.Equal("Титан · нужен бур 2", s.Do("hold .1 E") != null ? s.Text("interactionText") : null);
            // 58 iron fills the bag, so 1.5 s of mining adds nothing.
            using (var s = new Session("Moon", Session.Saved(0f, 3f, 0f, save => save.bag.amounts = Items((MoonItem.Iron, 58)))))
            {
                s.Do("hold 1.5 E");
                Assert.Equal("Рюкзак заполнен · вернись к хранилищу", s.Text("interactionText"));
                Assert.Equal(58, s.Game.State.bag.Count(MoonItem.Iron));
            }
            // An iron node left with one unit: one mine empties it, hides its renderer and clears
            // the prompt.
            using (var s = new Session("Moon", Session.Saved(0f, 3f, 0f, save => save.nodes.Add(new MoonNodeState { id = "ore-iron", remaining = 1 }))))
            {
                s.Do("hold 1.5 E");
                var iron = s.Game.GetComponentsInChildren<MoonInteractable>().First(o => o.resource == MoonItem.Iron);
                Assert.Equal(0, iron.remaining);
                Assert.False(iron.GetComponent<Renderer>().enabled);
                Assert.Equal("", s.Text("interactionText"));
            }
        }

        [Fact]
        public void J8OxygenDrainsOutsideRefillsInsideWarnsAndTakesACell()
        {
            // Starting outside at 31 s of oxygen, 2 s drains to 29. 29 is under 25% of 120 (30),
            // so the low-oxygen warning is shown.
            using (var s = new Session("Moon", Session.Saved(0f, 8f, 0f, save => save.oxygen = 31f)))
            {
                s.Do("wait 2");
                Assert.Equal(29f, s.Game.State.oxygen, 0);
                Assert.StartsWith("ВАКУУМ", s.Text("statusText"));
                Assert.StartsWith("Кислород ниже 25%", s.Text("toastText"));
                // 18.5 s later, at about 10.5 s left, the critical warning replaces it.
                s.Do("wait 18.5");
                Assert.StartsWith("Критический запас кислорода", s.Text("toastText"));
            }
            using (var s = new Session("Moon", Session.Saved(0f, 8f, 0f, save => { save.oxygen = 50f; save.bag.amounts = Items((MoonItem.OxygenCell, 1)); })))
            {
                // R uses the carried cell: oxygen goes from 50 to 110 and the cell is gone.
                s.Do("press R");
                Assert.Equal(110f, s.Game.State.oxygen, 0);
                Assert.Equal(0, s.Game.State.bag.Count(MoonItem.OxygenCell));
            }
            // At the origin oxygen refills: from 10 it reaches 69 to 72 within one second.
            using (var s = new Session("Moon", Session.Saved(0f, 0f, 0f, save => save.oxygen = 10f)))
            {
                s.Do("wait 1");
                Assert.InRange(s.Game.State.oxygen, 69f, 72f);
            }
        }

        [Fact]
        public void J9EmergencyReturnDropsARecoveryBagThatCanBeTakenBack()
        {
            // The bag holds 4 iron and oxygen is 60 when H is pressed.
            using var s = new Session("Moon", Session.Saved(0f, -8f, 0f, save => { save.oxygen = 60f; save.bag.amounts = Items((MoonItem.Iron, 4)); }));
            s.Do("press H");
            // The emergency return empties the bag into a single loot entry, refills oxygen to 120
            // and puts the player near the origin.
            Assert.True(s.Game.State.bag.IsEmpty);
            Assert.Single(s.Game.State.loot);
            Assert.Equal(120f, s.Game.State.oxygen, 0);
            Assert.True(s.Game.Player.transform.position.magnitude < .2f);
            Assert.Contains("ПОТЕРЯННЫЙ РЮКЗАК 8 м · сзади", s.Do("wait .3"));
            // 1500 look units at 0.12° each turn the player 180° toward the bag. Three seconds of
            // walking then brings it within reach of E.
            s.Do("look 1500 0", "hold 3 W", "press E");
            Assert.StartsWith("Подобрано из потерянного рюкзака: 4", s.Text("toastText"));
            Assert.Equal(4, s.Game.State.bag.Count(MoonItem.Iron));
            Assert.Empty(s.Game.State.loot);
            // With 0.5 s of oxygen outside, running out inside one second triggers the emergency
            // return on its own and drops loot.
            using var empty = new Session("Moon", Session.Saved(0f, 8f, 0f, save => { save.oxygen = .5f; save.bag.amounts = Items((MoonItem.Ice, 1)); }));
            empty.Do("wait 1");
            Assert.Single(empty.Game.State.loot);
            Assert.StartsWith("Аварийное возвращение", empty.Text("toastText"));
        }

        [Fact]
        public void J10InventoryTracksAResourceAndClearsIt()
        {
            using var s = new Session("Moon");
            s.Do("press Tab");
            // An empty bag reports 0 of 35 kg.
            Assert.StartsWith("Масса: 0.0 / 35 кг", s.Text("inventoryStatusText"));
            // trackButton3 tracks titanium; navigation then gives its distance, side and the
            // required drill.
            s.Do("click trackButton3", "wait .3");
            Assert.Equal("Отслеживается · снять", s.Text("trackLabel3"));
            Assert.Contains("ТИТАН 11 м · справа · нужен бур II", s.Text("navigationText"));
            s.Do("click clearTrackingButton", "wait .3");
            // -1 means no resource is tracked.
            Assert.Equal(-1, s.Game.State.trackedResource);
            Assert.Contains("Материал не выбран", s.Text("navigationText"));
        }

        [Fact]
        public void J11WorkbenchDepositsCraftsEachLineAndMakesACell()
        {
            // Enough of every material for all upgrades, plus ice.
            int[] plenty = Items((MoonItem.Iron, 40), (MoonItem.Silicon, 40), (MoonItem.Aluminium, 60), (MoonItem.Titanium, 40), (MoonItem.Ice, 3));
            // The save's three floats put the workbench within reach of E.
            using var s = new Session("Moon", Session.Saved(0f, 0f, 90f, save => save.bag.amounts = plenty));
            s.Do("press E");
            Assert.True(s.Game.WorkbenchOpen);
            s.Do("click depositButton");
            Assert.True(s.Game.State.bag.IsEmpty);
            Assert.Equal(40, s.Game.State.bank.Count(MoonItem.Iron));
            // Recipe 0 is clicked three times, recipe 1 twice and recipe 2 twice. The levels are
            // checked together afterwards.
            for (int i = 0; i < 3; i++) s.Do("click recipeButton0");
            s.Do("click recipeButton1", "click recipeButton1", "click recipeButton2", "click recipeButton2");
            var progress = s.Game.State.progress;
            Assert.Equal((3, 3, 2), (progress.oxygenLevel, progress.drillLevel, progress.backpackLevel));
            // Recipe 0's label marks its maximum level after the three crafts.
            Assert.StartsWith("Баллоны III · МАКСИМУМ", s.Text("recipeLabel0"));
            s.Do("click recipeButton3");
            Assert.Equal(1, s.Game.State.bank.Count(MoonItem.OxygenCell));
            // A second craft of recipe 3 only has to return a screen; the bank count is not
            // checked again.
            Assert.NotNull(Player.Command("click recipeButton3"));
            // Taking the cell moves it from the bank to the bag.
            s.Do("click takeCellButton");
            Assert.Equal(1, s.Game.State.bag.Count(MoonItem.OxygenCell));
            Assert.Equal("Запасной баллон в рюкзаке. R - использовать.", s.Text("toastText"));
        }

        [Fact]
        public void J12PauseResumeSaveExitAndNewExpeditionAfterConfirmation()
        {
            using var s = new Session("Moon", Session.Saved(0f, 3f, 0f, save => save.bag.amounts = Items((MoonItem.Iron, 3))));
            // While paused the HUD oxygen readout is gone and time is stopped.
            string paused = s.Do("press Escape", "wait .5");
            Assert.Contains("pauseTitle: ПАУЗА", paused);
            Assert.DoesNotContain("oxygenText", paused);
            Assert.Equal(0f, Time.timeScale);
            Assert.Contains("oxygenText", s.Do("click resumeButton", "wait .5"));
            // Deleting the save first proves that F5 writes a new one.
            File.Delete(s.SavePath);
            s.Do("press F5");
            Assert.True(File.Exists(s.SavePath));
            // The new game button only asks; the bag is untouched until the reset is confirmed.
            s.Do("press Escape", "click newGameButton");
            Assert.Equal(3, s.Game.State.bag.Count(MoonItem.Iron));
            s.Do("click confirmResetButton");
            Assert.True(s.Game.State.bag.IsEmpty);
            Assert.StartsWith("Начата новая экспедиция", s.Text("toastText"));
            s.Do("press Escape", "click exitButton");
            Assert.True(Host.QuitRequested);
        }

        [Fact]
        public void J13TutorialPagesAdvanceOnTheirActionsAndAreSaved()
        {
            using var s = new Session("Moon");
            // Each page advances on its own action: walking, mining, tracking, then the rest in
            // the later commands.
            s.Do("hold 2.5 W");
            Assert.Equal("ЗНАКОМСТВО · 2 / 6", s.Text("titleText"));
            s.Do("hold 1.3 E");
            Assert.Equal("ЗНАКОМСТВО · 3 / 6", s.Text("titleText"));
            s.Do("press Tab", "click trackButton0", "press Tab");
            Assert.Equal("ЗНАКОМСТВО · 4 / 6", s.Text("titleText"));
            s.Do("hold 2 S", "look 750 0", "press E", "press Escape");
            Assert.Equal("ЗНАКОМСТВО · 5 / 6", s.Text("titleText"));
            // After 12.1 s on page 5 the final hint shows.
            s.Do("wait 12.1");
            Assert.Equal("T - завершить обучение     F1 - пропустить", s.Do("wait .1") != null ? s.Text("hintText") : null);
            // The step has already been written to the save file at this point.
            Assert.Contains("\"tutorialStep\": 5", File.ReadAllText(s.SavePath));
            s.Do("press T");
            Assert.True(s.Game.State.tutorialDone);
            // Finishing the tutorial removes its title from the screen.
            Assert.DoesNotContain("titleText", Player.Screen());
            using var skip = new Session("Moon");
            // A fresh session skipped with T then F1 ends at step 6.
            skip.Do("press T", "press F1");
            Assert.Equal(6, skip.Game.State.tutorialStep);
        }

        [Fact]
        public void J14RocketWaitsForKreepThenLaunchesToTheOutro()
        {
            // Next to the rocket with no kreep in the bank, E only reports the missing cargo.
            using (var s = new Session("Moon", Session.Saved(-4f, 0f, -90f)))
            {
                s.Do("press E");
                Assert.Equal("Ракета ждёт груз: крип 0/1. Добудь крип и возвращайся.", s.Text("toastText"));
            }
            using (var s = new Session("Moon", Session.Saved(-4f, 0f, -90f, save => save.bank.amounts = Items((MoonItem.Kreep, 1)))))
            {
                // One kreep in the bank turns the prompt into the launch offer.
                Assert.Equal("E · загрузить крип и лететь на Землю", s.Do("wait .1") != null ? s.Text("interactionText") : null);
                // The fade is drawn 0.8 s after E, and the Outro scene is loaded 1.2 s later.
                Assert.Contains("overlay alpha", s.Do("press E", "wait .8"));
                s.Do("wait 1.2");
                Assert.Equal("Outro", Host.SceneName);
                // The save is marked completed before leaving the Moon scene.
                Assert.Contains("\"completed\": true", File.ReadAllText(s.SavePath));
            }
        }

        [Fact]
        public void J15FogAndCameraRangeAreAppliedAndRestored()
        {
            using var s = new Session("Moon");
            var camera = s.Game.PlayerCamera;
            // With visibility active the camera sees 20 m, linear fog runs from 6 to 20 m and the
            // clear is a solid colour.
            Assert.Equal(20f, camera.farClipPlane);
            Assert.True(RenderSettings.fog);
            Assert.Equal((FogMode.Linear, 6f, 20f), (RenderSettings.fogMode, RenderSettings.fogStartDistance, RenderSettings.fogEndDistance));
            Assert.Equal(CameraClearFlags.SolidColor, camera.clearFlags);
            // Disabling the visibility component restores a 1000 m far plane, no fog and the
            // skybox.
            s.Game.visibility.enabled = false;
            Assert.Equal(1000f, camera.farClipPlane);
            Assert.False(RenderSettings.fog);
            Assert.Equal(CameraClearFlags.Skybox, camera.clearFlags);
        }

        [Fact]
        public void J16PanelsFadeInAndFitButtonsGlowRowsStackAndHudFadesUnderPause()
        {
            using var s = new Session("Moon", Session.Saved(0f, 0f, 90f));
            s.Do("press E");
            var workbench = s.Game.hud.workbenchPanel.GetComponent<CanvasGroup>();
            // Right after E the panel is still mid-fade.
            Assert.InRange(workbench.alpha, .01f, .95f);
            s.Do("wait .3");
            Assert.Equal(1f, workbench.alpha);
            // The window is scaled to 1016/1100, about 0.924, to fit.
            Assert.Equal(1016f / 1100f, s.Game.hud.workbenchPanel.GetComponent<MoonPanelMotion>().fittedWindow.localScale.x, 3);
            // Two Escapes and a wait; the pause fade layer then hides the HUD with alpha 0.
            s.Do("press Escape", "press Escape", "wait .5");
            var layer = s.Game.hud.transform.Find("HUD - pause fade layer").GetComponent<CanvasGroup>();
            Assert.Equal(0f, layer.alpha);
            var save = s.Game.hud.saveButton.GetComponent<MoonMenuFeedback>();
            s.Do("click saveButton", "wait .3");
            // After the click the save button frame is at alpha 0.65.
            Assert.Equal(.65f, save.frame.color.a, 2);
            s.Do("click resumeButton", "wait .5");
            Assert.Equal(1f, layer.alpha);

            // Two pickups 0.1 s apart give two stacked rows; the lowest sits at y = -62.
            s.Game.hud.Pickup(MoonItem.Iron, 1, 1);
            s.Do("wait .1");
            s.Game.hud.Pickup(MoonItem.Ice, 2, 2);
            s.Do("wait .5");
            var rows = s.Game.hud.pickupFeed.GetComponentsInChildren<CanvasGroup>().Select(g => (RectTransform)g.transform).OrderBy(r => r.anchoredPosition.y).ToArray();
            Assert.Equal(2, rows.Length);
            Assert.Equal(-62f, rows[0].anchoredPosition.y, 0);
            // The newer row still shows 4 s after it appeared, and both rows are gone half a
            // second later.
            Assert.Contains("+2 Лёд (2)", s.Do("wait 3.5"));
            Assert.DoesNotContain("pickupLabel", s.Do("wait .5"));
        }
    }
}
