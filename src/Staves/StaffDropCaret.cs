using UnityEngine;
using UnityEngine.UI;

namespace UnholyRites.Staves
{
    /// <summary>
    /// The drop caret for the staff's row rearranger: a small amber triangle placed
    /// at the gap the carried row would fill. Parented to the description's row
    /// column, but ignored by its layout.
    /// </summary>
    internal static class StaffDropCaret
    {
        private const int Size = 11;
        private static RectTransform _caret;
        private static Sprite _sprite;

        /// <summary>Places the caret at the boundary point among the row column.</summary>
        internal static void ShowAt(RectTransform anyRow, Vector3 worldPoint)
        {
            // The column is the row's parent. A row with no RectTransform parent hides the caret
            // and gives no caret position.
            var column = anyRow != null ? anyRow.parent as RectTransform : null;
            if (column == null) { Hide(); return; }

            Ensure(column);
            // One caret is shared by every panel. If the column it was first made under is no
            // longer the one in use, it is moved under the current one.
            if (_caret.parent != column) _caret.SetParent(column, false);

            // The pivot sits at the middle of the left edge, so the triangle's base centres on the
            // point and its tip points right into the gap.
            _caret.position = worldPoint;
            _caret.gameObject.SetActive(true);
            // Drawn as the last sibling so it renders over the rows.
            _caret.SetAsLastSibling();
        }

        internal static void Hide()
        {
            if (_caret != null) _caret.gameObject.SetActive(false);
        }

        private static void Ensure(RectTransform parent)
        {
            if (_caret != null) return;
            var go = new GameObject("UnholyRites_DropCaret", typeof(RectTransform));
            _caret = (RectTransform)go.transform;
            _caret.SetParent(parent, false);
            _caret.anchorMin = Vector2.zero;
            _caret.anchorMax = Vector2.zero;
            _caret.pivot = new Vector2(0f, 0.5f);
            _caret.sizeDelta = new Vector2(Size, Size);

            var image = go.AddComponent<Image>();
            image.sprite = Triangle();
            image.color = new Color(1f, 0.92f, 0.6f, 0.95f);
            image.raycastTarget = false;
            // The column's layout group would seat the caret in a row slot; ignore it.
            go.AddComponent<LayoutElement>().ignoreLayout = true;
        }

        // A triangle pointing right: its base on the left edge, its tip at the
        // middle of the right edge.
        private static Sprite Triangle()
        {
            if (_sprite != null) return _sprite;
            // Size must stay 11, because the 5f and 10f in the shape below assume it. Changing
            // Size means changing them too.
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };
            for (int y = 0; y < Size; y++)
            {
                // The lit width of each pixel row. At y = 5 it is 10, at y = 2 it is (1 − 3/5) ×
                // 10 = 4, and at y = 0 or 10 it is 0.
                float span = (1f - Mathf.Abs(y - 5f) / 5f) * 10f;
                for (int x = 0; x < Size; x++)
                {
                    // Fully opaque up to x = span, then fading to zero within one pixel. With span
                    // 4, x 0–4 are opaque and x 5 is clear, and column 0 is always opaque.
                    float alpha = Mathf.Clamp01(span - x + 1f);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            tex.Apply();
            _sprite = Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0f, 0.5f));
            _sprite.hideFlags = HideFlags.HideAndDontSave;
            return _sprite;
        }
    }
}
