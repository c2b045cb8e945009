/*
 * Stand-in for Unity's events: listeners added at run time, and the persistent calls (a target and a
 * method name) that a scene saves on a button, which the stand-in game's scenes add.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine.Events;

public abstract class UnityEventBase
{
    private readonly List<(Object target, string method)> persistent = new();

    public void AddPersistentListener(Object target, string method) => persistent.Add((target, method));
    public int GetPersistentEventCount() => persistent.Count;
    public string GetPersistentMethodName(int index) => persistent[index].method;

    protected void InvokePersistent()
    {
        foreach ((Object target, string method) in persistent)
            target.GetType().GetMethod(method, Type.EmptyTypes).Invoke(target, null);
    }
}

public class UnityEvent : UnityEventBase
{
    private Action calls;

    public void AddListener(Action call) => calls += call;

    public void Invoke()
    {
        InvokePersistent();
        calls?.Invoke();
    }
}

public class UnityEvent<T0> : UnityEventBase
{
    private Action<T0> calls;

    public void AddListener(Action<T0> call) => calls += call;

    public void Invoke(T0 value)
    {
        InvokePersistent();
        calls?.Invoke(value);
    }
}
