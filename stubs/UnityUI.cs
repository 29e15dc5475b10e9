// Stand-in for Unity's UI packages (UnityEngine.UI, UnityEngine.Events) and TextMesh Pro (TMPro):
// only the members that the plugin and the example host use. Nothing is rendered; the example
// host reads the objects' names, texts and states instead.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    /// <summary>
    /// Only Simple is defined in this stub; Unity's Image.Type also has Sliced, Tiled and Filled.
    /// </summary>
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction listener in _listeners.ToArray()) { listener(); }
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Graphic : MonoBehaviour
    {
        public Material material { get; set; }
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic
    {
        public enum Type { Simple }

        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get; set; }
        public Type type { get; set; }
        public bool fillCenter { get; set; } = true;
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public bool preserveAspect { get; set; }
    }

    /// <summary>
    /// Empty in this stub; Unity's ColorBlock carries the normal, highlighted, pressed, selected
    /// and disabled colors, a color multiplier and a fade duration.
    /// </summary>
    public struct ColorBlock
    {
    }

    public struct Navigation
    {
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { ColorTint }

        public Transition transition { get; set; }
        public ColorBlock colors { get; set; }
        public Navigation navigation { get; set; }
        public Graphic targetGraphic { get; set; }
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        // Listeners added at run time are not copied by Instantiate, as in Unity.
        internal override Component CloneFor(GameObject owner)
        {
            var copy = (Button)base.CloneFor(owner);
            copy.onClick = new ButtonClickedEvent();
            return copy;
        }
    }

    /// <summary>
    /// This Toggle has no isOn or onValueChanged, unlike Unity's.
    /// </summary>
    public class Toggle : Selectable
    {
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public enum FontStyles { Normal }

    public enum TextAlignmentOptions { Left }

    public enum TextOverflowModes { Overflow }

    public enum TextWrappingModes { NoWrap, Normal }

    public class TMP_FontAsset : Object
    {
    }

    public abstract class TMP_Text : Graphic
    {
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public string text { get; set; } = string.Empty;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
