// Stand-in for the engine's UI kit (graphics, text, buttons, events, TextMeshPro): components hold their values and draw nothing; button clicks run their listeners.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    // Listeners run in the order they were added.
    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction call in _listeners.ToArray()) call();
        }
    }
}

namespace UnityEngine
{
    // Holds the alpha a UI element is drawn with.
    public partial class CanvasRenderer : Component
    {
        private float _alpha = 1f;

        public void SetAlpha(float alpha) => _alpha = alpha;

        public float GetAlpha() => _alpha;
    }

    public partial class Font : Object
    {
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public partial class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual Material material { get; set; }
        public virtual bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;

        public CanvasRenderer canvasRenderer
        {
            get
            {
                // Adds a CanvasRenderer the first time one is asked for. In Unity a Graphic
                // requires a CanvasRenderer, so one is added together with the graphic.
                CanvasRenderer renderer = GetComponent<CanvasRenderer>();
                return renderer != null ? renderer : gameObject.AddComponent<CanvasRenderer>();
            }
        }

        /// <summary>
        /// Returns the RectTransform's rect unchanged; Unity snaps it to whole pixels when the
        /// canvas renders pixel perfect.
        /// </summary>
        public Rect GetPixelAdjustedRect() => rectTransform != null ? rectTransform.rect : default(Rect);

        // The vertices the graphic would draw; built again when asked for.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = GetPixelAdjustedRect();
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), color, new Vector4(0f, 0f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), color, new Vector4(0f, 1f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), color, new Vector4(1f, 1f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), color, new Vector4(1f, 0f, 0f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        internal VertexHelper Populate()
        {
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            return vh;
        }
    }

    public partial class MaskableGraphic : Graphic
    {
    }

    public partial class Image : MaskableGraphic
    {
        /// <summary>
        /// Holds only Simple and Sliced, with Unity's values; Unity's Image.Type also has Tiled and
        /// Filled.
        /// </summary>
        public enum Type { Simple, Sliced }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public partial class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = GetPixelAdjustedRect(), uv = uvRect;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), color, new Vector4(uv.xMin, uv.yMin, 0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), color, new Vector4(uv.xMin, uv.yMax, 0f, 0f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), color, new Vector4(uv.xMax, uv.yMax, 0f, 0f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), color, new Vector4(uv.xMax, uv.yMin, 0f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }

    public partial class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
    }

    public enum HorizontalWrapMode { Wrap, Overflow }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float fadeDuration { get; set; }
    }

    public partial class Selectable : MonoBehaviour
    {
        /// <summary>
        /// Holds only ColorTint, with Unity's value; Unity's Selectable.Transition also has None,
        /// SpriteSwap and Animation.
        /// </summary>
        public enum Transition { ColorTint = 1 }

        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;

        public ColorBlock colors { get; set; } = new ColorBlock
        {
            normalColor = Color.white,
            highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f),
            fadeDuration = 0.1f
        };
    }

    public partial class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    // Shadow and Outline hold the look of a text's edge.
    public partial class Shadow : MonoBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public partial class Outline : Shadow
    {
    }

    // The vertices and triangles a graphic hands over.
    public partial class VertexHelper
    {
        private readonly List<Vector3> _positions = new List<Vector3>();
        private readonly List<Color32> _colors = new List<Color32>();
        private readonly List<Vector4> _uvs = new List<Vector4>();
        private readonly List<int> _indices = new List<int>();

        public int currentVertCount => _positions.Count;

        public void Clear()
        {
            _positions.Clear();
            _colors.Clear();
            _uvs.Clear();
            _indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            _positions.Add(position);
            _colors.Add(color);
            _uvs.Add(uv0);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            _indices.Add(idx0);
            _indices.Add(idx1);
            _indices.Add(idx2);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public partial interface IPointerEnterHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public partial interface IPointerExitHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }
}

namespace TMPro
{
    public partial class TMP_FontAsset : UnityEngine.Object
    {
    }

    public partial class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
    }

    public partial class TextMeshProUGUI : TMP_Text
    {
    }

    public enum TextAlignmentOptions { TopLeft = 257 }
}
