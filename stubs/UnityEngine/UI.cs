// Stand-in for Unity, not the engine: uGUI, the event system, TextMesh Pro and the Input System devices, as far as the game uses them.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace UnityEngine
{
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true, blocksRaycasts = true, ignoreParentGroups;

        // Walks the groups above t until one ignores its parents; false as soon as one says no.
        internal static bool All(Transform t, Func<CanvasGroup, bool> allows)
        {
            for (; t != null; t = t.parent)
            {
                var group = t.gameObject.GetComponent<CanvasGroup>();
                if (group == null || !group.enabled) continue;
                if (!allows(group)) return false;
                if (group.ignoreParentGroups) break;
            }
            return true;
        }
    }

    public sealed class Font : Object
    {
        public Font(string name) { this.name = name; }
    }

    public static partial class Host
    {
        static GameObject hovered;

        // A click reaches an active, interactable button whose canvas groups block raycasts; pointer enter comes first.
        public static bool Click(string name)
        {
            var button = Host.FindAll<Button>().FirstOrDefault(b => b.name == name && b.enabled);
            if (button == null || !button.IsInteractable() || !CanvasGroup.All(button.transform, g => g.blocksRaycasts)) return false;
            var data = new PointerEventData(EventSystem.current);
            if (hovered && hovered != button.gameObject)
                foreach (var exit in Handlers<IPointerExitHandler>(hovered)) exit.OnPointerExit(data);
            if (hovered != button.gameObject)
                foreach (var enter in Handlers<IPointerEnterHandler>(button.gameObject)) enter.OnPointerEnter(data);
            hovered = button.gameObject;
            button.onClick.Invoke();
            return true;
        }

        static T[] Handlers<T>(GameObject go) { return go.components.OfType<T>().ToArray(); }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public class UnityEvent
    {
        [NonSerialized] readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { listeners.Add(call); }
        public void RemoveListener(UnityAction call) { listeners.Remove(call); }
        public void Invoke() { foreach (var call in listeners.ToArray()) call(); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
    }

    public class Image : Graphic
    {
        public float fillAmount = 1f;
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
        public bool IsInteractable() { return interactable && isActiveAndEnabled && CanvasGroup.All(transform, g => g.interactable); }
    }

    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }

    public class PointerEventData
    {
        /// <summary>
        /// The event system argument is dropped and no pointer position, button or target is
        /// recorded, unlike Unity's pointer data.
        /// </summary>
        public PointerEventData(EventSystem eventSystem) { }
    }

    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }
        public GameObject currentSelectedGameObject { get; private set; }
        /// <summary>
        /// Only stores the object, whereas Unity also sends deselect and select events to the old
        /// and new selection.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }

        void OnEnable() { current = this; }
        void OnDisable() { if (current == this) current = Host.FindAll<EventSystem>().FirstOrDefault(e => e != this && e.enabled); }
    }

    public class BaseInputModule : MonoBehaviour { }
    public class StandaloneInputModule : BaseInputModule { }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : UnityEngine.EventSystems.BaseInputModule { }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SMOOTH_HINTED = 4121, SMOOTH = 4117, RASTER_HINTED = 4122, RASTER = 4118, SDF = 4134, SDFAA = 4165 }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public enum AtlasPopulationMode { Static, Dynamic }

    public class TMP_FontAsset : Object
    {
        readonly HashSet<char> characters = new HashSet<char>();
        public Texture2D[] atlasTextures { get; private set; }
        public Material material { get; private set; }

        /// <summary>
        /// Ignores the font, sizes, padding and render mode, and gives an asset with one atlas
        /// texture of the given size and a default-sprite material.
        /// </summary>
        public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, UnityEngine.TextCore.LowLevel.GlyphRenderMode renderMode,
            int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode = AtlasPopulationMode.Dynamic, bool enableMultiAtlasSupport = true)
        {
            return new TMP_FontAsset
            {
                atlasTextures = new[] { new Texture2D(atlasWidth, atlasHeight) },
                material = new Material(Shader.Find("Sprites/Default"))
            };
        }

        /// <summary>
        /// Records every character and always returns true, whereas Unity returns false when the
        /// font cannot supply a glyph.
        /// </summary>
        public bool TryAddCharacters(string text)
        {
            foreach (char c in text) characters.Add(c);
            return true;
        }

        public bool HasCharacter(char c) { return characters.Contains(c); }
    }

    public class TMP_Text : Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
