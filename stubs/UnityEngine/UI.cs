// Stand-in for the engine (UnityEngine): not the real engine; a plain replacement that lets the mod run.
namespace UnityEngine
{
    public class RectTransform : Transform
    {
        Vector2 min = new Vector2(0.5f, 0.5f), max = new Vector2(0.5f, 0.5f), piv = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        Rect ParentRect => parent is RectTransform p ? p.rect : default;
        Vector2 AnchorRef
        {
            get
            {
                Rect pr = ParentRect;
                Vector2 a = min + Vector2.Scale(max - min, piv);
                Vector2 pp = parent is RectTransform p ? p.piv : Vector2.zero;
                return Vector2.Scale(a - pp, pr.size);
            }
        }

        public Vector2 anchoredPosition
        {
            get => (Vector2)localPosition - AnchorRef;
            set { Vector2 p = AnchorRef + value; localPosition = new Vector3(p.x, p.y, localPosition.z); }
        }
        public Vector2 anchorMin { get => min; set { Vector2 a = anchoredPosition; min = value; anchoredPosition = a; } }
        public Vector2 anchorMax { get => max; set { Vector2 a = anchoredPosition; max = value; anchoredPosition = a; } }
        public Vector2 pivot { get => piv; set { Vector2 a = anchoredPosition; piv = value; anchoredPosition = a; } }

        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentRect.size, max - min) + sizeDelta;
                return new Rect(-piv.x * size.x, -piv.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, piv);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - piv);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - piv);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, piv);
            }
        }

        public override void SetParent(Transform p, bool worldPositionStays)
        {
            Vector2 a = anchoredPosition;
            base.SetParent(p, worldPositionStays);
            if (!worldPositionStays) anchoredPosition = a;
        }

        internal void CopyLayout(RectTransform src)
        {
            min = src.min; max = src.max; piv = src.piv; sizeDelta = src.sizeDelta;
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        /// <summary>
        /// With Sliced as the only member, a new Image reports Sliced in this stub, while a new
        /// Unity Image starts as Simple; Unity's Image.Type also has Simple, Tiled and Filled.
        /// </summary>
        public enum Type { Sliced }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class RectMask2D : Behaviour
    {
        public Vector4 padding { get; set; }
        public Vector2Int softness { get; set; }
    }
}

namespace UnityEngine.InputSystem
{
    public class Mouse
    {
        public static Mouse current { get; set; }
        public Vector2Control scroll { get; } = new Vector2Control();
    }

    public class Vector2Control
    {
        public Vector2 value { get; set; }
        public Vector2 ReadValue() => value;
    }
}
