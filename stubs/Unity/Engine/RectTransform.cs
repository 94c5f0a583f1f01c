// Stand-in for the Unity engine: RectTransform layout maths (anchors, pivot, size), computed for real.
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        private Vector2 AnchorReference
        {
            get
            {
                Rect pr = ParentRect;
                float ax = m_AnchorMin.x + (m_AnchorMax.x - m_AnchorMin.x) * m_Pivot.x;
                float ay = m_AnchorMin.y + (m_AnchorMax.y - m_AnchorMin.y) * m_Pivot.y;
                return new Vector2(pr.x + pr.width * ax, pr.y + pr.height * ay);
            }
        }

        /// <summary>
        /// Because anchoredPosition is worked out from localPosition on every read, resizing the
        /// parent keeps a child's localPosition and changes its anchoredPosition in this stub;
        /// Unity keeps anchoredPosition and moves the child instead.
        /// </summary>
        public Vector2 anchoredPosition
        {
            get
            {
                Vector3 lp = localPosition;
                return new Vector2(lp.x, lp.y) - AnchorReference;
            }
            set
            {
                Vector2 r = AnchorReference;
                localPosition = new Vector3(r.x + value.x, r.y + value.y, localPosition.z);
            }
        }

        public Vector2 anchorMin
        {
            get => m_AnchorMin;
            set { Vector2 ap = anchoredPosition; m_AnchorMin = value; anchoredPosition = ap; }
        }

        public Vector2 anchorMax
        {
            get => m_AnchorMax;
            set { Vector2 ap = anchoredPosition; m_AnchorMax = value; anchoredPosition = ap; }
        }

        public Vector2 pivot
        {
            get => m_Pivot;
            set { Vector2 ap = anchoredPosition; m_Pivot = value; anchoredPosition = ap; }
        }

        public Vector2 sizeDelta
        {
            get => m_SizeDelta;
            set => m_SizeDelta = value;
        }

        public Rect rect
        {
            get
            {
                Rect pr = ParentRect;
                Vector2 size = new Vector2(
                    m_SizeDelta.x + pr.width * (m_AnchorMax.x - m_AnchorMin.x),
                    m_SizeDelta.y + pr.height * (m_AnchorMax.y - m_AnchorMin.y));
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>
        /// A null array or one shorter than four throws here; Unity logs an error and returns
        /// without filling anything.
        /// </summary>
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            Matrix4x4 m = localToWorldMatrix;
            for (int i = 0; i < 4; i++)
            {
                fourCornersArray[i] = m.MultiplyPoint3x4(fourCornersArray[i]);
            }
        }

        internal override void CopyNativeStateFrom(Object original)
        {
            if (original is RectTransform r)
            {
                m_AnchorMin = r.m_AnchorMin;
                m_AnchorMax = r.m_AnchorMax;
                m_SizeDelta = r.m_SizeDelta;
                m_Pivot = r.m_Pivot;
            }
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>A null camera means screen space (overlay canvas): world x/y are already pixels.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null)
            {
                return new Vector2(worldPoint.x, worldPoint.y);
            }
            Vector3 s = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(s.x, s.y);
        }
    }
}
