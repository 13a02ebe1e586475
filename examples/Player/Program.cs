/*
 * Main points the host at a data folder, registers the scenes, starts the chosen scene and runs
 * one frame, so Start, Update and OnGUI have run before the first screen is printed. Each
 * non-blank input line then goes to Command, which hands the next frame's keys and mouse movement
 * to Host.Input and advances the simulation by whole frames. Main prints the error Command
 * returns, or else Screen's text. The loop stops at end of input or once the game asks to quit,
 * and then Host.Quit sends OnApplicationQuit.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;

// The Player: does Unity's part for the game's scripts. It builds the scenes, runs the frame loop on simulated time,
// takes keys and clicks from standard input, one command a line, and prints the screen after each command.
public static class Player
{
    public static int Main(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;
        string scene = "Intro";
        // Default data folder; --data PATH replaces it, and any other argument becomes the scene
        // name, the last one winning.
        string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", "MissionMoon");
        for (int i = 0; i < args.Length; i++)
        {
            // A --data with no path after it falls through to the else branch and is taken as the
            // scene name.
            if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
            else scene = args[i];
        }
        Host.Reset(data);
        Scenes.Register();
        Host.Start(scene);
        Host.Frame();
        Console.WriteLine(Screen());
        string line;
        // QuitRequested is checked before reading, so a quit asked for during a command ends the
        // loop without waiting for more input.
        while (!Host.QuitRequested && (line = Console.ReadLine()) != null)
        {
            if (line.Trim().Length == 0) continue;
            string error = Command(line);
            Console.WriteLine(error ?? Screen());
        }
        Host.Quit();
        return 0;
    }

    // hold SECONDS KEY... | press KEY... | wait SECONDS | look DX DY [KEY...] | scroll DY | click NAME
    public static string Command(string line)
    {
        var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        float Number(int i) { return float.Parse(words[i], CultureInfo.InvariantCulture); }
        try
        {
            switch (words[0])
            {
                case "hold":
                    Host.Input(words.Skip(2));
                    // Run rounds seconds to frames of 1/60 s, at least one: "hold 0.5 W" holds W
                    // for 30 frames, then the release frame below follows.
                    Host.Run(Number(1));
                    break;
                case "press":
                    Host.Input(words.Skip(1));
                    Host.Frame();
                    break;
                case "wait":
                    Host.Input(new string[0]);
                    Host.Run(Number(1));
                    return null;
                case "look":
                    Host.Input(words.Skip(3), new Vector2(Number(1), Number(2)));
                    Host.Frame();
                    break;
                case "scroll":
                    Host.Input(new string[0], default, new Vector2(0f, Number(1)));
                    Host.Frame();
                    break;
                case "click":
                    if (!Host.Click(words[1])) return "no active button named " + words[1] + " takes clicks";
                    Host.Input(new string[0]);
                    Host.Frame();
                    return null;
                default:
                    return "unknown command: " + words[0];
            }
            // After hold, press, look and scroll, one more frame runs with nothing held, so keys
            // come up again between commands, unless the command made the game quit.
            if (!Host.QuitRequested)
            {
                Host.Input(new string[0]);
                Host.Frame();
            }
            return null;
        }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
        {
            // Only a missing argument or an unparsable number ends here, an all-blank line
            // included; any other exception reaches Main.
            return "bad command: " + line;
        }
    }

    // What the frame shows: scene, time, the camera's view, IMGUI labels and overlays, and the visible TextMesh Pro texts.
    public static string Screen()
    {
        var s = new StringBuilder();
        s.Append("== ").Append(Host.SceneName).Append(" · t=").Append(Time.unscaledTime.ToString("0.00", CultureInfo.InvariantCulture)).AppendLine(" s");
        var camera = Camera.main;
        if (camera != null)
        {
            var angles = camera.transform.eulerAngles;
            // Pitch above 180 is shown negative: an x angle of 350 prints as -10.
            s.AppendLine($"camera {camera.transform.position} yaw {angles.y:0} pitch {(angles.x > 180f ? angles.x - 360f : angles.x):0} far {camera.farClipPlane:0.#}"
                + (RenderSettings.fog ? $" fog {RenderSettings.fogStartDistance:0.#}-{RenderSettings.fogEndDistance:0.#} m" : " no fog"));
        }
        var selected = UnityEngine.EventSystems.EventSystem.current != null ? UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject : null;
        if (selected != null) s.Append("selected ").AppendLine(selected.name);
        foreach (var item in GUI.Drawn)
        {
            // A textured item at least as large as the screen with visible alpha counts as a
            // full-screen overlay; a text item prints only if visible and not pure black.
            if (item.texture != null && item.rect.width >= UnityEngine.Screen.width && item.rect.height >= UnityEngine.Screen.height && item.color.a > .001f)
                s.AppendLine($"overlay alpha {item.color.a:0.00}");
            else if (item.text != null && item.color.a > .001f && (item.color.r > 0f || item.color.g > 0f || item.color.b > 0f))
                s.AppendLine($"label \"{item.text}\" alpha {item.color.a:0.00}");
        }
        foreach (var text in Host.FindAll<TMP_Text>())
            if (text.enabled && Visible(text.transform) && !string.IsNullOrEmpty(text.text))
                s.Append(text.name).Append(": ").AppendLine(text.text.Replace("\n", " | "));
        return s.ToString().TrimEnd();
    }

    static bool Visible(Transform t)
    {
        // Walks from t up to the root; any enabled CanvasGroup at alpha 0.001 or less hides the
        // text, and alphas along the way are not multiplied.
        for (; t != null; t = t.parent)
        {
            var group = t.GetComponent<CanvasGroup>();
            if (group != null && group.enabled && group.alpha <= .001f) return false;
        }
        return true;
    }
}
