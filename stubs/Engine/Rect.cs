// Stand-in for the engine's Rect: a 2-D rectangle from a corner and a size.
using System;

namespace UnityEngine
{
    [Serializable]
    public partial struct Rect : IEquatable<Rect>
    {
        float m_x, m_y, m_width, m_height;

        public Rect(float x, float y, float width, float height)
        {
            m_x = x;
            m_y = y;
            m_width = width;
            m_height = height;
        }

        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }

        public float x { get => m_x; set => m_x = value; }
        public float y { get => m_y; set => m_y = value; }
        public float width { get => m_width; set => m_width = value; }
        public float height { get => m_height; set => m_height = value; }
        public Vector2 position { get => new Vector2(m_x, m_y); set { m_x = value.x; m_y = value.y; } }
        public Vector2 size { get => new Vector2(m_width, m_height); set { m_width = value.x; m_height = value.y; } }
        /// <summary>
        /// In this stub, center, min and max can only be read. Unity's Rect also lets each of them
        /// be set.
        /// </summary>
        public Vector2 center => new Vector2(m_x + m_width * 0.5f, m_y + m_height * 0.5f);
        public float xMin { get => m_x; set { m_width += m_x - value; m_x = value; } }
        public float yMin { get => m_y; set { m_height += m_y - value; m_y = value; } }
        public float xMax { get => m_x + m_width; set => m_width = value - m_x; }
        public float yMax { get => m_y + m_height; set => m_height = value - m_y; }
        public Vector2 min => new Vector2(xMin, yMin);
        public Vector2 max => new Vector2(xMax, yMax);

        public static bool operator ==(Rect a, Rect b) => a.Equals(b);
        public static bool operator !=(Rect a, Rect b) => !a.Equals(b);
        public bool Equals(Rect o) => m_x.Equals(o.m_x) && m_y.Equals(o.m_y) && m_width.Equals(o.m_width) && m_height.Equals(o.m_height);
        public override bool Equals(object o) => o is Rect r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(m_x, m_y, m_width, m_height);
        public override string ToString() => $"(x:{m_x:F2}, y:{m_y:F2}, width:{m_width:F2}, height:{m_height:F2})";
    }
}
