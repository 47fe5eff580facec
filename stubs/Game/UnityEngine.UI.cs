// Stand-in for UnityEngine.UI and UnityEngine.Events: text labels, sliders, buttons and the
// listener lists behind them, with UnityAction as Il2CppInterop wraps it.
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, which invokes onValueChanged only when the stored value actually changes, this
    /// stub invokes it on every set, even to the same value.
    /// </summary>
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public bool Contains(Vector2 point) { return point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax; }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Text : Graphic
    {
        private string value = "";
        public string text
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get => value;
            [MethodImpl(MethodImplOptions.NoInlining)] set => this.value = value;
        }
        public int fontSize { get; set; } = 14;
    }

    public class Image : Graphic { }

    public class Selectable : Behaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new();
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        private float current;
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public SliderEvent onValueChanged { get; set; } = new();
        public float value
        {
            get => current;
            set { SetValueWithoutNotify(value); onValueChanged.Invoke(current); }
        }
        public void SetValueWithoutNotify(float input)
        {
            var clamped = Mathf.Clamp(input, minValue, maxValue);
            current = wholeNumbers ? MathF.Round(clamped) : clamped;
        }
    }
}

namespace UnityEngine.Events
{
    public class UnityAction<T0> : Il2CppSystem.Object
    {
        private readonly Action<T0> action;
        public UnityAction(Action<T0> action) { this.action = action; }
        public void Invoke(T0 argument) { action(argument); }
        public static implicit operator UnityAction<T0>(Action<T0> action) { return action is null ? null : new UnityAction<T0>(action); }
    }

    /// <summary>What the events share; Instantiate gives each copy its own, without the run-time
    /// listeners.</summary>
    public abstract class UnityEventBase : Il2CppSystem.Object { }

    /// <summary>An event with no arguments; the game's listeners are not stood in for.</summary>
    public class UnityEvent : UnityEventBase
    {
        /// <summary>
        /// The body is empty here, so no listener runs, unlike Unity, where Invoke calls the
        /// event's persistent and run-time listeners.
        /// </summary>
        public void Invoke() { }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> listeners = new();
        public void AddListener(UnityAction<T0> call) { listeners.Add(call); }
        public void RemoveListener(UnityAction<T0> call) { listeners.Remove(call); }
        public void Invoke(T0 argument) { foreach (var listener in listeners.ToArray()) listener.Invoke(argument); }
    }
}
