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
        readonly bool ownsData;

        public Session(string scene, string data = null, Action prepare = null)
        {
            ownsData = data == null;
            Data = data ?? Path.Combine(Path.GetTempPath(), "mission-moon-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Data);
            Host.Reset(Data);
            Scenes.IntroDetail = IntroCutscene.DetailLevel.Low;
            Scenes.Register();
            prepare?.Invoke();
            Host.Start(scene);
            Host.Frame();
        }

        public string Do(params string[] commands)
        {
            foreach (var command in commands)
            {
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

        public string SavePath => Path.Combine(Data, "MissionMoon_Gameplay_v1.json");

        public void Dispose()
        {
            Host.Reset(Data);
            if (ownsData) Directory.Delete(Data, true);
        }
    }
}
