// Stand-in for Unity's UI (UnityEngine.UI, TextMeshPro; the engine is not available here): layout elements and text hold their
// values; preferred widths are worked out plainly from text length; nothing is drawn.
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public abstract partial class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        float preferredWidth { get; }
    }

    public abstract partial class Graphic : EventSystems.UIBehaviour
    {
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform ?? gameObject.AddComponent<RectTransform>();
    }

    public abstract partial class MaskableGraphic : Graphic { }

    public partial class LayoutElement : EventSystems.UIBehaviour, ILayoutElement
    {
        public float minWidth { get; set; } = -1;
        public float preferredWidth { get; set; } = -1;
        public float minHeight { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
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
        public static float GetPreferredWidth(RectTransform rect) => rect.GetComponents<ILayoutElement>().Where(e => e is not Behaviour b || b.enabled).Select(e => e.preferredWidth).DefaultIfEmpty(0).Max();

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

    public abstract partial class TMP_Text : MaskableGraphic, ILayoutElement
    {
        public virtual string text { get; set; } = "";
        public float fontSize { get; set; } = 36;
        public Vector2 GetPreferredValues(string text) => LayoutUtility.TextSize(text, fontSize);
        public float preferredWidth => GetPreferredValues(text).x;
    }

    public partial class TextMeshProUGUI : TMP_Text { }
}
