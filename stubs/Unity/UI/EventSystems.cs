// Stand-in for the Unity engine: the UI event system (selection, event data, handler interfaces, EventTrigger); no pointer is ever over the UI.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    // The base of the UI components.
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() { return isActiveAndEnabled; }

        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
    }

    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> Systems = new List<EventSystem>();
        [System.NonSerialized] private GameObject _selected;

        // The first enabled event system (one destroyed without being disabled is passed over).
        public static EventSystem current
        {
            get
            {
                foreach (EventSystem system in Systems)
                    if (system != null) return system;
                return null;
            }
        }

        public GameObject currentSelectedGameObject
        {
            get { return _selected != null ? _selected : null; }
        }

        protected override void OnEnable()
        {
            if (!Systems.Contains(this)) Systems.Add(this);
        }

        protected override void OnDisable()
        {
            Systems.Remove(this);
        }

        // Moves the selection: the old object's IDeselectHandlers hear of it, then the new
        // object's ISelectHandlers.
        public void SetSelectedGameObject(GameObject selected)
        {
            if (selected == _selected) return;
            var data = new BaseEventData(this);
            GameObject previous = _selected;
            _selected = selected;
            // Here the deselect and select handlers run on every MonoBehaviour of the object, even
            // a disabled one, whereas Unity skips behaviours that are not active and enabled.
            // Unity also refuses, with an error, a selection change made from inside one of these
            // handlers; this stub does not.
            if (previous != null)
                foreach (MonoBehaviour behaviour in previous.GetComponents<MonoBehaviour>())
                    if (behaviour is IDeselectHandler handler) handler.OnDeselect(data);
            if (selected != null)
                foreach (MonoBehaviour behaviour in selected.GetComponents<MonoBehaviour>())
                    if (behaviour is ISelectHandler handler) handler.OnSelect(data);
        }

        // No pointer is over the UI in the stand-in.
        public bool IsPointerOverGameObject() { return false; }

        // Nothing is drawn, so a UI raycast hits nothing.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
        }
    }

    public class BaseEventData
    {
        private bool _used;

        /// <summary>
        /// The event system passed in is not kept here, whereas Unity's BaseEventData keeps it to
        /// answer currentInputModule and selectedObject.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }

        // Marks the event as handled.
        public void Use() { _used = true; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left = 0,
            Right = 1,
            Middle = 2
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 scrollDelta { get; set; }
        public InputButton button { get; set; }
        public bool dragging { get; set; }

        // No UI raycast takes place, so no camera saw the pointer.
        public Camera enterEventCamera { get { return null; } }
        public Camera pressEventCamera { get { return null; } }
    }

    public abstract class BaseRaycaster : UIBehaviour { }

    public struct RaycastResult
    {
        public BaseRaycaster module;
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }

    public enum EventTriggerType
    {
        PointerEnter = 0,
        PointerExit = 1,
        PointerDown = 2,
        PointerUp = 3,
        PointerClick = 4,
        Drag = 5,
        Drop = 6,
        Scroll = 7,
        UpdateSelected = 8,
        Select = 9,
        Deselect = 10,
        Move = 11,
        InitializePotentialDrag = 12,
        BeginDrag = 13,
        EndDrag = 14,
        Submit = 15,
        Cancel = 16
    }

    // Calls the entries of the matching type when an event reaches it (as a caller delivers one).
    public class EventTrigger : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerClickHandler,
        IBeginDragHandler, IScrollHandler
    {
        [System.Serializable]
        public class TriggerEvent : UnityEvent<BaseEventData> { }

        [System.Serializable]
        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers = new List<Entry>();

        private void Execute(EventTriggerType type, BaseEventData eventData)
        {
            if (triggers == null) return;
            foreach (Entry entry in triggers.ToArray())
                if (entry != null && entry.eventID == type && entry.callback != null)
                    entry.callback.Invoke(eventData);
        }

        /// <summary>
        /// Only these six entry types are ever invoked here, because this EventTrigger implements
        /// only six handler interfaces. Unity's EventTrigger handles every EventTriggerType,
        /// including PointerUp, Drag, Drop, Select and Submit.
        /// </summary>
        public virtual void OnPointerEnter(PointerEventData eventData) { Execute(EventTriggerType.PointerEnter, eventData); }
        public virtual void OnPointerExit(PointerEventData eventData) { Execute(EventTriggerType.PointerExit, eventData); }
        public virtual void OnPointerDown(PointerEventData eventData) { Execute(EventTriggerType.PointerDown, eventData); }
        public virtual void OnPointerClick(PointerEventData eventData) { Execute(EventTriggerType.PointerClick, eventData); }
        public virtual void OnBeginDrag(PointerEventData eventData) { Execute(EventTriggerType.BeginDrag, eventData); }
        public virtual void OnScroll(PointerEventData eventData) { Execute(EventTriggerType.Scroll, eventData); }
    }
}
