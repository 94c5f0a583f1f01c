/*
 * Turns a staff's spell row into a drag source for reordering. Bind must run first: it records the
 * staff, the row's index and whether the row may move, and captures the label's current text. A
 * left-button drag marks this row as the one being dragged, each drag step asks the panel which
 * boundary is under the pointer and shows or hides the caret, and release restores the label and
 * moves the row only if a boundary was found.
 */
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace UnholyRites.Staves;

/// <summary>
/// Lets a spell row on a staff be dragged to a boundary between rows. While
/// held, the row's label is dimmed; releasing over a boundary moves the row
/// there.
/// </summary>
internal sealed class StaffRowDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    private const string HeldMarker = "<alpha=#70>";

    /// <summary>
    /// Shared by every row, so drag events that reach a row which did not start the drag are
    /// ignored.
    /// </summary>
    private static StaffRowDrag _dragging;

    private InventoryItem _staff;

    private int _index;

    private bool _movable;

    private TextMeshProUGUI _label;

    private string _restingText;

    private bool _resting;

    /// <summary>
    /// -1 means no boundary is under the pointer, and a release then moves nothing.
    /// </summary>
    private int _boundary = -1;

    internal void Bind(InventoryItem staff, int index, bool movable)
    {
        _staff = staff;
        _index = index;
        _movable = movable;
        if (_label == null)
        {
            ItemDescriptionText description = GetComponent<ItemDescriptionText>();
            _label = description != null ? description.textComp : GetComponentInChildren<TextMeshProUGUI>();
        }
        if (_label != null)
        {
            // Captured on each Bind, so Restore writes back the text from the last bind and
            // overwrites any later change to the label.
            _restingText = _label.text;
            _resting = true;
        }
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        if (!_movable || _staff == null || eventData.button != PointerEventData.InputButton.Left)
            return;
        _dragging = this;
        _boundary = -1;
        ShowHeld();
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (_dragging != this)
            return;
        if (StaffPanel.TryResolveBoundary(eventData.position, out int boundary, out Vector3 caret))
        {
            _boundary = boundary;
            StaffDropCaret.ShowAt(transform as RectTransform, caret);
            return;
        }
        _boundary = -1;
        StaffDropCaret.Hide();
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (_dragging != this)
            return;
        _dragging = null;
        StaffDropCaret.Hide();
        Restore();
        if (_boundary >= 0)
            StaffPanel.MoveToBoundary(_staff, _index, _boundary);
        _boundary = -1;
    }

    private void ShowHeld()
    {
        if (_label != null && _resting)
            _label.text = HeldMarker + _restingText;
    }

    private void Restore()
    {
        if (_label != null && _resting)
            _label.text = _restingText;
    }
}
