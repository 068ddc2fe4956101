// Stands in for S1API's UI helpers (S1API.UI.UIFactory, S1API.Utils.ButtonUtils), building uGUI object trees.
using UnityEngine;
using UnityEngine.UI;

namespace S1API.UI
{
    public static class UIFactory
    {
        public static GameObject Panel(string name, Transform parent, Color bgColor, Vector2? anchorMin = null, Vector2? anchorMax = null, bool fullAnchor = false)
        {
            var go = Create(name, parent);
            var rect = go.GetComponent<RectTransform>()!;
            if (fullAnchor)
            {
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
            }
            else
            {
                rect.anchorMin = anchorMin ?? new Vector2(0.5f, 0.5f);
                rect.anchorMax = anchorMax ?? new Vector2(0.5f, 0.5f);
            }
            go.AddComponent<Image>().color = bgColor;
            return go;
        }

        public static Text Text(string name, string content, Transform parent, int fontSize = 14, TextAnchor anchor = TextAnchor.UpperLeft, FontStyle style = FontStyle.Normal)
        {
            var text = Create(name, parent).AddComponent<Text>();
            text.text = content;
            text.fontSize = fontSize;
            text.alignment = anchor;
            text.fontStyle = style;
            text.color = Color.white;
            return text;
        }

        public static (GameObject, Button, Text) RoundedButtonWithLabel(string name, string label, Transform parent, Color bgColor, float width, float height, int fontSize, Color textColor)
        {
            var go = Create(name, parent);
            go.GetComponent<RectTransform>()!.sizeDelta = new Vector2(width, height);
            var image = go.AddComponent<Image>();
            image.color = bgColor;
            var button = go.AddComponent<Button>();
            button.targetGraphic = image;
            var text = Text(name + "Label", label, go.transform, fontSize, TextAnchor.MiddleCenter);
            text.color = textColor;
            var textRect = text.rectTransform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;
            return (go, button, text);
        }

        /// <summary>A scroll view (viewport masked) whose content stacks its children; returns the content.</summary>
        public static RectTransform ScrollableVerticalList(string name, Transform parent, out ScrollRect scrollRect)
        {
            var root = Panel(name, parent, Color.clear, Vector2.zero, Vector2.one);
            scrollRect = root.AddComponent<ScrollRect>();
            var viewport = Panel(name + "Viewport", root.transform, Color.clear, null, null, true);
            viewport.AddComponent<RectMask2D>();
            var content = Create(name + "Content", viewport.transform).GetComponent<RectTransform>()!;
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = Vector2.one;
            content.pivot = new Vector2(0.5f, 1f);
            VerticalLayoutOnGO(content.gameObject);
            var fitter = content.gameObject.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.viewport = viewport.GetComponent<RectTransform>();
            scrollRect.content = content;
            return content;
        }

        public static void ClearChildren(Transform parent)
        {
            foreach (Transform child in parent)
                UnityEngine.Object.Destroy(child.gameObject);
        }

        public static void VerticalLayoutOnGO(GameObject go, int spacing = 10, RectOffset? padding = null)
        {
            var layout = go.GetComponent<VerticalLayoutGroup>() ?? go.AddComponent<VerticalLayoutGroup>();
            layout.spacing = spacing;
            layout.padding = padding ?? new RectOffset(10, 10, 10, 10);
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
        }

        public static void HorizontalLayoutOnGO(GameObject go, int spacing = 10, int padLeft = 0, int padRight = 0, int padTop = 0, int padBottom = 0, TextAnchor alignment = TextAnchor.MiddleLeft)
        {
            var layout = go.GetComponent<HorizontalLayoutGroup>() ?? go.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = spacing;
            layout.padding = new RectOffset(padLeft, padRight, padTop, padBottom);
            layout.childAlignment = alignment;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = true;
        }

        private static GameObject Create(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go;
        }
    }
}

namespace S1API.Utils
{
    public static class ButtonUtils
    {
        public static void AddListener(Button button, Action action) => button.onClick.AddListener(() => action());
    }
}
