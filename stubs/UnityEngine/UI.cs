// Stand-in for the Unity engine's UI (Canvas, CanvasScaler, Image, Text, Button, layout groups),
// the pointer event's data, its UnityEvent, and TextMesh Pro's text components. They hold their
// data and draw nothing; a Button's onClick calls its listeners.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public class UnityEvent
    {
        // Listeners added from code are not serialised: a copy of the object starts without them.
        [NonSerialized] private List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => (listeners ??= new List<UnityAction>()).Add(call);
        public void RemoveAllListeners() => listeners?.Clear();

        public void Invoke()
        {
            foreach (UnityAction call in (listeners ?? new List<UnityAction>()).ToArray()) call();
        }
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>What a pointer event hands to its handler; a click's handler takes one.</summary>
    public class PointerEventData
    {
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;

        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Filled = 3 }
        public enum FillMethod { Horizontal }

        public Sprite sprite;
        public bool preserveAspect;
        public Type type;
        public FillMethod fillMethod;
        public float fillAmount = 1f;
    }

    public class Text : Graphic
    {
        public string text = "";
    }

    public class Button : MonoBehaviour
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class VerticalLayoutGroup : MonoBehaviour
    {
        public float spacing;
    }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }

        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public float matchWidthOrHeight;
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Left = 513, Center = 514, Right = 516 }

    public class TMP_FontAsset : UnityEngine.Object
    {
    }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public UnityEngine.Material fontSharedMaterial;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping = true;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
