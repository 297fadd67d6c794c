using System;
using System.Collections.Generic;

/// <summary>
/// Game events by type. A bus made with a parent hands each event on to it as well.
/// </summary>
public class EventBus
{
    private readonly EventBus parent;
    private readonly Dictionary<Type, Delegate> listeners = new Dictionary<Type, Delegate>();

    public EventBus(EventBus parent = null)
    {
        this.parent = parent;
    }

    public void AddListener<T>(Action<T> listener)
    {
        listeners.TryGetValue(typeof(T), out var current);
        listeners[typeof(T)] = Delegate.Combine(current, listener);
    }

    public void RemoveListener<T>(Action<T> listener)
    {
        if (listeners.TryGetValue(typeof(T), out var current))
        {
            listeners[typeof(T)] = Delegate.Remove(current, listener);
        }
    }

    public void Fire<T>(T gameEvent)
    {
        if (listeners.TryGetValue(typeof(T), out var current))
        {
            (current as Action<T>)?.Invoke(gameEvent);
        }
        parent?.Fire(gameEvent);
    }
}
