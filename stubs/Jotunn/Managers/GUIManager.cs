/* Stand-in for Jotunn's GUIManager: the front GUI layer, the game's UI colours and
 * fonts, the input block, and ready-made panels and buttons (not Jotunn's code; written from the
 * mod's calls). */
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    /// <summary>GUI helpers in the game's look.</summary>
    public partial class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();

        private static GameObject canvas, front;
        private static int inputBlocks;

        /// <summary>A full-screen layer in front of the game's HUD, for the mods' windows. Made on
        /// first use, or again after it was destroyed, under one object kept across world stops.</summary>
        public static GameObject CustomGUIFront
        {
            get
            {
                if (!front)
                {
                    if (!canvas)
                    {
                        canvas = new GameObject("CustomGUI", typeof(RectTransform));
                        Object.DontDestroyOnLoad(canvas);
                    }
                    front = new GameObject("CustomGUIFront", typeof(RectTransform));
                    Place(front, canvas.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                }
                return front;
            }
        }

        /// <summary>True while any window holds an input block.</summary>
        public static bool IsInputBlocked => inputBlocks > 0;

        /// <summary>The game's UI colours: headings, body text, highlights.</summary>
        public Color ValheimOrange = new Color(1f, 0.631f, 0.235f, 1f);
        public Color ValheimBeige = new Color(0.86f, 0.82f, 0.74f, 1f);
        public Color ValheimYellow = new Color(1f, 0.85f, 0.3f, 1f);

        /// <summary>The game's two UI fonts, by name (nothing is drawn, so a named font is all a
        /// Text needs).</summary>
        public Font AveriaSerifBold { get; } = new Font("AveriaSerifLibre-Bold");
        public Font NorseBold { get; } = new Font("Norse-Bold");

        /// <summary>Takes (true) or gives back (false) one hold on the player's input, so the
        /// mouse and keys work a window rather than the game; input is blocked while any hold is
        /// taken.</summary>
        public static void BlockInput(bool state)
        {
            inputBlocks = Mathf.Max(0, inputBlocks + (state ? 1 : -1));
        }

        /// <summary>A wooden panel: a GameObject with a RectTransform and an Image. The wood is the
        /// game's picture and dragging needs a mouse, so neither is modelled.</summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f, bool draggable = true)
        {
            var panel = new GameObject("Woodpanel", typeof(RectTransform), typeof(Image));
            Place(panel, parent, anchorMin, anchorMax, position, new Vector2(width, height));
            return panel;
        }

        /// <summary>A button: a GameObject with an Image and a Button, and a child "Text" that
        /// fills it and holds the label.</summary>
        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f)
        {
            var button = new GameObject("Button", typeof(RectTransform), typeof(Image), typeof(Button));
            Place(button, parent, anchorMin, anchorMax, position, new Vector2(width, height));
            var label = new GameObject("Text", typeof(RectTransform), typeof(Text));
            Place(label, button.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            Text caption = label.GetComponent<Text>();
            caption.text = text;
            caption.font = AveriaSerifBold;
            caption.color = ValheimBeige;
            caption.alignment = TextAnchor.MiddleCenter;
            return button;
        }

        /// <summary>Parents go's RectTransform and sets its anchors, position and size.</summary>
        private static void Place(GameObject go, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Vector2 size)
        {
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }
    }
}
