// Stand-in for Jotunn, the modding library: its GUID, console commands, the GUI manager the panels
// hang under, the drag handler and the network-compatibility attribute.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public virtual string Help => "";
        public abstract void Run(string[] args);
    }
}

namespace Jotunn.Managers
{
    using Jotunn.Entities;

    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();
        private readonly Dictionary<string, ConsoleCommand> m_commands = new Dictionary<string, ConsoleCommand>();

        public void AddConsoleCommand(ConsoleCommand cmd) => m_commands[cmd.Name] = cmd;

        /// What the game's console and chat do with a typed line: the registered command gets the
        /// words after its name.
        public bool TryRun(string line)
        {
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || !m_commands.TryGetValue(words[0], out var cmd)) return false;
            cmd.Run(words[1..]);
            return true;
        }
    }

    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();

        /// The canvas custom panels go under; null until the game's GUI is up (never on a
        /// dedicated server).
        public static GameObject CustomGUIFront { get; set; }

        /// True while a mod holds the player's input.
        public static bool InputBlocked { get; private set; }

        public Color ValheimBeige = new Color(0.92f, 0.87f, 0.74f);

        public static void BlockInput(bool block) => InputBlocked = block;

        public void ApplyWoodpanelStyle(Transform t)
        {
            var img = t.GetComponent<Image>() ?? t.gameObject.AddComponent<Image>();
            img.sprite = new Sprite { name = "woodpanel_jotunn" };
            img.type = Image.Type.Sliced;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = new GameObject("button", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            ((RectTransform)go.transform).sizeDelta = new Vector2(width, height);
            go.AddComponent<Button>();
            var label = new GameObject("Text", typeof(RectTransform));
            label.transform.SetParent(go.transform, false);
            label.AddComponent<Text>().text = text;
            return go;
        }
    }
}

namespace Jotunn.GUI
{
    public class DragWindowCntrl : MonoBehaviour { }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness) { }
    }
}
