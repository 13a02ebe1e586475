/*
 * Test harness that runs a game scene on a temp data folder and drives it by Player commands. The
 * constructor resets Host on the folder, lowers intro detail, registers scenes, sets the platform,
 * starts the scene, runs the ready callback and then advances one frame. Dispose resets Host again
 * and deletes the folder unless it was kept. Saved writes a save file into a new folder for a
 * later Session to load.
 */
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MissionMoon.Tests
{
    // A Player run on a fresh data folder: the scene is built and driven by the Player's own commands.
    public sealed class Session : IDisposable
    {
        public readonly string Data;
        /// <summary>
        /// When keepData is false, Dispose deletes Data even if the caller supplied that folder.
        /// </summary>
        readonly bool ownsData;

        public Session(string scene, string data = null, bool keepData = false, RuntimePlatform platform = RuntimePlatform.LinuxPlayer, Action ready = null)
        {
            ownsData = !keepData;
            Data = data ?? Path.Combine(Path.GetTempPath(), "mission-moon-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Data);
            Host.Reset(Data);
            Scenes.IntroDetail = IntroCutscene.DetailLevel.Low;
            Scenes.Register();
            Host.Platform = platform;
            Host.Start(scene);
            // ready runs after Start but before the first Frame, so it can change the started
            // scene before that scene updates.
            ready?.Invoke();
            Host.Frame();
        }

        public string Do(params string[] commands)
        {
            foreach (var command in commands)
            {
                // Player.Command returns null on success. Any text it returns is an error that
                // fails the test and stops the remaining commands.
                string error = Player.Command(command);
                Assert.True(error == null, error);
            }
            return Player.Screen();
        }

        public string Text(string name)
        {
            var text = Host.FindAll<TMP_Text>().FirstOrDefault(t => t.name == name);
            return text != null ? text.text : null;
        }

        /// <summary>
        /// This is the same file name that Saved writes, so a Session on that folder loads it.
        /// </summary>
        public string SavePath => Path.Combine(Data, "MissionMoon_Gameplay_v1.json");
        public MissionMoon.Gameplay.MoonGame Game => UnityEngine.Object.FindFirstObjectByType<MissionMoon.Gameplay.MoonGame>();

        public static string NewFolder()
        {
            string data = Path.Combine(Path.GetTempPath(), "mission-moon-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            return data;
        }

        // A save the game itself would write: where the player stands and faces, what the bag and storage hold.
        public static string Saved(float x, float z, float yaw, Action<MissionMoon.Gameplay.MoonSave> edit = null)
        {
            string data = NewFolder();
            // The tutorial is marked done at step 6 with 120 oxygen, and edit runs before the JSON
            // is written.
            var save = new MissionMoon.Gameplay.MoonSave { playerPosition = new Vector3(x, 0f, z), playerRotation = Quaternion.Euler(0f, yaw, 0f), oxygen = 120f, tutorialDone = true, tutorialStep = 6 };
            edit?.Invoke(save);
            File.WriteAllText(Path.Combine(data, "MissionMoon_Gameplay_v1.json"), JsonUtility.ToJson(save, true));
            return data;
        }

        public void Dispose()
        {
            Host.Reset(Data);
            if (ownsData) Directory.Delete(Data, true);
        }
    }
}
