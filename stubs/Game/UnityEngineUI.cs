// Stands in for Unity's uGUI (UnityEngine.UI) and UnityEngine.Events: graphics, text, buttons, scroll views and layout components.
namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new();

        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveAllListeners() => _listeners.Clear();

        public void Invoke()
        {
            foreach (var listener in _listeners.ToArray()) listener();
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public Sprite? sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class Text : Graphic
    {
        private readonly TextGenerator _layoutGenerator = new();

        public string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public FontStyle fontStyle { get; set; } = FontStyle.Normal;
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; } = HorizontalWrapMode.Wrap;
        public VerticalWrapMode verticalOverflow { get; set; } = VerticalWrapMode.Truncate;
        /// <summary>
        /// Fixed at 1, whereas Unity derives it from the canvas scale factor, so text heights here
        /// never follow canvas scaling.
        /// </summary>
        public float pixelsPerUnit => 1f;
        public TextGenerator cachedTextGeneratorForLayout => _layoutGenerator;

        /// <summary>Height of the text wrapped to this element's width (see TextGenerator).</summary>
        public float preferredHeight => _layoutGenerator.GetPreferredHeight(text, GetGenerationSettings(new Vector2(rectTransform.rect.width, 0f)));

        public TextGenerationSettings GetGenerationSettings(Vector2 extents) => new()
        {
            fontSize = fontSize,
            generationExtents = extents,
            horizontalOverflow = horizontalOverflow,
            verticalOverflow = verticalOverflow,
            scaleFactor = pixelsPerUnit,
        };
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic? targetGraphic { get; set; }
        public Image? image { get => targetGraphic as Image; set => targetGraphic = value; }
    }

    public class Button : Selectable
    {
        public sealed class ButtonClickedEvent : UnityEvent { }

        /// <summary>
        /// Nothing in this stub raises onClick when the button is clicked, and interactable is not
        /// checked; listeners run only on a direct Invoke, whereas Unity invokes onClick on a
        /// pointer click or submit on an interactable button.
        /// </summary>
        public ButtonClickedEvent onClick { get; set; } = new();
    }

    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public RectTransform? viewport { get; set; }
        public RectTransform? content { get; set; }
        public float scrollSensitivity { get; set; } = 1f;
        /// <summary>1 is the top, 0 the bottom; the host sets it to scroll.</summary>
        public float verticalNormalizedPosition { get; set; } = 1f;
    }

    public class RectMask2D : MonoBehaviour { }

    public class LayoutElement : MonoBehaviour
    {
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }

    /// <summary>
    /// Holds settings only; unlike Unity's layout groups, it places and sizes no children.
    /// </summary>
    public abstract class LayoutGroup : MonoBehaviour
    {
        public RectOffset padding { get; set; } = new();
        public TextAnchor childAlignment { get; set; } = TextAnchor.UpperLeft;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, PreferredSize }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public class Shadow : MonoBehaviour
    {
        public Color effectColor { get; set; } = new(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new(1f, -1f);
    }

    public class Outline : Shadow { }
}
