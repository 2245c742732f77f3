// Stand-in for Unity's UI (UnityEngine.UI, TextMeshPro; the engine is not available here): graphics and layout components hold their
// values; preferred sizes are worked out plainly from text length and layout groups; nothing is drawn.
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public partial class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

}

namespace UnityEngine.EventSystems
{
    public abstract partial class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
    }

    public interface ILayoutIgnorer { bool ignoreLayout { get; } }

    public abstract partial class Graphic : EventSystems.UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform ?? gameObject.AddComponent<RectTransform>();
    }

    public abstract partial class MaskableGraphic : Graphic { }

    public partial class Image : MaskableGraphic, ILayoutElement
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float fillAmount { get; set; } = 1;
        public float minWidth => 0;
        public float preferredWidth => sprite ? sprite.rect.width : 0;
        public float flexibleWidth => -1;
        public float minHeight => 0;
        public float preferredHeight => sprite ? sprite.rect.height : 0;
        public float flexibleHeight => -1;
    }

    public partial class Text : MaskableGraphic, ILayoutElement
    {
        public virtual string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public float minWidth => 0;
        public float preferredWidth => LayoutUtility.TextSize(text, fontSize).x;
        public float flexibleWidth => -1;
        public float minHeight => 0;
        public float preferredHeight => LayoutUtility.TextSize(text, fontSize).y;
        public float flexibleHeight => -1;
    }

    public partial class LayoutElement : EventSystems.UIBehaviour, ILayoutElement, ILayoutIgnorer
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1;
        public float minHeight { get; set; } = -1;
        public float preferredWidth { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
        public float flexibleWidth { get; set; } = -1;
        public float flexibleHeight { get; set; } = -1;
    }

    public abstract partial class LayoutGroup : EventSystems.UIBehaviour, ILayoutElement
    {
        public RectOffset padding { get; set; } = new();
        public TextAnchor childAlignment { get; set; }
        protected RectTransform rectTransform => transform as RectTransform;
        internal RectTransform[] Children => transform.children.Where(c => c.gameObject.activeInHierarchy && !c.GetComponents<ILayoutIgnorer>().Any(i => i.ignoreLayout)).OfType<RectTransform>().ToArray();
        public virtual float minWidth => 0;
        public abstract float preferredWidth { get; }
        public virtual float flexibleWidth => -1;
        public virtual float minHeight => 0;
        public abstract float preferredHeight { get; }
        public virtual float flexibleHeight => -1;
    }

    public abstract partial class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childScaleWidth { get; set; }
        public bool childScaleHeight { get; set; }
        protected float Along(bool horizontal)
        {
            var sizes = Children.Select(c => horizontal ? LayoutUtility.GetPreferredWidth(c) * (childScaleWidth ? c.localScale.x : 1) : LayoutUtility.GetPreferredHeight(c) * (childScaleHeight ? c.localScale.y : 1)).ToArray();
            return (horizontal ? padding.horizontal : padding.vertical) + sizes.Sum() + spacing * System.Math.Max(0, sizes.Length - 1);
        }
        protected float Across(bool horizontal)
            => (horizontal ? padding.horizontal : padding.vertical) + Children.Select(c => horizontal ? LayoutUtility.GetPreferredWidth(c) : LayoutUtility.GetPreferredHeight(c)).DefaultIfEmpty(0).Max();
    }

    public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override float preferredWidth => Along(true);
        public override float preferredHeight => Across(false);
    }

    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override float preferredWidth => Across(true);
        public override float preferredHeight => Along(false);
    }

    public static partial class LayoutRebuilder
    {
        // Layout is not laid out on screen here; preferred sizes are worked out on demand by LayoutUtility.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }

    public static partial class LayoutUtility
    {
        /// <summary>Largest preferred width among the rect's layout elements (0 when it has none), as Unity reports it.</summary>
        public static float GetPreferredWidth(RectTransform rect) => rect.GetComponents<ILayoutElement>().Where(Enabled).Select(e => e.preferredWidth).DefaultIfEmpty(0).Max();
        public static float GetPreferredHeight(RectTransform rect) => rect.GetComponents<ILayoutElement>().Where(Enabled).Select(e => e.preferredHeight).DefaultIfEmpty(0).Max();
        public static float GetMinWidth(RectTransform rect) => rect.GetComponents<ILayoutElement>().Where(Enabled).Select(e => e.minWidth).DefaultIfEmpty(0).Max();
        public static float GetMinHeight(RectTransform rect) => rect.GetComponents<ILayoutElement>().Where(Enabled).Select(e => e.minHeight).DefaultIfEmpty(0).Max();
        static bool Enabled(ILayoutElement e) => e is not Behaviour b || b.enabled;

        // Plain text metrics: half the font size per character, 1.2 font sizes per line; rich-text tags are not counted.
        internal static Vector2 TextSize(string text, float fontSize)
        {
            var lines = System.Text.RegularExpressions.Regex.Replace(text ?? "", "<[^>]*>", "").Split('\n');
            return new(lines.Max(l => l.Length) * fontSize * 0.5f, lines.Length * fontSize * 1.2f);
        }
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, Midline = 4098, Baseline = 2050 }

    public abstract partial class TMP_Text : MaskableGraphic, ILayoutElement
    {
        public virtual string text { get; set; } = "";
        public float fontSize { get; set; } = 36;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public Vector2 GetPreferredValues() => GetPreferredValues(text);
        public Vector2 GetPreferredValues(string text) => LayoutUtility.TextSize(text, fontSize);
        public float minWidth => 0;
        public float preferredWidth => GetPreferredValues().x;
        public float flexibleWidth => -1;
        public float minHeight => 0;
        public float preferredHeight => GetPreferredValues().y;
        public float flexibleHeight => -1;
        public void SetText(string sourceText) => text = sourceText;
    }

    public partial class TextMeshProUGUI : TMP_Text { }
}
