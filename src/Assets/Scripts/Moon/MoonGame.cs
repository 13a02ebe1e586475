/*
 * Runs one Moon expedition session. Start finds the player, camera and ore nodes, then restores or
 * creates the MoonSave held in State. Each Update reads the keyboard, drains or refills oxygen,
 * drives the centre-screen raycast for mining and interactions, and autosaves every ten unscaled
 * seconds. State is the one shared record, but ore amounts live on the MoonInteractable nodes
 * while playing and are copied into State.nodes only inside SaveNow. Most public methods are HUD
 * entry points that do nothing until Start sets initialized, and the pause, inventory, workbench
 * and reset-confirmation flags gate one another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace MissionMoon.Gameplay
{
    /// <summary>
    /// Order -70 makes Unity run this component's Start and Update before components left at the
    /// default order of 0.
    /// </summary>
    [DefaultExecutionOrder(-70)]
    public sealed class MoonGame : MonoBehaviour
    {
        /// <summary>
        /// Length in metres of the centre-screen ray that UpdateInteraction uses to pick a target.
        /// </summary>
        [Min(1f)] public float interactionDistance = 3.8f;
        /// <summary>
        /// Oxygen seconds used per second outside the base; Update multiplies this by
        /// runningOxygenMultiplier when horizontal speed exceeds 2.2.
        /// </summary>
        [Min(.1f)] public float oxygenUsePerSecond = 1f;
        [Min(1f)] public float runningOxygenMultiplier = 1.1f;
        /// <summary>
        /// Rate that Mathf.MoveTowards uses inside the base; at 60, an empty 120-second tank is
        /// full again after 2 seconds.
        /// </summary>
        [Min(1f)] public float baseRefillPerSecond = 60f;
        /// <summary>
        /// Combined with Application.persistentDataPath in SavePath; the ".tmp" and ".bak" files
        /// used by SaveNow and TryLoad are named from it.
        /// </summary>
        public string saveFileName = "MissionMoon_Gameplay_v1.json";
        public MoonBaseStation baseStation;
        public MoonHUD hud;
        public MoonVisibility visibility;
        /// <summary>
        /// SpawnBag reads MoonInteractable from this prefab's root; when the prefab is null no bag
        /// object appears, but the loot entry still stays in State.loot.
        /// </summary>
        public GameObject recoveryBagPrefab;
        /// <summary>
        /// Instanced under the player camera with shadow casting turned off on every child
        /// renderer; an optional MoonDrillMotion on it is bound to this game.
        /// </summary>
        public GameObject drillViewPrefab;

        [Header("Финал")]
        [Tooltip("Сцена финальной катсцены (добавь в Build Profiles). Пусто - финал выключен.")]
        public string outroSceneName = "Outro";
        [Tooltip("Сколько крипа (рюкзак + хранилище) нужно, чтобы улететь на Землю.")]
        [Min(1)] public int kreepToWin = 1;
        [Tooltip("Затемнение перед финальной катсценой, сек.")]
        [Min(0f)] public float outroFadeTime = 1.6f;

        /// <summary>
        /// NewExpedition replaces this object wholesale, so callers should read State again each
        /// time rather than keep a reference to it.
        /// </summary>
        public MoonSave State { get; private set; }
        public MoonPlayerController Player { get; private set; }
        public Camera PlayerCamera { get; private set; }
        public bool InventoryOpen { get; private set; }
        public bool WorkbenchOpen { get; private set; }
        public bool Paused { get; private set; }
        public bool ConfirmingReset { get; private set; }
        /// <summary>
        /// Recomputed from the camera position on every unpaused Update; UseOxygenCell refuses to
        /// work while it is true.
        /// </summary>
        public bool InsideBase { get; private set; }
        /// <summary>
        /// Fraction from 0 to 1 of mineTime over the catalog's mining time; it returns to 0 after
        /// each mined unit and whenever ResetMining runs.
        /// </summary>
        public float MiningProgress { get; private set; }
        public bool IsMining { get; private set; }
        /// <summary>
        /// Set only on frames when mining advances, so when nothing is being mined these keep the
        /// last hit point and normal.
        /// </summary>
        public Vector3 MiningPoint { get; private set; }
        public Vector3 MiningNormal { get; private set; }
        public string InteractionHint { get; private set; }
        /// <summary>
        /// Looked up from the current progress level on each read, so a crafted oxygen upgrade
        /// changes it at once; Craft compares values from before and after the craft.
        /// </summary>
        public float MaxOxygen => MoonCatalog.OxygenSeconds[State.progress.oxygenLevel];
        public float Capacity => MoonCatalog.BackpackKg[State.progress.backpackLevel];
        /// <summary>
        /// False while no player exists; Update uses it to close the workbench once the player
        /// walks away.
        /// </summary>
        public bool NearWorkbench => Player != null && baseStation.CanCraft(Player.transform.position);
        public string SavePath => Path.Combine(Application.persistentDataPath, saveFileName);

        /// <summary>
        /// Filled once in Start with valid ore nodes that have unique IDs; it is never rebuilt, and
        /// NewExpedition resets these same nodes.
        /// </summary>
        private readonly List<MoonInteractable> ores = new List<MoonInteractable>();
        /// <summary>
        /// Recovery bag objects kept in step with State.loot by SpawnBag, Recover and
        /// NewExpedition; entries can become null once their objects are destroyed.
        /// </summary>
        private readonly List<MoonInteractable> bags = new List<MoonInteractable>();
        /// <summary>
        /// Target hit by the previous frame's raycast; when it changes, mining progress is
        /// discarded.
        /// </summary>
        private MoonInteractable currentTarget;
        private Rigidbody playerBody;
        private Transform drillView;
        /// <summary>
        /// mineTime adds up scaled deltaTime while E is held; nextAutosave is an unscaled
        /// timestamp; lastNotify pairs with lastMessage to drop repeated toasts.
        /// </summary>
        private float mineTime, nextAutosave, lastNotify;
        private string lastMessage;
        /// <summary>
        /// initialized is set late in Start. The warning flags latch, so each oxygen warning shows
        /// once until the tank rises above 80% or the player is reset. launchingHome stops a second
        /// launch.
        /// </summary>
        private bool initialized, warningLow, warningCritical, launchingHome;

        /// <summary>
        /// The ore list is built before loading so that saved node amounts can be matched by
        /// persistentId. initialized becomes true only after the HUD is bound, because SaveNow and
        /// EmergencyReturn return early without it.
        /// </summary>
        private void Start()
        {
            Player = FindFirstObjectByType<MoonPlayerController>();
            if (Player == null || baseStation == null || hud == null)
            {
                Debug.LogError("Moon Gameplay: scene needs one MoonPlayer, a base station and the HUD prefab.", this);
                enabled = false;
                return;
            }
            PlayerCamera = Player.GetComponentInChildren<Camera>(true);
            if (PlayerCamera == null)
            {
                Debug.LogError("Moon Gameplay: player camera not found.", this);
                enabled = false;
                return;
            }
            playerBody = Player.GetComponent<Rigidbody>();
            if (visibility != null) visibility.Apply(PlayerCamera);

            // The first node with a given ID is kept. A later node with the same ID, or a node
            // with an empty ID, is disabled and never tracked or saved.
            var ids = new HashSet<string>();
            foreach (var node in GetComponentsInChildren<MoonInteractable>(true))
            {
                if (node.interaction != MoonInteraction.Ore) continue;
                if (string.IsNullOrEmpty(node.persistentId) || !ids.Add(node.persistentId))
                {
                    Debug.LogError("Moon Gameplay: ore IDs must be unique. Invalid object: " + node.name, node);
                    node.gameObject.SetActive(false);
                    continue;
                }
                ores.Add(node);
                // Each node is reset before the save is applied, so a node missing from the save
                // starts at its initial amount.
                node.ResetNode();
            }

            // loaded is false when neither the main file nor the .bak could be read; a new
            // MoonSave is used instead.
            bool loaded = TryLoad(out MoonSave save);
            State = loaded ? save : new MoonSave();
            // Must run before anything reads State.progress, because MaxOxygen and Capacity index
            // catalog tables with its levels.
            SanitizeState();
            foreach (var ore in ores)
            {
                // Saved amounts are clamped to the range 0 to initialAmount, so a save whose node
                // held more than the scene's node now holds cannot overfill it.
                var state = State.nodes.Find(x => x.id == ore.persistentId);
                if (state != null) ore.remaining = Mathf.Clamp(state.remaining, 0, ore.initialAmount);
                ore.SetDepletedVisual();
            }
            // Every saved loot entry gets its bag object back.
            foreach (var loot in State.loot) SpawnBag(loot);

            hud.Bind(this);
            EnsureEventSystem();
            if (drillViewPrefab != null)
            {
                drillView = Instantiate(drillViewPrefab, PlayerCamera.transform, false).transform;
                foreach (var renderer in drillView.GetComponentsInChildren<Renderer>(true))
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                var motion = drillView.GetComponent<MoonDrillMotion>();
                if (motion != null) motion.Bind(this);
            }
            initialized = true;
            // A saved position is kept only when surface height is found and the position lies
            // between 2 m below and 60 m above it. With the surface at y=10, y from 8 to 70 is
            // accepted; anything else falls back to the spawn point.
            Vector3 target = loaded ? State.playerPosition : SpawnPosition();
            if (!MoonSurfaceSnap.TryHeight(target, out float y) || target.y < y - 2f || target.y > y + 60f) target = SpawnPosition();
            Teleport(target, loaded ? State.playerRotation : baseStation.transform.rotation);
            // A fresh expedition starts with a full tank; a loaded one keeps its saved amount,
            // which SanitizeState has already clamped.
            if (!loaded) State.oxygen = MaxOxygen;
            // A save with an empty tank goes straight to emergency return, which drops the bag
            // contents as loot.
            if (State.oxygen <= 0f) EmergencyReturn();
            Player.SetControlEnabled(true);
            hud.BeginTutorial();
            // The first autosave comes ten seconds after start; the SaveNow call below writes the
            // sanitized state right away.
            nextAutosave = Time.unscaledTime + 10f;
            Notify(loaded
                ? "Экспедиция загружена. Tab - ресурсы, E у верстака - крафт."
                : "Главная цель - достать крип. T - следующая подсказка, F1 - пропустить обучение.", 6f);
            SaveNow();
        }

        /// <summary>
        /// Escape is handled in priority order: it closes the reset dialog first, then the
        /// inventory, and only then toggles pause. Manual and automatic saves run even while
        /// paused, because unscaled time still advances when timeScale is 0.
        /// </summary>
        private void Update()
        {
            if (!initialized) return;
            var input = ReadInput();
            if (input.escape)
            {
                if (ConfirmingReset) SetResetConfirmation(false);
                else if (InventoryOpen) SetInventory(false);
                else SetPaused(!Paused);
            }
            if (!Paused && input.inventory) SetInventory(!InventoryOpen);
            if (input.save) { SaveNow(); Notify("Экспедиция сохранена.", 3f); }
            if (Time.unscaledTime >= nextAutosave)
            {
                SaveNow();
                nextAutosave = Time.unscaledTime + 10f;
            }
            // Nothing below this point runs while paused, so oxygen, the tutorial and interaction
            // all stop.
            if (Paused) return;
            hud.TickTutorial(input.nextTutorial, input.skipTutorial);
            if (WorkbenchOpen && !NearWorkbench) SetInventory(false);
            InsideBase = baseStation.IsInside(PlayerCamera.transform.position);
            if (InsideBase)
            {
                // MoveTowards never overshoots MaxOxygen.
                State.oxygen = Mathf.MoveTowards(State.oxygen, MaxOxygen, baseRefillPerSecond * Time.deltaTime);
                // Once the tank is above 80%, both oxygen warnings may fire again.
                if (State.oxygen > MaxOxygen * .8f) warningLow = warningCritical = false;
            }
            else
            {
                // Velocity along Player.Up is projected out, so only horizontal motion counts;
                // jumping or falling does not count as running.
                Vector3 horizontal = Vector3.ProjectOnPlane(playerBody.linearVelocity, Player.Up);
                // Above 2.2 m/s horizontal speed the drain is multiplied: at 1 per second with a
                // 1.1 multiplier, running costs 1.1 oxygen seconds each second.
                float speedMultiplier = horizontal.magnitude > 2.2f ? runningOxygenMultiplier : 1f;
                float drain = oxygenUsePerSecond * speedMultiplier;
                State.oxygen = Mathf.Max(0f, State.oxygen - drain * Time.deltaTime);
                // With MaxOxygen at 300, the low warning fires below 75 and the critical warning
                // below 30.
                if (State.oxygen < MaxOxygen * .25f && !warningLow) { warningLow = true; Notify("Кислород ниже 25%. Проверь запас на обратную дорогу!", 6f); }
                if (State.oxygen < MaxOxygen * .1f && !warningCritical) { warningCritical = true; Notify("Критический запас кислорода! R - запасной баллон, H - аварийное возвращение с потерей рюкзака.", 7f); }
                // EmergencyReturn teleports the player and refills the tank, so the rest of this
                // frame is skipped.
                if (State.oxygen <= 0f) { EmergencyReturn(); return; }
            }
            if (input.oxygen) UseOxygenCell();
            if (input.rescue && !InventoryOpen) { EmergencyReturn(); return; }
            // Falling below y=-300 is handled like running out of oxygen.
            if (Player.transform.position.y < -300f) { EmergencyReturn(); return; }

            // Aiming works only with the inventory closed and the cursor locked; otherwise the
            // hint is cleared and any mining progress is dropped.
            if (!InventoryOpen && Cursor.lockState == CursorLockMode.Locked) UpdateInteraction(input);
            else { InteractionHint = ""; ResetMining(); }
        }

        /// <summary>
        /// The ray starts at the viewport centre, hits all layers and ignores trigger colliders.
        /// GetComponentInParent lets a child collider select its node.
        /// </summary>
        private void UpdateInteraction(InputFrame input)
        {
            MoonInteractable target = null;
            RaycastHit hit;
            if (Physics.Raycast(PlayerCamera.ViewportPointToRay(new Vector3(.5f, .5f, 0f)), out hit, interactionDistance, ~0, QueryTriggerInteraction.Ignore))
                target = hit.collider.GetComponentInParent<MoonInteractable>();
            // Looking away from a target, even for one frame, discards accumulated mining time.
            if (target != currentTarget) { currentTarget = target; ResetMining(); }
            if (currentTarget == null) { InteractionHint = ""; return; }

            if (currentTarget.interaction == MoonInteraction.Ore)
            {
                // Ore checks run in order: drill level, then bag room, then whether E is held.
                // Each failed check resets progress. A single E press on a blocked node only shows
                // a toast.
                int requiredDrill = MoonCatalog.RequiredDrill(currentTarget.resource);
                if (State.progress.drillLevel < requiredDrill)
                {
                    InteractionHint = MoonCatalog.Name(currentTarget.resource) + " · нужен бур " + requiredDrill;
                    if (input.interact) Notify("Этот минерал требует бур " + requiredDrill + ". Улучши инструмент на базе.", 3f);
                    ResetMining();
                    return;
                }
                if (!State.bag.CanAdd(currentTarget.resource, 1, Capacity))
                {
                    InteractionHint = "Рюкзак заполнен · вернись к хранилищу";
                    if (input.interact) Notify("Нет места. Сложи ресурсы на базе или улучши рюкзак.", 3f);
                    ResetMining();
                    return;
                }
                InteractionHint = "Удерживай E · " + MoonCatalog.Name(currentTarget.resource) + " · осталось " + currentTarget.remaining;
                if (!input.holdInteract) { ResetMining(); return; }
                IsMining = true;
                MiningPoint = hit.point;
                MiningNormal = hit.normal;
                // Progress uses scaled time and a duration that depends on drill level. With a
                // 2-second requirement at 60 fps, E must be held for 120 frames. The reset after
                // each unit means holding E yields one unit per interval.
                mineTime += Time.deltaTime;
                float required = MoonCatalog.MineSeconds(currentTarget.resource, State.progress.drillLevel);
                MiningProgress = Mathf.Clamp01(mineTime / required);
                // If TryAdd fails, mineTime is not reset, so the attempt repeats on the next frame
                // while E stays held.
                if (mineTime >= required && currentTarget.remaining > 0
                    && State.bag.TryAdd(currentTarget.resource, 1, Capacity))
                {
                    currentTarget.remaining--;
                    mineTime = 0f;
                    MiningProgress = 0f;
                    Acquired(currentTarget.resource, 1);
                    hud.TutorialEvent(MoonTutorialAction.Mined);
                    currentTarget.SetDepletedVisual();
                    if (currentTarget.remaining <= 0) { ResetMining(); return; }
                }
                return;
            }

            // Non-ore targets never mine. The hint is chosen by interaction type, and any type
            // other than Workbench or Rocket is treated as a recovery bag. The E press dispatches
            // the same way, so a Rocket target reaches TryLaunchHome.
            ResetMining();
            InteractionHint = currentTarget.interaction == MoonInteraction.Workbench
                ? "E · верстак и хранилище"
                : (currentTarget.interaction == MoonInteraction.Rocket
                    ? (ReadyToLaunch ? "E · загрузить крип и лететь на Землю" : "E · осмотреть ракету")
                    : "E · забрать потерянный рюкзак");
            if (!input.interact) return;
            if (currentTarget.interaction == MoonInteraction.RecoveryBag) Recover(currentTarget);
            else if (currentTarget.interaction == MoonInteraction.Workbench) SetWorkbench(true);
            else TryLaunchHome();
        }

        private void ResetMining() { mineTime = 0f; MiningProgress = 0f; IsMining = false; }

        /// <summary>
        /// Every Kreep gain, including Kreep recovered from a lost bag, marks progress as
        /// completed.
        /// </summary>
        private void Acquired(MoonItem item, int count)
        {
            hud.Pickup(item, count, State.bag.Count(item));
            if (item == MoonItem.Kreep) State.progress.completed = true;
        }

        /// <summary>
        /// Choosing the index that is already tracked clears tracking to -1; passing -1 always
        /// leaves it at -1. Values below -1 or above 5 are ignored.
        /// </summary>
        public void SelectResource(int itemIndex)
        {
            if (!initialized || itemIndex < -1 || itemIndex >= 6) return;
            State.trackedResource = State.trackedResource == itemIndex ? -1 : itemIndex;
            hud.TutorialEvent(MoonTutorialAction.SelectedResource);
            SaveNow();
            hud.RefreshInventory();
        }

        /// <summary>
        /// Maps a panel index to an UpgradeKind and asks the catalog for the next recipe for the
        /// current progress. It then finds that recipe's index in Recipes by reference, so the
        /// checks in Craft still apply.
        /// </summary>
        public void CraftCategory(int category)
        {
            if (!initialized || category < 0 || category >= MoonCatalog.UpgradePanelCount) return;
            var recipe = MoonCatalog.NextRecipe((UpgradeKind)category, State.progress);
            if (recipe == null) return;
            Craft(Array.IndexOf(MoonCatalog.Recipes, recipe));
        }

        /// <summary>
        /// Crafting requires both the open workbench flag and being near it. The Tab inventory
        /// shares InventoryOpen but not WorkbenchOpen, so it cannot craft.
        /// </summary>
        public void Craft(int recipeIndex)
        {
            if (!initialized || Paused || recipeIndex < 0 || recipeIndex >= MoonCatalog.Recipes.Length) return;
            if (!WorkbenchOpen || !NearWorkbench)
            {
                Notify("Открой верстак клавишей E. В Tab крафта нет.", 3f);
                return;
            }
            var recipe = MoonCatalog.Recipes[recipeIndex];
            float oldMax = MaxOxygen;
            if (MoonCatalog.TryCraft(recipe, State.progress, State.bag, State.bank, out string message))
            {
                // An oxygen capacity upgrade adds the increase to the current tank. Going from 120
                // to 180 with 100 left gives 160, never more than the new maximum.
                if (MaxOxygen > oldMax) State.oxygen = Mathf.Min(MaxOxygen, State.oxygen + MaxOxygen - oldMax);
                SaveNow();
                if (recipe.kind == UpgradeKind.OxygenCell) message += ". Баллон в хранилище: нажми «Взять баллон».";
            }
            Notify(message, 4f);
            hud.RefreshInventory();
        }

        /// <summary>
        /// Moves every item type except oxygen cells from bag to bank, with each bank slot capped
        /// at 9999. With 30 in the bag and 9990 banked, 9 move and 21 stay in the bag.
        /// </summary>
        public void Deposit()
        {
            if (!WorkbenchOpen || !NearWorkbench) { Notify("Открой верстак клавишей E.", 3f); return; }
            int moved = 0;
            for (int i = 0; i < (int)MoonItem.Count; i++)
            {
                if (i == (int)MoonItem.OxygenCell) continue;
                int amount = Mathf.Min(State.bag.amounts[i], 9999 - State.bank.amounts[i]);
                State.bag.amounts[i] -= amount;
                State.bank.amounts[i] += amount;
                moved += amount;
            }
            Notify(moved > 0 ? "Ресурсы перемещены в хранилище. Запасные баллоны оставлены в рюкзаке." : "В рюкзаке нет ресурсов для выгрузки.", 3f);
            SaveNow();
            hud.RefreshInventory();
        }

        /// <summary>
        /// The cell is added to the bag before it is removed from the bank, so a full bag leaves
        /// the bank untouched.
        /// </summary>
        public void TakeOxygenCell()
        {
            if (!WorkbenchOpen || !NearWorkbench) { Notify("Открой верстак клавишей E.", 3f); return; }
            if (State.bank.Count(MoonItem.OxygenCell) < 1) { Notify("Сначала изготовь запасной баллон.", 3f); return; }
            if (!State.bag.TryAdd(MoonItem.OxygenCell, 1, Capacity)) { Notify("Не хватает места в рюкзаке.", 3f); return; }
            State.bank.Remove(MoonItem.OxygenCell, 1);
            Acquired(MoonItem.OxygenCell, 1);
            Notify("Запасной баллон в рюкзаке. R - использовать.", 3f);
            SaveNow();
            hud.RefreshInventory();
        }

        /// <summary>
        /// Refuses inside the base, where refill is automatic, and when the tank is within 1 second
        /// of full. Otherwise it spends one cell for up to 60 seconds, capped at MaxOxygen.
        /// </summary>
        public void UseOxygenCell()
        {
            if (Paused) return;
            if (State.bag.Count(MoonItem.OxygenCell) < 1) { Notify("В рюкзаке нет запасного баллона.", 3f); return; }
            if (InsideBase || State.oxygen >= MaxOxygen - 1f) { Notify("Кислород уже пополняется или баллоны полны.", 3f); return; }
            State.bag.Remove(MoonItem.OxygenCell, 1);
            State.oxygen = Mathf.Min(MaxOxygen, State.oxygen + 60f);
            Notify("Использован запасной баллон: до +60 секунд кислорода.", 3f);
            SaveNow();
            hud.RefreshInventory();
        }

        /// <summary>
        /// Always clears WorkbenchOpen, even when opening, so Tab can never leave crafting enabled.
        /// Player control stays off while the inventory is open.
        /// </summary>
        public void SetInventory(bool open)
        {
            if (Paused || !initialized) return;
            InventoryOpen = open;
            WorkbenchOpen = false;
            ResetMining();
            hud.ShowWorkbench(false);
            hud.ShowInventory(open);
            Player.SetControlEnabled(!open);
            if (open) { hud.TutorialEvent(MoonTutorialAction.OpenedInventory); hud.RefreshInventory(); }
        }

        /// <summary>
        /// Sets InventoryOpen as well, so Escape, pause and interaction gating in Update treat the
        /// workbench like the inventory.
        /// </summary>
        public void SetWorkbench(bool open)
        {
            if (Paused || !initialized) return;
            if (open && !NearWorkbench) { Notify("Подойди к верстаку.", 3f); return; }
            InventoryOpen = open;
            WorkbenchOpen = open;
            ResetMining();
            hud.ShowInventory(false);
            hud.ShowWorkbench(open);
            Player.SetControlEnabled(!open);
            if (open) { hud.TutorialEvent(MoonTutorialAction.OpenedWorkbench); hud.RefreshInventory(); }
        }

        /// <summary>
        /// Clears both panel flags on every call. timeScale 0 stops scaled time, which stops oxygen
        /// drain and mining; entering pause also saves.
        /// </summary>
        public void SetPaused(bool paused)
        {
            if (!initialized) return;
            InventoryOpen = WorkbenchOpen = false;
            if (!paused) { hud.ShowInventory(false); hud.ShowWorkbench(false); }
            ConfirmingReset = false;
            Paused = paused;
            Time.timeScale = paused ? 0f : 1f;
            hud.ShowPause(paused);
            hud.ShowReset(false);
            Player.SetControlEnabled(!paused);
            ResetMining();
            if (paused) SaveNow();
        }

        /// <summary>
        /// Only shows or hides the dialog; NewExpedition refuses to act unless this flag is set.
        /// </summary>
        public void SetResetConfirmation(bool open)
        {
            ConfirmingReset = open;
            hud.ShowReset(open);
        }

        /// <summary>
        /// Destroys the lost bags, creates a fresh state with level-0 oxygen and resets the ore
        /// nodes. SetPaused(false) also clears ConfirmingReset. The player is then moved to spawn
        /// and the save is overwritten, so SaveNow keeps the previous file as .bak.
        /// </summary>
        public void NewExpedition()
        {
            if (!ConfirmingReset) return;
            foreach (var old in bags) if (old != null) Destroy(old.gameObject);
            bags.Clear();
            State = new MoonSave();
            State.oxygen = MoonCatalog.OxygenSeconds[0];
            foreach (var ore in ores) { ore.ResetNode(); ore.SetDepletedVisual(); }
            warningLow = warningCritical = false;
            SetPaused(false);
            Teleport(SpawnPosition(), baseStation.transform.rotation);
            hud.ClearPickupFeed();
            hud.BeginTutorial();
            SaveNow();
            Notify("Начата новая экспедиция. Сохранение этой экспедиции заменено.", 5f);
        }

        public void SaveAndExit()
        {
            SaveNow();
            Application.Quit();
        }

        /// <summary>
        /// A non-empty bag is dropped as a loot entry 0.1 m above the surface where the player
        /// stood; its ID is a GUID in 32-digit form without hyphens. The bag is then replaced with
        /// an empty one, while progress and the bank are kept.
        /// </summary>
        public void EmergencyReturn()
        {
            if (!initialized) return;
            if (!State.bag.IsEmpty)
            {
                Vector3 point = Player.transform.position;
                if (MoonSurfaceSnap.TryHeight(point, out float height)) point.y = height + .1f;
                var loot = new MoonLootState { id = Guid.NewGuid().ToString("N"), position = point, inventory = State.bag.Copy() };
                State.loot.Add(loot);
                SpawnBag(loot);
                State.bag = new MoonInventory();
            }
            if (Paused) SetPaused(false);
            if (InventoryOpen) SetInventory(false);
            ResetMining();
            Teleport(SpawnPosition(), baseStation.transform.rotation);
            State.oxygen = MaxOxygen;
            warningLow = warningCritical = false;
            Player.SetControlEnabled(true);
            SaveNow();
            Notify("Аварийное возвращение на базу. Снаряжение сохранено, содержимое рюкзака осталось на месте эвакуации. Маркер поможет его забрать.", 10f);
        }

        /// <summary>
        /// Bags are parented under this object and take the loot ID as their persistentId; bag.loot
        /// shares the same entry that State.loot holds.
        /// </summary>
        private void SpawnBag(MoonLootState loot)
        {
            if (recoveryBagPrefab == null) return;
            var bag = Instantiate(recoveryBagPrefab, loot.position, Quaternion.identity, transform).GetComponent<MoonInteractable>();
            bag.loot = loot;
            bag.persistentId = loot.id;
            bags.Add(bag);
        }

        /// <summary>
        /// Each item type is limited by the remaining weight and by the 9999 cap per slot. The
        /// +.001 absorbs float rounding: with capacity 20, weight 17.5 and item weight 1,
        /// floor(2.501) gives 2.
        /// </summary>
        private void Recover(MoonInteractable target)
        {
            MoonInventory cargo = target.loot.inventory;
            int moved = 0;
            for (int i = 0; i < (int)MoonItem.Count; i++)
            {
                var item = (MoonItem)i;
                int byWeight = Mathf.FloorToInt(Mathf.Max(0f, Capacity - State.bag.Weight + .001f) / MoonCatalog.Weight(item));
                int amount = Mathf.Min(cargo.Count(item), Mathf.Min(byWeight, 9999 - State.bag.Count(item)));
                if (amount <= 0) continue;
                if (State.bag.TryAdd(item, amount, Capacity))
                {
                    // Items are removed from the shared loot inventory, so a partly emptied bag
                    // keeps its remainder in State.loot and it is saved.
                    cargo.Remove(item, amount);
                    moved += amount;
                    Acquired(item, amount);
                }
            }
            // The bag object and its loot entry go away only when nothing is left; clearing
            // currentTarget drops the destroyed object.
            if (cargo.IsEmpty)
            {
                State.loot.Remove(target.loot);
                bags.Remove(target);
                Destroy(target.gameObject);
                currentTarget = null;
            }
            Notify(moved > 0 ? "Подобрано из потерянного рюкзака: " + moved : "Рюкзак заполнен. Остаток груза не потерян.", 3f);
            SaveNow();
        }

        /// <summary>
        /// Falls back to half a metre above the station origin when the station has no spawn point.
        /// </summary>
        private Vector3 SpawnPosition()
        {
            return baseStation.spawnPoint != null ? baseStation.spawnPoint.position : baseStation.transform.position + Vector3.up * .5f;
        }

        /// <summary>
        /// Zeroing both velocities stops carried momentum. Rigidbody and transform are both set,
        /// and Physics.SyncTransforms pushes the new transform into the physics scene at once. The
        /// controller is disabled during the move and then enabled again.
        /// </summary>
        private void Teleport(Vector3 p, Quaternion rotation)
        {
            Player.enabled = false;
            playerBody.linearVelocity = Vector3.zero;
            playerBody.angularVelocity = Vector3.zero;
            playerBody.position = p;
            playerBody.rotation = rotation;
            Player.transform.SetPositionAndRotation(p, rotation);
            Physics.SyncTransforms();
            Player.enabled = true;
        }
        /// <summary>
        /// Builds the HUD line with the base first, then the nearest non-empty node of the tracked
        /// resource, then the nearest lost bag on its own line. Nearest is chosen by 3D distance,
        /// while Direction prints horizontal distance.
        /// </summary>
        public string Navigation()
        {
            string text = Direction(baseStation.transform.position, "БАЗА");
            int tracked = State.trackedResource;
            if (tracked >= 0 && tracked < 6)
            {
                var wanted = (MoonItem)tracked;
                MoonInteractable best = null;
                float bestDistance = float.MaxValue;
                foreach (var ore in ores)
                {
                    if (ore.remaining <= 0 || ore.resource != wanted) continue;
                    float d = Vector3.Distance(ore.transform.position, Player.transform.position);
                    if (d < bestDistance) { bestDistance = d; best = ore; }
                }
                if (best != null)
                {
                    text += "   |   " + Direction(best.transform.position, MoonCatalog.Name(wanted).ToUpperInvariant());
                    int drill = MoonCatalog.RequiredDrill(wanted);
                    if (State.progress.drillLevel < drill) text += " · нужен бур " + MoonCatalog.Roman(drill);
                }
                else text += "   |   " + MoonCatalog.Name(wanted) + ": доступных залежей не осталось";
            }
            else text += "   |   Материал не выбран · выбор в Tab";

            MoonInteractable bag = null;
            float bagDistance = float.MaxValue;
            foreach (var candidate in bags)
            {
                if (candidate == null) continue;
                float d = Vector3.Distance(candidate.transform.position, Player.transform.position);
                if (d < bagDistance) { bagDistance = d; bag = candidate; }
            }
            if (bag != null) text += "\n" + Direction(bag.transform.position, "ПОТЕРЯННЫЙ РЮКЗАК");
            return text;
        }

        /// <summary>
        /// Uses the signed angle around world up between the camera's flattened forward and the
        /// target. Within 25 degrees is ahead, beyond 140 is behind, and otherwise a negative angle
        /// is left: -60 reads as left. Distance is rounded to whole metres.
        /// </summary>
        private string Direction(Vector3 point, string label)
        {
            Vector3 flat = point - Player.transform.position;
            flat.y = 0f;
            Vector3 forward = PlayerCamera.transform.forward;
            forward.y = 0f;
            float angle = Vector3.SignedAngle(forward, flat, Vector3.up);
            string side = Mathf.Abs(angle) < 25f ? "впереди" : Mathf.Abs(angle) > 140f ? "сзади" : (angle < 0f ? "слева" : "справа");
            return label + " " + flat.magnitude.ToString("0") + " м · " + side;
        }

        /// <summary>
        /// Identical text within 0.75 unscaled seconds is dropped, so per-frame callers such as the
        /// save-failure path do not flood the HUD. Different text always passes.
        /// </summary>
        public void Notify(string text, float duration = 3f)
        {
            if (text == lastMessage && Time.unscaledTime - lastNotify < .75f) return;
            lastMessage = text;
            lastNotify = Time.unscaledTime;
            if (hud != null) hud.Toast(text, duration);
        }

        /// <summary>
        /// UpgradeVersion runs first, then each field is repaired. The oxygen clamp comes after
        /// progress.Sanitize because MaxOxygen reads progress levels. Tutorial step 6 means done. A
        /// rotation is reset when it has NaN parts or a squared length below .5; a zero quaternion,
        /// for example, has length 0.
        /// </summary>
        private void SanitizeState()
        {
            State.UpgradeVersion();
            if (State.trackedResource < -1 || State.trackedResource >= 6) State.trackedResource = -1;
            State.tutorialStep = Mathf.Clamp(State.tutorialStep, 0, 6);
            if (State.tutorialStep == 6) State.tutorialDone = true;
            if (State.progress == null) State.progress = new MoonProgress();
            State.progress.Sanitize();
            if (State.bag == null) State.bag = new MoonInventory();
            if (State.bank == null) State.bank = new MoonInventory();
            State.bag.Sanitize();
            State.bank.Sanitize();
            if (State.nodes == null) State.nodes = new List<MoonNodeState>();
            if (State.loot == null) State.loot = new List<MoonLootState>();
            State.nodes.RemoveAll(x => x == null || string.IsNullOrEmpty(x.id));
            State.loot.RemoveAll(x => x == null || string.IsNullOrEmpty(x.id) || !Finite(x.position));
            foreach (var loot in State.loot)
            {
                if (loot.inventory == null) loot.inventory = new MoonInventory();
                loot.inventory.Sanitize();
            }
            if (float.IsNaN(State.oxygen) || float.IsInfinity(State.oxygen)) State.oxygen = 0f;
            State.oxygen = Mathf.Clamp(State.oxygen, 0f, MaxOxygen);
            var q = State.playerRotation;
            if (!Finite(State.playerPosition)) State.playerPosition = SpawnPosition();
            if (float.IsNaN(q.x) || float.IsNaN(q.y) || float.IsNaN(q.z) || float.IsNaN(q.w) || q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w < .5f)
                State.playerRotation = Quaternion.identity;
        }

        /// <summary>
        /// True only when no component is NaN or infinite.
        /// </summary>
        private static bool Finite(Vector3 p)
        {
            return !float.IsNaN(p.x) && !float.IsNaN(p.y) && !float.IsNaN(p.z) && !float.IsInfinity(p.x) && !float.IsInfinity(p.y) && !float.IsInfinity(p.z);
        }

        /// <summary>
        /// Tries the main file, then the .bak. A file counts only if it parses to a non-null save
        /// and UpgradeVersion returns true; a read or parse exception is logged and the next file
        /// is tried.
        /// </summary>
        private bool TryLoad(out MoonSave result)
        {
            foreach (var path in new[] { SavePath, SavePath + ".bak" })
            {
                if (!File.Exists(path)) continue;
                try
                {
                    result = JsonUtility.FromJson<MoonSave>(File.ReadAllText(path));
                    if (result != null && result.UpgradeVersion()) return true;
                }
                catch (Exception e) { Debug.LogWarning("Moon Gameplay: save could not be read: " + e.Message); }
            }
            result = null;
            return false;
        }

        /// <summary>
        /// Takes a snapshot of the player pose and ore amounts, then writes a .tmp file.
        /// File.Replace swaps it in and keeps the old save as .bak, while the very first save just
        /// moves the temp file. Failures are logged and shown.
        /// </summary>
        public void SaveNow()
        {
            if (!initialized || State == null || Player == null) return;
            State.playerPosition = Player.transform.position;
            State.playerRotation = playerBody.rotation;
            State.nodes.Clear();
            foreach (var ore in ores) State.nodes.Add(new MoonNodeState { id = ore.persistentId, remaining = ore.remaining });
            try
            {
                Directory.CreateDirectory(Application.persistentDataPath);
                string temp = SavePath + ".tmp";
                File.WriteAllText(temp, JsonUtility.ToJson(State, true));
                if (File.Exists(SavePath)) File.Replace(temp, SavePath, SavePath + ".bak");
                else File.Move(temp, SavePath);
            }
            catch (Exception e)
            {
                Debug.LogWarning("Moon Gameplay: save failed: " + e.Message);
                Notify("Не удалось записать сохранение. Проверь доступ к папке игры.", 5f);
            }
        }

        /// <summary>
        /// Saves when the application is paused or quits.
        /// </summary>
        private void OnApplicationPause(bool pause) { if (pause) SaveNow(); }
        private void OnApplicationQuit() { SaveNow(); }

        // ================= Финал: ракета отправляет на Землю =================
        public int KreepCollected => State != null ? State.bag.Count(MoonItem.Kreep) + State.bank.Count(MoonItem.Kreep) : 0;
        /// <summary>
        /// Used only for the rocket hint; TryLaunchHome checks the scene and Kreep count again
        /// before launching.
        /// </summary>
        public bool ReadyToLaunch => !string.IsNullOrEmpty(outroSceneName) && KreepCollected >= kreepToWin;

        /// <summary>
        /// Checks run in order: launch already started, scene name set, enough Kreep in bag plus
        /// bank, scene loadable. The latch is set before the fade, so further presses are ignored.
        /// timeScale is reset to 1 before handing off to MoonSceneFader.
        /// </summary>
        private void TryLaunchHome()
        {
            if (launchingHome) return;
            if (string.IsNullOrEmpty(outroSceneName)) { Notify("Ракета у места посадки. Главная цель - достать крип.", 5f); return; }
            int kreep = KreepCollected;
            if (kreep < kreepToWin)
            { Notify("Ракета ждёт груз: крип " + kreep + "/" + kreepToWin + ". Добудь крип и возвращайся.", 5f); return; }
            if (!Application.CanStreamedLevelBeLoaded(outroSceneName))
            { Notify("Сцена «" + outroSceneName + "» не добавлена в Build Profiles.", 5f); return; }
            launchingHome = true;
            State.progress.completed = true;
            SaveNow();
            if (Player != null) Player.SetControlEnabled(false);
            Time.timeScale = 1f;
            MoonSceneFader.FadeAndLoad(outroSceneName, outroFadeTime);
        }

        /// <summary>
        /// Editor test path: it skips the Kreep requirement and neither marks the expedition
        /// completed nor saves.
        /// </summary>
        [ContextMenu("▶ Запустить финальную катсцену (тест)")]
        public void DebugLaunchOutro()
        {
            if (!Application.isPlaying) { Debug.Log("MoonGame: нажми кнопку в инспекторе - она сама откроет сцену финала и включит Play.", this); return; }
            if (launchingHome) return;
            if (string.IsNullOrEmpty(outroSceneName) || !Application.CanStreamedLevelBeLoaded(outroSceneName))
            { Debug.LogWarning("MoonGame: сцена «" + outroSceneName + "» не добавлена в Build Profiles.", this); return; }
            launchingHome = true;
            if (Player != null) Player.SetControlEnabled(false);
            Time.timeScale = 1f;
            MoonSceneFader.FadeAndLoad(outroSceneName, outroFadeTime);
        }

        /// <summary>
        /// Time.timeScale is global, so destroying this object while paused would otherwise leave
        /// the game frozen.
        /// </summary>
        private void OnDestroy() { if (Paused) Time.timeScale = 1f; }

        /// <summary>
        /// Reuses the current or first EventSystem, or creates one. The legacy
        /// StandaloneInputModule is disabled before Destroy, because Destroy takes effect only at
        /// the end of the frame. An InputSystemUIInputModule is then added if it is missing.
        /// </summary>
        private static void EnsureEventSystem()
        {
            var system = EventSystem.current != null ? EventSystem.current : FindFirstObjectByType<EventSystem>();
            if (system == null) system = new GameObject("Moon UI EventSystem").AddComponent<EventSystem>();
            var oldModule = system.GetComponent<StandaloneInputModule>();
            if (oldModule != null) { oldModule.enabled = false; Destroy(oldModule); }
            if (system.GetComponent<InputSystemUIInputModule>() == null) system.gameObject.AddComponent<InputSystemUIInputModule>();
        }

        /// <summary>
        /// A snapshot of one frame's keys, read once per Update and passed to UpdateInteraction.
        /// </summary>
        private struct InputFrame
        {
            public bool interact, holdInteract, inventory, escape, oxygen, save, rescue, nextTutorial, skipTutorial;
        }

        private static InputFrame ReadInput()
        {
            var result = new InputFrame();
            Keyboard k = Keyboard.current;
            if (k == null) return result;
            result.interact = k.eKey.wasPressedThisFrame;
            result.holdInteract = k.eKey.isPressed;
            result.inventory = k.tabKey.wasPressedThisFrame || k.iKey.wasPressedThisFrame;
            result.escape = k.escapeKey.wasPressedThisFrame;
            result.oxygen = k.rKey.wasPressedThisFrame;
            result.save = k.f5Key.wasPressedThisFrame;
            result.rescue = k.hKey.wasPressedThisFrame;
            result.nextTutorial = k.tKey.wasPressedThisFrame;
            result.skipTutorial = k.f1Key.wasPressedThisFrame;
            return result;
        }
    }
}
