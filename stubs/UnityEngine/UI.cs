/* Stand-in for the engine's UI: Font, CanvasGroup, the text enums, UnityEvent, and UnityEngine.UI's
   Graphic, Text, Image, Shadow, Outline, Selectable and Button. They hold their state and draw
   nothing; a host reads the texts and clicks the buttons. Written from the public engine API (not
   the engine's code). */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A font (held by name).</summary>
    public partial class Font : Object
    {
        /// <summary>An unnamed font.</summary>
        public Font() { }
        /// <summary>A font named name.</summary>
        public Font(string name) => this.name = name;
    }

    /// <summary>Fades and blocks a UI subtree as a whole.</summary>
    public partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    /// <summary>Where text sits in its rectangle.</summary>
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    /// <summary>Whether text wraps at the rectangle's sides.</summary>
    public enum HorizontalWrapMode { Wrap, Overflow }
    /// <summary>Whether text is cut at the rectangle's bottom.</summary>
    public enum VerticalWrapMode { Truncate, Overflow }
}

namespace UnityEngine.Events
{
    /// <summary>A zero-argument callback.</summary>
    public delegate void UnityAction();

    /// <summary>A list of callbacks invoked together.</summary>
    [Serializable]
    public partial class UnityEvent
    {
        // Listeners added in code are not serialized, so a copied object starts with none.
        [NonSerialized] private List<UnityAction> listeners = new List<UnityAction>();

        /// <summary>Adds a callback.</summary>
        public void AddListener(UnityAction call) => (listeners ??= new List<UnityAction>()).Add(call);
        /// <summary>Calls every callback in order.</summary>
        public void Invoke()
        {
            if (listeners == null) return;
            foreach (UnityAction call in listeners.ToArray()) call();
        }
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>Base of UI components.</summary>
    public partial class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    /// <summary>A visible UI element; needs a RectTransform.</summary>
    [RequireComponent(typeof(RectTransform))]
    public partial class Graphic : EventSystems.UIBehaviour
    {
        /// <summary>Tint.</summary>
        public virtual Color color { get; set; } = Color.white;
        /// <summary>Whether it catches pointer events.</summary>
        public bool raycastTarget { get; set; } = true;
    }

    /// <summary>A text label.</summary>
    public partial class Text : Graphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
    }

    /// <summary>A coloured (here: untextured) rectangle.</summary>
    public partial class Image : Graphic { }

    /// <summary>Draws a graphic again, offset, as a shadow.</summary>
    public partial class Shadow : EventSystems.UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    /// <summary>Draws a graphic four times around itself, as an outline.</summary>
    public partial class Outline : Shadow { }

    /// <summary>A UI element the player can use.</summary>
    public partial class Selectable : EventSystems.UIBehaviour
    {
        /// <summary>Whether it accepts clicks.</summary>
        public bool interactable { get; set; } = true;
    }

    /// <summary>A clickable button.</summary>
    public partial class Button : Selectable
    {
        /// <summary>The event a click fires.</summary>
        [Serializable]
        public partial class ButtonClickedEvent : Events.UnityEvent { }

        /// <summary>Callbacks run on click.</summary>
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }
}
