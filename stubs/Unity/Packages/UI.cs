// Stand-in for Unity UI (uGUI), EventSystems and TextMeshPro: components keep their settings; nothing is drawn.

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }

        /// <summary>The outermost canvas above (or at) this one.</summary>
        public Canvas rootCanvas => RootOrNull() ?? this;

        private Canvas RootOrNull()
        {
            Canvas root = null;
            for (Transform t = transform; (object)t != null; t = t.parent)
            {
                Canvas c = t.gameObject.GetComponent<Canvas>();
                if ((object)c != null)
                {
                    root = c;
                }
            }
            return root;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }

    public class UIBehaviour : MonoBehaviour
    {
    }

    public class BaseEventData
    {
    }

    /// <summary>A pointer event; the host fills the fields it wants the handler to see.</summary>
    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left = 0,
        }

        public InputButton button { get; set; }
        public Vector2 position { get; set; }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : EventSystems.UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
    }

    public class Selectable : EventSystems.UIBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
    }

    public class LayoutElement : EventSystems.UIBehaviour
    {
        public bool ignoreLayout { get; set; }
    }
}

namespace TMPro
{
    /// <summary>Text that keeps what is written to it.</summary>
    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public virtual string text { get; set; } = "";
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
