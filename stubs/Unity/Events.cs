// Stand-in for the Unity engine's UnityEvent and pointer event system: listeners and the handler
// interfaces, with a stand-in-only PointerInput that delivers pointer and wheel events; not the real engine.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        internal abstract UnityEventBase Copy();
    }

    public class UnityEvent : UnityEventBase
    {
        private List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveAllListeners() => listeners.Clear();

        public void Invoke()
        {
            foreach (UnityAction listener in listeners.ToArray())
            {
                listener();
            }
        }

        internal override UnityEventBase Copy()
        {
            UnityEvent copy = (UnityEvent)MemberwiseClone();
            copy.listeners = new List<UnityAction>(listeners);
            return copy;
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveAllListeners() => listeners.Clear();

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> listener in listeners.ToArray())
            {
                listener(arg0);
            }
        }

        internal override UnityEventBase Copy()
        {
            UnityEvent<T0> copy = (UnityEvent<T0>)MemberwiseClone();
            copy.listeners = new List<UnityAction<T0>>(listeners);
            return copy;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public Vector2 scrollDelta { get; set; }
    }

    public interface IEventSystemHandler
    {
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IScrollHandler : IEventSystemHandler
    {
        void OnScroll(PointerEventData eventData);
    }

    /// <summary>
    /// Stand-in only: the host's pointer, delivering each event to the handlers on the target
    /// GameObject's components.
    /// </summary>
    public static class PointerInput
    {
        public static void Enter(GameObject target) => Deliver<IPointerEnterHandler>(target, new PointerEventData(), (h, e) => h.OnPointerEnter(e));
        public static void Exit(GameObject target) => Deliver<IPointerExitHandler>(target, new PointerEventData(), (h, e) => h.OnPointerExit(e));
        public static void Click(GameObject target) => Deliver<IPointerClickHandler>(target, new PointerEventData(), (h, e) => h.OnPointerClick(e));

        /// <summary>
        /// A negative y is the wheel turned towards the user (down the list).
        /// </summary>
        public static void Scroll(GameObject target, float wheelY)
        {
            Deliver<IScrollHandler>(target, new PointerEventData { scrollDelta = new Vector2(0f, wheelY) }, (h, e) => h.OnScroll(e));
        }

        private static void Deliver<T>(GameObject target, PointerEventData eventData, Action<T, PointerEventData> call)
        {
            if (target == null || !target.activeInHierarchy)
            {
                return;
            }

            foreach (T handler in target.GetComponents<T>())
            {
                if (!(handler is Behaviour behaviour) || behaviour.enabled)
                {
                    call(handler, eventData);
                }
            }
        }
    }
}
