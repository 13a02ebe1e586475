/*
 * Plays the Intro scene through Session and Host and drives it with text commands such as wait,
 * click and press. After each step it checks the start menu, the narration subtitles, the voice
 * clips, the platform-specific buttons and the switch to the Moon scene. Each test opens its own
 * Session in a using block. Menu and Subtitle read whatever the current session has loaded.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace MissionMoon.Tests
{
    // The intro jobs, played through the Player on the Intro scene.
    public class IntroJobTests
    {
        /// <summary>
        /// Includes inactive objects, so the menu is found before it opens. As a property it looks
        /// the menu up again on every use, so it follows whichever Session was opened last.
        /// </summary>
        static IntroStartMenu Menu => Object.FindAnyObjectByType<IntroStartMenu>(FindObjectsInactive.Include);

        static string Subtitle()
        {
            // Keeps drawn text that is not the skip hint, has a red channel above zero and is more
            // than half opaque, which drops faded or hidden labels. Returns null when nothing on
            // screen matches.
            var shown = GUI.Drawn.Where(d => d.text != null && d.text != "Space - пропустить" && d.color.r > 0f && d.color.a > .5f).Select(d => d.text);
            return shown.FirstOrDefault();
        }

        [Fact]
        public void J1MenuOpensOverTheTurningEarthWithTheFirstButtonSelected()
        {
            using var s = new Session("Intro");
            var earth = Host.FindActive("Earth").transform;
            var panel = Menu.panel;
            // The closed position of the panel; after 1.5 s it must sit exactly 60 units further
            // right.
            float hidden = panel.anchoredPosition.x;
            // Captured so the later check proves the Earth turns while the menu opens.
            Quaternion spin = earth.rotation;
            s.Do("wait 1.5");
            Assert.True(Menu.IsOpen);
            Assert.Equal(1f, Menu.GetComponent<CanvasGroup>().alpha);
            Assert.Equal(hidden + 60f, panel.anchoredPosition.x, 2);
            Assert.NotEqual(spin, earth.rotation);
            Assert.Equal(Menu.readyButton.gameObject, EventSystem.current.currentSelectedGameObject);
            var ready = Menu.readyButton.GetComponent<IntroMenuButton>();
            // The selected ready button shows its body shifted to x = 12 and a white label.
            Assert.Equal(12f, ready.body.anchoredPosition.x, 2);
            Assert.Equal(Color.white, ready.label.color);
            Assert.True(Menu.quitButton.gameObject.activeSelf);

            // The same scene started as a WebGL player hides the quit button.
            using var web = new Session("Intro", platform: RuntimePlatform.WebGLPlayer);
            Assert.False(Menu.quitButton.gameObject.activeSelf);
            // The ready callback clears nextSceneName before the menu builds. With it empty the
            // skip button stays hidden while the ready button remains.
            using var last = new Session("Intro", ready: () => Object.FindAnyObjectByType<IntroCutscene>().nextSceneName = "");
            Assert.False(Menu.skipIntroButton.gameObject.activeSelf);
            Assert.True(Menu.readyButton.gameObject.activeSelf);
        }

        [Fact]
        public void J2ReadyPlaysTheSixScenesWithNarrationThenLoadsTheMoon()
        {
            using var s = new Session("Intro");
            s.Do("wait 1", "click readyButton");
            var camera = Camera.main.transform;
            s.Do("wait 2.7");
            // 2.7 s after the click the camera must face the origin exactly: forward points along
            // minus its position, so the angle is 0.
            Assert.Equal(0f, Vector3.Angle(camera.forward, -camera.position), 0);
            var said = new List<string>();
            var voices = new List<string>();
            // Steps at most 6000 frames and stops as soon as the scene changes.
            for (int frame = 0; frame < 6000 && Host.SceneName == "Intro"; frame++)
            {
                Host.Frame();
                string line = Subtitle();
                // Only compares against the last entry, so a line shown over many frames is
                // recorded once. A line that returns after a different one would be recorded
                // again.
                if (line != null && (said.Count == 0 || said[^1] != line)) said.Add(line);
                var voice = Object.FindFirstObjectByType<AudioSource>();
                if (voice != null && voice.isPlaying && (voices.Count == 0 || voices[^1] != voice.clip.name)) voices.Add(voice.clip.name);
            }
            Assert.Equal(new[] {
                "2187 год.", "Ещё недавно всё было спокойно.", "Но затем ядро Земли начало угасать. Магнитный щит слабеет...",
                "Без помощи планета не протянет и года.", "Спасти её может лишь одно - элемент Крип.", "Сверхредкий. Его нет нигде во Вселенной...",
                "...кроме Луны.", "Нужен тот, кто доставит Крип на Землю.", "Ты - избранный.", "МИССИЯ: ЛУНА",
                "Стартовая площадка «Восход». Обратный отсчёт.", "3", "2", "1", "ПУСК!", "Курс - Луна.", "Начинаем посадку...",
                "Посадка выполнена. Добро пожаловать на Луну." }, said);
            // Expects clips named 01 to 13; the format "00" pads, so 1 becomes "01".
            Assert.Equal(Enumerable.Range(1, 13).Select(i => i.ToString("00")), voices);
            Assert.Equal("Moon", Host.SceneName);
            // The oxygen readout on screen shows the Moon HUD has come up.
            Assert.Contains("oxygenText", s.Do("wait .1"));
        }

        [Fact]
        public void J3SpaceEnterOrEscapeSkipTheCutsceneAndTheMenuButtonSkipsAtOnce()
        {
            // Each key gets a fresh session so one skip cannot affect the next.
            foreach (var key in new[] { "Space", "Enter", "Escape" })
            {
                using var s = new Session("Intro");
                s.Do("wait 1", "click readyButton", "wait 4", "press " + key);
                // 0.6 s after the key the fade overlay is drawn but the scene is unchanged. The
                // switch lands between 0.6 and 1.3 s after the key.
                Assert.Contains("overlay alpha", s.Do("wait .6"));
                Assert.Equal("Intro", Host.SceneName);
                s.Do("wait .7");
                Assert.Equal("Moon", Host.SceneName);
            }
            using var menu = new Session("Intro");
            // Space while only the menu is open leaves the scene where it is.
            menu.Do("press Space", "wait 1");
            Assert.Equal("Intro", Host.SceneName);
            menu.Do("click skipIntroButton", "wait 1.3");
            Assert.Equal("Moon", Host.SceneName);
        }

        [Fact]
        public void J4QuitEndsThePlayer()
        {
            using var s = new Session("Intro");
            // Waits for the menu to open before clicking.
            s.Do("wait 1");
            Assert.False(Host.QuitRequested);
            s.Do("click quitButton");
            Assert.True(Host.QuitRequested);
        }
    }
}
