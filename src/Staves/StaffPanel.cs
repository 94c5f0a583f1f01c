using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.UI.ItemDescription;
using TMPro;
using UnityEngine;
using UnholyRites.Content;
using UnholyRites.Spells;

namespace UnholyRites.Staves
{
    /// <summary>
    /// The staff's inventory rows, greyed where idle and made draggable.
    ///
    /// Dragging follows a rule the staff already lives by: firing order is panel order,
    /// always. Rows below the staff's own enchantment count are real enchantment
    /// slots, and dragging among them reorders the enchantments the staff fires from.
    /// Beneath the rows the staff adds a reading of what it casts.
    /// </summary>
    internal static class StaffPanel
    {
        private static FieldInfo _rowsField;
        private static bool _resolved;
        private static bool _loggedAttach;

        // ClearDescription, for the redraw when rows are dragged.
        private static MethodInfo _clearMethod;
        private static bool _clearResolved;

        // AddDescriptionText, for the staff's own line beside the rows.
        private static MethodInfo _addText;
        private static bool _addTextResolved;

        /// <summary>Attaches the row behaviour and colours to the staff's rows.</summary>
        internal static void AttachTo(ItemDescription description, InventoryItem item)
        {
            if (description == null || item == null) return;
            if (!SpellContent.IsStaff(item.itemDefinition)) return;

            var rows = Rows(description);
            if (rows == null) return;

            // Rows below this count are the enchantment slots and can be dragged. Rows at or past
            // it are bound but do not move.
            int forStaff = item.enchantments.Count;
            int bound = 0;

            // The staff's movable rows, in order, as the boundary search sees them.
            Movable.Clear();
            var idle = new HashSet<int>();
            foreach (StaffProgram.IdleRow idleRow in StaffProgram.IdleRows(item))
            {
                idle.Add(idleRow.Index);
            }

            // Rows that mean nothing right now are kept, not cut: a gap that closes
            // when the program comes back is one the player has learned to expect.
            for (int i = 0; i < rows.Count; i++)
            {
                ItemDescriptionText row = rows[i];
                if (row == null) continue;

                // Only inscribed rows the program never reaches are greyed. The existing text is
                // wrapped, not replaced.
                if (i < forStaff && idle.Contains(i) && row.textComp != null)
                {
                    row.textComp.text = "<color=#7A7A7A>" + row.textComp.text + "</color>";
                }

                // An existing drag component is reused, so the same row object does not gather
                // duplicates across setups.
                StaffRowDrag drag = row.GetComponent<StaffRowDrag>() ?? row.gameObject.AddComponent<StaffRowDrag>();
                // The last argument says whether this row may be dragged.
                drag.Bind(item, i, i < forStaff);
                bound++;
                if (i < forStaff) Movable.Add((RectTransform)row.transform);
            }

            if (!_loggedAttach)
            {
                _loggedAttach = true;
                Plugin.Log.LogInfo("Staff panel: " + rows.Count + " rows found, " + forStaff +
                    " inscribed, " + bound + " bound. Hold Ctrl and drag a row to rearrange.");
            }

            // The staff's own reading of itself, beneath its rows: what it casts and
            // which rows do nothing.
            AddSummary(description, item, rows);
        }

        /// <summary>
        /// The same parsed program the staff steps to, so the line never disagrees
        /// with the staff. Placed after the last row the panel had.
        /// </summary>
        private static void AddSummary(ItemDescription description, InventoryItem item,
                                       List<ItemDescriptionText> rows)
        {
            // A bare staff has nothing to read yet.
            if (item.enchantments.Count == 0) return;

            // The panel's own row stamper, so the line takes the panel's own sizing.
            if (!_addTextResolved)
            {
                // The lookup runs once. If it fails, the warning is logged once and summaries stay
                // off for the session.
                _addTextResolved = true;
                // The signature is (string, ref int), so the lookup needs the by-ref int type to
                // match.
                _addText = AccessTools.Method(typeof(ItemDescription), "AddDescriptionText",
                                              new System.Type[] { typeof(string), typeof(int).MakeByRefType() });
                if (_addText == null)
                {
                    Plugin.Log.LogWarning("The description's text row is not where it was; a staff's " +
                                          "summary will not show.");
                }
            }

            var program = StaffProgram.For(item);
            if (_addText == null || program == null || string.IsNullOrEmpty(program.Summary)) return;

            // Beneath the last row of any kind.
            int after = -1;
            for (int i = 0; i < rows.Count; i++)
            {
                // Uses the highest sibling index, because the rows need not be adjacent siblings.
                // The summary goes directly after the lowest one.
                if (rows[i] != null) after = System.Math.Max(after, rows[i].transform.GetSiblingIndex());
            }
            // Without a live row there is no place to put the summary.
            if (after < 0) return;

            string header = SpellText.Get("ui.staff_casts", "This staff casts:");
            // CRLF is collapsed first so it does not become two breaks once each newline turns
            // into a TextMeshPro <br>.
            string casts = header + "<br>" + program.Summary.Replace("\r\n", "\n").Replace("\n", "<br>");

            // The rows the program never reaches, each with its reason.
            List<StaffProgram.IdleRow> idle = StaffProgram.IdleRows(item);
            for (int i = 0; i < idle.Count; i++)
            {
                var idleRow = idle[i];
                string name = SpellText.Spell(idleRow.Spell, idleRow.Name);
                casts += "<br><color=#A0A0A0>" +
                         string.Format(SpellText.Get("idle.row", "{0} does nothing here: {1}"),
                                       name, idleRow.Reason) +
                         "</color>";
            }

            // The insertion index goes in a boxed argument, so whatever the method writes back to
            // it is not read.
            _addText.Invoke(description, new object[] { casts, after + 1 });
        }

