// Stand-in for UGUI (UnityEngine.UI), its event system (UnityEngine.EventSystems) and UnityEvent
// (UnityEngine.Events): component state only; clicks arrive through UnityStandIn.Tela.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> _ouvintes = new List<UnityAction>();
        public void AddListener(UnityAction call) => _ouvintes.Add(call);
        public void Invoke() { foreach (var o in _ouvintes.ToArray()) o(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> _ouvintes = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _ouvintes.Add(call);
        public void Invoke(T0 arg0) { foreach (var o in _ouvintes.ToArray()) o(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }

    public class PointerEventData
    {
        public enum InputButton { Left = 0 }
        internal PointerEventData() { }
        public InputButton button { get; internal set; }
        public Vector2 position { get; }
        public Camera pressEventCamera { get; }
    }

    public class EventSystem : MonoBehaviour
    {
        static EventSystem _atual;
        /// <summary>The first live EventSystem, or null.</summary>
        public static EventSystem current
        {
            get => _atual ? _atual : null;
            internal set => _atual = value;
        }
        void Awake() { if (!_atual) _atual = this; }
    }

    public class StandaloneInputModule : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple = 0, Sliced = 1 }
        public Sprite sprite { get; set; }
        public Type type { get; set; } = Type.Simple;
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Mask : MonoBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public class RectMask2D : MonoBehaviour { }

    public class LayoutElement : MonoBehaviour
    {
        public float preferredWidth { get; set; } = -1;
        public float minWidth { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
        public float minHeight { get; set; } = -1;
        public float flexibleWidth { get; set; } = -1;
        public bool ignoreLayout { get; set; }
    }

    public class VerticalLayoutGroup : MonoBehaviour
    {
        public float spacing { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public bool childControlHeight { get; set; }
        public bool childControlWidth { get; set; }
        public bool childForceExpandHeight { get; set; } = true;
        public bool childForceExpandWidth { get; set; } = true;
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { PreferredSize = 2 }
        public FitMode verticalFit { get; set; }
    }

    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Clamped = 2 }
        public enum ScrollbarVisibility { AutoHideAndExpandViewport = 2 }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        /// <summary>
        /// Starts at 0, Unrestricted in UGUI's numbering, while a new UGUI ScrollRect starts
        /// Elastic.
        /// </summary>
        public MovementType movementType { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public float scrollSensitivity { get; set; } = 1f;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, selectedColor, pressedColor;
        public float colorMultiplier;
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None = 0 }
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; }
        /// <summary>
        /// Starts as default(ColorBlock), all colours zero and a multiplier of 0, while a UGUI
        /// Selectable starts with ColorBlock.defaultColorBlock.
        /// </summary>
        public ColorBlock colors { get; set; }
        public bool interactable { get; set; } = true;
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { BottomToTop = 2 }
        public Direction direction { get; set; }
        public RectTransform handleRect { get; set; }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }

        bool _isOn;
        public Graphic graphic { get; set; }
        public ToggleEvent onValueChanged { get; } = new ToggleEvent();

        /// <summary>Setting a different value fires onValueChanged(value).</summary>
        public bool isOn
        {
            get => _isOn;
            set
            {
                if (_isOn == value) return;
                // The graphic is never shown or hidden on a change; UGUI's Toggle fades its
                // graphic in or out as isOn flips.
                _isOn = value;
                onValueChanged.Invoke(value);
            }
        }

        /// <summary>A left click flips the toggle while it is interactable.</summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && interactable) isOn = !isOn;
        }
    }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ScaleWithScreenSize = 1 }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public float matchWidthOrHeight { get; set; }
    }

    public class GraphicRaycaster : MonoBehaviour { }
}
