/*
 * Drives the mission's on-screen UI from the MoonGame it is bound to. Awake sets up the pause fade
 * and, if a source font is assigned, a runtime font that every child text uses. Bind must run
 * before anything shows: it wires every button to a game call, and until then LateUpdate and
 * RefreshInventory return at once. Each frame LateUpdate updates the oxygen and mining bars and
 * the toast timer. Text is rebuilt only every 0.2 s, and the inventory only while it is open.
 * Pickups and tutorial calls pass through to optional child components.
 */
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace MissionMoon.Gameplay
{
    /// <summary>
    /// Negative execution order runs this before default-order scripts and before MoonPickupFeed at
    /// -50.
    /// </summary>
    [DefaultExecutionOrder(-60)]
    public sealed class MoonHUD : MonoBehaviour
    {
        public Font sourceFont;
        public TMP_Text oxygenText, statusText, goalText, navigationText, interactionText, toastText;
        public TMP_Text bagText, storageText, equipmentText, inventoryStatusText, workbenchStatusText;
        public Image oxygenFill, miningFill;
        public GameObject inventoryPanel, workbenchPanel, pausePanel, resetPanel, toastPanel;
        public Button closeInventoryButton, closeWorkbenchButton, depositButton, takeCellButton;
        public Button inventoryUseCellButton, workbenchUseCellButton, clearTrackingButton;
        public Button resumeButton, saveButton, exitButton, newGameButton, confirmResetButton, cancelResetButton;
        public Button[] recipeButtons, trackButtons;
        public TMP_Text[] recipeLabels, trackLabels, inventoryItemLabels;
        public MoonPickupFeed pickupFeed;
        public MoonTutorial tutorial;
        MoonGame game;
        MoonPauseHUDFade pauseFade;
        TMP_FontAsset dynamicFont;
        float toastUntil, nextRefresh;

        void Awake()
        {
            pauseFade = GetComponent<MoonPauseHUDFade>();
            if (pauseFade == null) pauseFade = gameObject.AddComponent<MoonPauseHUDFade>();
            pauseFade.Initialize(this);
            if (sourceFont == null) return;
            // A dynamic atlas: 48-point sampling, 5 px padding, SDFAA, 1024×1024 pages, with extra
            // pages allowed once one fills.
            dynamicFont = TMP_FontAsset.CreateFontAsset(sourceFont, 48, 5, GlyphRenderMode.SDFAA, 1024, 1024, AtlasPopulationMode.Dynamic, true);
            dynamicFont.name = "Moon HUD Cyrillic";
            // Pre-adds the Cyrillic, Latin, digit and symbol glyphs the HUD strings use, so they
            // are already in the atlas before the first text draws.
            dynamicFont.TryAddCharacters("АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯабвгдеёжзийклмнопрстуфхцчшщъыьэюя0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz ·-→/:%+.,!?()I₂");
            // The true argument includes inactive children, so hidden panels get the font too.
            // With no source font the texts keep their assigned fonts.
            foreach (var text in GetComponentsInChildren<TMP_Text>(true)) text.font = dynamicFont;
        }

        public void Bind(MoonGame owner)
        {
            game = owner;
            if (pickupFeed != null) pickupFeed.Bind(owner);
            // Hides all four modal panels so the HUD starts with none of them open.
            ShowInventory(false); ShowWorkbench(false); ShowPause(false); ShowReset(false);
            goalText.text = "<size=16>ЦЕЛЬ ЭКСПЕДИЦИИ</size>\nДОСТАТЬ КРИП";
            closeInventoryButton.onClick.AddListener(() => game.SetInventory(false));
            closeWorkbenchButton.onClick.AddListener(() => game.SetInventory(false));
            depositButton.onClick.AddListener(game.Deposit);
            takeCellButton.onClick.AddListener(game.TakeOxygenCell);
            inventoryUseCellButton.onClick.AddListener(game.UseOxygenCell);
            workbenchUseCellButton.onClick.AddListener(game.UseOxygenCell);
            clearTrackingButton.onClick.AddListener(() => game.SelectResource(-1));
            resumeButton.onClick.AddListener(() => game.SetPaused(false));
            saveButton.onClick.AddListener(() => { game.SaveNow(); game.Notify("Экспедиция сохранена.", 3f); });
            exitButton.onClick.AddListener(game.SaveAndExit);
            newGameButton.onClick.AddListener(() => game.SetResetConfirmation(true));
            confirmResetButton.onClick.AddListener(game.NewExpedition);
            cancelResetButton.onClick.AddListener(() => game.SetResetConfirmation(false));
            // Copying i into a local gives each closure its own index. Capturing the loop variable
            // would make every button use the final value.
            for (int i = 0; i < recipeButtons.Length; i++) { int category = i; recipeButtons[i].onClick.AddListener(() => game.CraftCategory(category)); }
            // Track button i selects resource i. The clear button passes -1, which
            // RefreshInventory reads as nothing tracked.
            for (int i = 0; i < trackButtons.Length; i++) { int item = i; trackButtons[i].onClick.AddListener(() => game.SelectResource(item)); }
            RefreshInventory();
        }

        public void BeginTutorial() { if (tutorial != null) tutorial.Bind(game); }
        public void TickTutorial(bool next, bool skip) { if (tutorial != null) tutorial.Tick(next, skip); }
        public void TutorialEvent(MoonTutorialAction action) { if (tutorial != null) tutorial.Record(action); }
        public void Pickup(MoonItem item, int count, int bagTotal) { if (pickupFeed != null) pickupFeed.Show(item, count, bagTotal); }
        public void ClearPickupFeed() { if (pickupFeed != null) pickupFeed.Clear(); }

        void LateUpdate()
        {
            if (game == null || game.State == null) return;
            // A ratio of current to maximum oxygen. The bar turns red once this falls to 25% or
            // less.
            float oxygen = game.State.oxygen / game.MaxOxygen;
            oxygenFill.fillAmount = Mathf.Clamp01(oxygen);
            oxygenFill.color = oxygen > .25f ? new Color(.55f, 1, .6f) : new Color(1, .36f, .24f);
            // While paused, the mining bar, its container and the hint keep their last values. The
            // grandparent object is the container that holds the whole mining bar.
            if (!game.Paused) { miningFill.fillAmount = game.MiningProgress; miningFill.transform.parent.parent.gameObject.SetActive(game.IsMining); interactionText.text = game.InteractionHint; }
            // Pushing the deadline forward by each paused frame freezes the toast's remaining time
            // until play resumes. It is skipped while no toast has been set.
            if (game.Paused && toastUntil > 0f) toastUntil += Time.unscaledDeltaTime;
            if (toastPanel != null) toastPanel.SetActive(Time.unscaledTime < toastUntil);
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + .2f;
            // Rounds up and floors at 0, so 125.3 s of oxygen shows as 02:06 and negative oxygen
            // shows as 00:00.
            int shown = Mathf.Max(0, Mathf.CeilToInt(game.State.oxygen));
            oxygenText.text = "O<sub>2</sub> " + (shown/60).ToString("00") + ":" + (shown%60).ToString("00") + " / " + Mathf.RoundToInt(game.MaxOxygen) + " с";
            statusText.text = (game.InsideBase ? "БАЗА · пополнение кислорода" : "ВАКУУМ · следи за обратным путём") + "\nРюкзак " + game.State.bag.Weight.ToString("0.0") + " / " + game.Capacity.ToString("0") + " кг   ·   Бур " + MoonCatalog.Roman(game.State.progress.drillLevel);
            navigationText.text = game.Navigation();
            // A closed inventory is not rebuilt here. Bind and external calls refresh it
            // otherwise.
            if (game.InventoryOpen) RefreshInventory();
        }

        public void RefreshInventory()
        {
            if (game == null || game.State == null) return;
            var save = game.State;
            var bag = new StringBuilder();
            var bank = new StringBuilder();
            // Walks every MoonItem value up to the Count sentinel. Labels beyond the array length
            // are skipped, but both text lists still get every item.
            for (int i = 0; i < (int)MoonItem.Count; i++)
            {
                var item = (MoonItem)i;
                string label = MoonCatalog.Name(item);
                if (i < inventoryItemLabels.Length) inventoryItemLabels[i].text = label + "  ·  " + save.bag.Count(item);
                bag.Append(label).Append("  ·  ").Append(save.bag.Count(item)).Append('\n');
                bank.Append(label).Append("  ·  ").Append(save.bank.Count(item)).Append('\n');
            }
            // A track label reads as tracked only when its index equals trackedResource.
            for (int i = 0; i < trackLabels.Length; i++) trackLabels[i].text = save.trackedResource == i ? "Отслеживается · снять" : "Отслеживать";
            clearTrackingButton.interactable = save.trackedResource >= 0;
            string trackedName = save.trackedResource >= 0 ? MoonCatalog.Name((MoonItem)save.trackedResource) : "не выбран";
            inventoryStatusText.text = "Масса: " + save.bag.Weight.ToString("0.0") + " / " + game.Capacity.ToString("0") + " кг    ·    Отслеживание: " + trackedName + "\nВ скобках уведомлений - количество в твоём рюкзаке, без хранилища базы.";
            bagText.text = bag.ToString();
            storageText.text = bank.ToString();
            equipmentText.text = "БАЛЛОНЫ " + MoonCatalog.Roman(save.progress.oxygenLevel) + " · " + Mathf.RoundToInt(game.MaxOxygen) + " с\nБУР " + MoonCatalog.Roman(save.progress.drillLevel) + "    |    РЮКЗАК " + game.Capacity.ToString("0") + " кг";
            // Crafting, depositing and taking cells all need the workbench panel open and the
            // player near it.
            bool atWorkbench = game.WorkbenchOpen && game.NearWorkbench;
            workbenchStatusText.text = atWorkbench ? "Крафт использует ресурсы рюкзака и хранилища. Выбирай улучшения в любом доступном порядке." : "Подойди к верстаку и открой его клавишей E.";
            depositButton.interactable = atWorkbench;
            // Taking a cell also needs one in the bank and room in the bag within the current
            // capacity.
            takeCellButton.interactable = atWorkbench && save.bank.Count(MoonItem.OxygenCell) > 0 && save.bag.CanAdd(MoonItem.OxygenCell, 1, game.Capacity);
            // A cell can be used only outside the base, with one in the bag and oxygen at least 1
            // s below maximum.
            bool canUseCell = !game.InsideBase && save.bag.Count(MoonItem.OxygenCell) > 0 && save.oxygen < game.MaxOxygen - 1f;
            inventoryUseCellButton.interactable = canUseCell;
            workbenchUseCellButton.interactable = canUseCell;
            // Bounded by both the button array and the catalog's panel count, so neither side can
            // be indexed past its end.
            for (int i = 0; i < recipeButtons.Length && i < MoonCatalog.UpgradePanelCount; i++)
            {
                var category = (UpgradeKind)i;
                var recipe = MoonCatalog.NextRecipe(category, save.progress);
                // With no next recipe, the category is at its top level: the button is disabled
                // and shows the current level.
                if (recipe == null) { recipeButtons[i].interactable = false; recipeLabels[i].text = MoonCatalog.CategoryName(category) + " " + MoonCatalog.Roman(MoonCatalog.CurrentLevel(category, save.progress)) + " · МАКСИМУМ\n<size=18>Последний уровень уже установлен</size>"; continue; }
                string reason; bool valid = MoonCatalog.CanCraft(recipe, save.progress, save.bag, save.bank, out reason);
                recipeButtons[i].interactable = atWorkbench && valid;
                var sb = new StringBuilder(recipe.title); sb.Append("\n<size=18>");
                // Each cost shows bag plus bank against the amount required, e.g. 3 in bag and 4
                // in bank for a cost of 5 reads 7/5.
                for (int c = 0; c < recipe.costs.Length; c++) { if (c > 0) sb.Append("   "); var cost = recipe.costs[c]; sb.Append(MoonCatalog.Name(cost.item)).Append(' ').Append(save.bag.Count(cost.item)+save.bank.Count(cost.item)).Append('/').Append(cost.amount); }
                // A valid recipe shows its action text, which differs for the oxygen-cell
                // category. Otherwise it shows the reason CanCraft gave.
                sb.Append("\n").Append(valid ? category == UpgradeKind.OxygenCell ? "Создать в хранилище" : "Улучшить снаряжение" : reason).Append("</size>");
                recipeLabels[i].text = sb.ToString();
            }
        }

        public void ShowInventory(bool show) { inventoryPanel.SetActive(show); }
        public void ShowWorkbench(bool show) { workbenchPanel.SetActive(show); }
        public void ShowPause(bool show) { pausePanel.SetActive(show); if (pauseFade != null) pauseFade.SetPaused(show); }
        public void ShowReset(bool show) { resetPanel.SetActive(show); }
        /// <summary>
        /// Uses unscaled time so the toast keeps counting down whatever the time scale is.
        /// </summary>
        public void Toast(string text, float duration) { toastText.text = text; toastUntil = Time.unscaledTime + duration; toastPanel.SetActive(true); }

        void OnDestroy()
        {
            if (dynamicFont == null) return;
            // The font was made at runtime, so this component owns its atlas textures and material
            // and destroys them with it.
            if (dynamicFont.atlasTextures != null) foreach (var texture in dynamicFont.atlasTextures) if (texture != null) Destroy(texture);
            if (dynamicFont.material != null) Destroy(dynamicFont.material);
            Destroy(dynamicFont);
        }
    }
}