        private static List<ItemDescriptionText> Rows(ItemDescription description)
        {
            if (!_resolved)
            {
                _resolved = true;
                _rowsField = AccessTools.Field(typeof(ItemDescription), "enchantmentInUse");
                if (_rowsField == null)
                {
                    Plugin.Log.LogWarning("The description's enchantment row list is not where it " +
                        "was; staff rearranging is unavailable.");
                }
            }
            // Null when the field is missing or does not hold a row list, and AttachTo then does
            // nothing.
            return _rowsField?.GetValue(description) as List<ItemDescriptionText>;
        }

        // ---- boundary search ------------------------------------------------

        /// <summary>
        /// The staff's movable rows, top to bottom: the rows its enchantments fill.
        /// </summary>
        private static readonly List<RectTransform> Movable = new List<RectTransform>();

        /// <summary>
        /// The boundary the finger sits at, and the world point the caret is
        /// drawn on. A boundary is before row <c>b</c>; <c>b == Movable.Count</c>
        /// is after the last one.
        /// </summary>
        internal static bool TryResolveBoundary(Vector2 screenPoint, out int boundary, out Vector3 worldPoint)
        {
            boundary = 0;
            worldPoint = default(Vector3);
            // With no movable rows there is no boundary and no caret.
            if (Movable.Count == 0) return false;

            // Null for an overlay canvas, which RectTransformUtility treats as plain screen space.
            Camera cam = CameraFor(Movable[0]);
            var corners = new Vector3[4];

            for (int i = 0; i < Movable.Count; i++)
            {
                RectTransform row = Movable[i];
                if (row == null) continue;
                row.GetWorldCorners(corners);

                // The rows run top to bottom: the boundary is before the first
                // row whose centre the finger is above.
                float y = RectTransformUtility.WorldToScreenPoint(cam,
                    (corners[0] + corners[1]) * 0.5f).y;
                // Screen y grows upward. With three rows and the finger between the centres of
                // rows 1 and 2, the loop stops at row 2, giving boundary 2.
                if (screenPoint.y >= y) break;
                boundary = i + 1;
            }

            // Clamped, so boundary == Count anchors on the last row's bottom edge.
            RectTransform anchor = Movable[Mathf.Min(boundary, Movable.Count - 1)];
            // A destroyed row gives no caret position.
            if (anchor == null) return false;
            anchor.GetWorldCorners(corners);

            worldPoint = boundary >= Movable.Count
                ? corners[0]                        // after the last: its bottom edge
                : corners[1];                       // before row b: its top edge
            return true;
        }

        private static Camera CameraFor(RectTransform row)
        {
            Canvas canvas = row != null ? row.GetComponentInParent<Canvas>() : null;
            if (canvas == null) return null;
            canvas = canvas.rootCanvas;
            return canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        }

        /// <summary>Drops a row onto a boundary, which is where the caret sits.</summary>
        internal static void MoveToBoundary(InventoryItem staff, int from, int boundary)
        {
            // A position becomes a target only once it is final.
            Move(staff, from, boundary > from ? boundary - 1 : boundary);
        }

        /// <summary>
        /// Moves one panel row to another index, reordering the staff's
        /// enchantments and redrawing the panel, since what a row shows depends
        /// on where it stands.
        /// </summary>
        internal static void Move(InventoryItem staff, int from, int to)
        {
            if (staff == null) return;
            List<EnchantmentDefinition> enchantments = staff.enchantments;
            // A no-op move returns without invalidating or redrawing.
            if (enchantments == null || from == to) return;
            if (from < 0 || from >= enchantments.Count) return;
            // Both indices must fall inside the enchantment list. Rows past it are never moved.
            if (to < 0 || to >= enchantments.Count) return;

            EnchantmentDefinition moved = enchantments[from];
            // Removing before inserting keeps the count unchanged, so any valid "to" stays in
            // range.
            enchantments.RemoveAt(from);
            enchantments.Insert(to, moved);

            // Cleared before the redraw so the panel and summary read the new order and not a
            // cached program.
            StaffProgram.Invalidate();
            Rebuild(staff);
        }

        internal static void Rebuild(InventoryItem staff)
        {
            try
            {
                UIManager ui = StaticInstance<UIManager>.Instance;
                ItemDescription description = ui?.InventoryUI?.itemDescription;
                if (description == null || staff == null) return;

                // Cleared first, because Setup only draws over what is already there.
                Clear(description);
                description.Setup(staff);
            }
            catch (System.Exception error)
            {
                Plugin.Log.LogError("Could not redraw the staff panel: " + error);
            }
        }

        /// <summary>
        /// ClearDescription through its cached method. Skipping it doubles the
        /// panel, since an outside Setup only redraws over what is there.
        /// </summary>
        private static void Clear(ItemDescription panel)
        {
            if (!_clearResolved)
            {
                _clearResolved = true;
                // Resolved once. A missing method is warned about a single time.
                _clearMethod = AccessTools.Method(typeof(ItemDescription), "ClearDescription");
                if (_clearMethod == null)
                {
                    Plugin.Log.LogWarning("The description's clear step is not where it was; " +
                        "rearranging would duplicate the panel, so it is disabled.");
                }
            }
            _clearMethod?.Invoke(panel, null);
        }
    }
}
