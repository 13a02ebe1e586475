/*
 * Shows a six-page introduction panel whose progress is held in the shared game state and saved on
 * each change. The owner calls Bind first, then Tick each frame with the next and skip input, and
 * Record when gameplay events happen. Pages 0 and 4 advance on their own, from movement or elapsed
 * time, while pages 1 to 3 advance on recorded actions. LateUpdate redraws the panel every frame
 * and hides it while the inventory is open or the tutorial is done.
 */
using TMPro;
using UnityEngine;

namespace MissionMoon.Gameplay
{
    public enum MoonTutorialAction
    {
        Mined,
        OpenedInventory,
        SelectedResource,
        OpenedWorkbench
    }

    /// <summary>
    /// A short, dismissible introduction. There is no mandatory chain of
    /// quests or required cargo.
    /// </summary>
    public sealed class MoonTutorial : MonoBehaviour
    {
        static readonly string[] Pages =
        {
            "WASD - движение, мышь - обзор, Space - прыжок. На Луне гравитация слабее. Пройдись немного, чтобы привыкнуть.",
            "Наведи прицел на залежь и удерживай E. Ресурс попадёт в рюкзак. Справа появится +количество и общий запас этого ресурса у тебя.",
            "Tab открывает только ресурсы. Нажми «Отслеживать» рядом с нужным материалом: выбор всегда за тобой. «Снять метку» отключает поиск.",
            "Верстак на базе открывается клавишей E. Только там есть хранилище и крафт. У каждого вида снаряжения одна карточка - её уровень и стоимость обновляются.",
            "Снаружи расходуется кислород, даже в инвентаре; внутри базы он пополняется. R - запасной баллон. Следи за запасом на возвращение: в тумане видно примерно на 20 метров.",
            "Главная цель - достать крип. Его добыча требует бура III. Каким путём развиваться и что искать - решаешь сам. Цепочки заданий и обязательной сдачи ресурсов нет."
        };

        public GameObject panel;
        public TMP_Text titleText;
        public TMP_Text bodyText;
        public TMP_Text hintText;

        MoonGame game;
        Vector3 startingPosition;
        float visibleSeconds;
        bool sawInventory;

        public void Bind(MoonGame owner)
        {
            game = owner;
            // The start point lets step 0 detect when the player has moved more than 3 units.
            startingPosition = game.Player.transform.position;
            visibleSeconds = 0f;
            sawInventory = false;
            Refresh();
        }

        public void Tick(bool next, bool skip)
        {
            // A pause blocks even the skip key.
            if (game == null || game.State == null || game.Paused)
                return;

            if (skip)
            {
                Finish();
                return;
            }
            // While the inventory is open the panel is hidden, so neither manual paging nor the
            // timers advance.
            if (game.State.tutorialDone || game.InventoryOpen)
                return;

            if (next)
            {
                Next();
                return;
            }

            visibleSeconds += Time.deltaTime;

            // Step 0 ends once the player is more than 3 units from the start. Step 4 ends after
            // 12 seconds on screen, a count that each Next resets.
            if (game.State.tutorialStep == 0 &&
                Vector3.Distance(startingPosition, game.Player.transform.position) > 3f)
                Next();
            else if (game.State.tutorialStep == 4 && visibleSeconds >= 12f)
                Next();
        }

        public void Record(MoonTutorialAction action)
        {
            if (game == null || game.State.tutorialDone)
                return;
            // Step 2 needs the inventory opened and then a resource selected. A selection made
            // without first opening the inventory on this step does nothing.
            int step = game.State.tutorialStep;
            if (step == 1 && action == MoonTutorialAction.Mined)
                Next();
            else if (step == 2)
            {
                if (action == MoonTutorialAction.OpenedInventory)
                    sawInventory = true;
                if (action == MoonTutorialAction.SelectedResource && sawInventory)
                    Next();
            }
            else if (step == 3 && action == MoonTutorialAction.OpenedWorkbench)
                Next();
        }

        void Next()
        {
            if (game.State.tutorialDone)
                return;
            game.State.tutorialStep++;
            visibleSeconds = 0f;
            sawInventory = false;
            // Leaving the last page (index 5) raises the step to 6, equal to Pages.Length, which
            // marks the tutorial done.
            if (game.State.tutorialStep >= Pages.Length)
                game.State.tutorialDone = true;
            Refresh();
            game.SaveNow();
        }

        void Finish()
        {
            if (game == null || game.State.tutorialDone)
                return;
            game.State.tutorialDone = true;
            // Setting the step to Pages.Length keeps a skipped tutorial in the same state as one
            // finished through Next.
            game.State.tutorialStep = Pages.Length;
            Refresh();
            game.SaveNow();
        }

        void LateUpdate()
        {
            Refresh();
        }

        void Refresh()
        {
            if (game == null || game.State == null || panel == null)
                return;
            // While paused, the panel keeps its current visibility and text.
            if (game.Paused)
                return;
            bool visible = !game.State.tutorialDone && !game.InventoryOpen;
            panel.SetActive(visible);
            if (!visible)
                return;

            // The clamp covers a saved step outside 0..5, such as the 6 left after completion.
            int step = Mathf.Clamp(game.State.tutorialStep, 0, Pages.Length - 1);
            titleText.text = "ЗНАКОМСТВО · " + (step + 1) + " / " + Pages.Length;
            bodyText.text = Pages[step];
            hintText.text = step == Pages.Length - 1
                ? "T - завершить обучение     F1 - пропустить"
                : "T - дальше     F1 - пропустить обучение";
        }
    }
}
