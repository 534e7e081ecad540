/*
 * STAND-IN, not the real host. UI Toolkit's events: callbacks registered per element and event
 * type, and dispatch in UI Toolkit's order: trickle-down from the root to the target's parent,
 * then the target, then bubble-up to the root for the events that bubble. Pointer down/up/move and
 * change events bubble; pointer enter/leave do not. A callback that throws is logged and the
 * dispatch goes on, as in Unity.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public enum TrickleDown { NoTrickleDown = 0, TrickleDown = 1 }

    public enum PropagationPhase { None = 0, TrickleDown = 1, AtTarget = 2, BubbleUp = 3, DefaultAction = 4 }

    public interface IEventHandler { }

    public partial class VisualElement
    {
        private sealed class Registro
        {
            public Type Tipo;
            public Delegate Original;
            public Action<EventBase> Chamar;
            public TrickleDown Fase;
        }

        private List<Registro> registros;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
            => Registrar<TEventType>(callback, e => callback((TEventType)e), useTrickleDown);

        /// <summary>
        /// Il2CppInterop turns a System.Action&lt;T&gt; into the IL2CPP EventCallback&lt;T&gt; with an
        /// implicit conversion; this overload stands for that conversion.
        /// </summary>
        public void RegisterCallback<TEventType>(Action<TEventType> callback)
            where TEventType : EventBase<TEventType>, new()
            => Registrar<TEventType>(callback, e => callback((TEventType)e), TrickleDown.NoTrickleDown);

        private void Registrar<T>(Delegate original, Action<EventBase> chamar, TrickleDown fase)
        {
            if (original == null) throw new ArgumentException("callback parameter is null");
            registros ??= new List<Registro>();
            // Unity ignores a second registration of the same callback for the same phase.
            foreach (var r in registros)
                if (r.Tipo == typeof(T) && r.Fase == fase && Equals(r.Original, original)) return;
            registros.Add(new Registro { Tipo = typeof(T), Original = original, Chamar = chamar, Fase = fase });
        }

        /// <summary>Sends the event through the element's tree.</summary>
        public void SendEvent(EventBase e)
        {
            if (e == null) return;
            e.target ??= this;
            var caminho = new List<VisualElement>();
            for (var x = this; x != null; x = x.hierarchy.parent) caminho.Add(x);
            if (e.tricklesDown)
            {
                e.propagationPhase = PropagationPhase.TrickleDown;
                for (int i = caminho.Count - 1; i >= 1 && !e.isPropagationStopped; i--)
                    caminho[i].Chamar(e, TrickleDown.TrickleDown);
            }
            if (!e.isPropagationStopped)
            {
                e.propagationPhase = PropagationPhase.AtTarget;
                Chamar(e, null);
            }
            if (e.bubbles)
            {
                e.propagationPhase = PropagationPhase.BubbleUp;
                for (int i = 1; i < caminho.Count && !e.isPropagationStopped; i++)
                    caminho[i].Chamar(e, TrickleDown.NoTrickleDown);
            }
            e.propagationPhase = PropagationPhase.None;
            e.currentTarget = null;
        }

        private void Chamar(EventBase e, TrickleDown? fase)
        {
            if (registros == null) return;
            e.currentTarget = this;
            var tipo = e.GetType();
            foreach (var r in registros.ToArray())
            {
                if (e.isImmediatePropagationStopped) return;
                if (r.Tipo != tipo || (fase.HasValue && r.Fase != fase.Value)) continue;
                try { r.Chamar(e); }
                catch (Exception ex) { Console.Error.WriteLine($"[UIElements] callback de {tipo.Name} em '{name}': {ex}"); }
            }
        }
    }

    /// <summary>Stand-in for UI Toolkit's event base.</summary>
    public abstract class EventBase : Il2CppSystem.Object, IDisposable
    {
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public bool bubbles { get; protected set; } = true;
        public bool tricklesDown { get; protected set; } = true;
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }

        public void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new() { }

    /// <summary>Fields shared by the pointer events.</summary>
    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public int button { get; internal set; } = -1;
        public int pressedButtons { get; internal set; }
        public Vector3 position { get; internal set; }
        public Vector3 localPosition { get; internal set; }
        public Vector3 deltaPosition { get; internal set; }
        public int clickCount { get; internal set; }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { public PointerEnterEvent() { bubbles = false; } }
    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { public PointerLeaveEvent() { bubbles = false; } }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }

    /// <summary>Sent by a field when its value changes.</summary>
    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; private set; }
        public T newValue { get; private set; }
        public static ChangeEvent<T> GetPooled(T previousValue, T newValue) => new ChangeEvent<T> { previousValue = previousValue, newValue = newValue };
    }

    public abstract class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new()
    {
        public VisualElement relatedTarget { get; internal set; }
    }
    public sealed class FocusInEvent : FocusEventBase<FocusInEvent> { }
    public sealed class FocusOutEvent : FocusEventBase<FocusOutEvent> { }
}
