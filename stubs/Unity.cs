// Stand-in for the Unity engine's object model, time and frame loop (UnityEngine). Not the engine:
// no scenes, transforms, rendering or physics; the host plays frames by calling PlayerLoop.RunFrame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    /// <summary>
    /// Immediate, unlike Unity's end-of-frame destroy: a component leaves its GameObject, and a
    /// MonoBehaviour gets OnDisable, then OnDestroy. A GameObject destroys each of its components.
    /// </summary>
    public static void Destroy(Object obj)
    {
        if (obj is GameObject gameObject)
            foreach (var component in gameObject.Components.ToArray()) Destroy(component);
        else if (obj is Component component && component.gameObject.Components.Remove(component))
            (component as MonoBehaviour)?.Destroyed();
    }
}

public sealed class GameObject(string name) : Object
{
    internal readonly List<Component> Components = new();
    public string name { get; } = name;

    public T AddComponent<T>() where T : Component, new()
    {
        var component = new T { gameObject = this };
        Components.Add(component);
        (component as MonoBehaviour)?.Joined();
        return component;
    }

    public T? GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; } = null!;
    public T? GetComponent<T>() => gameObject.GetComponent<T>();
    /// <summary>There is no hierarchy here, so the search ends at this GameObject.</summary>
    public T? GetComponentInParent<T>() => gameObject.GetComponent<T>();
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
    public bool isActiveAndEnabled => enabled && gameObject.Components.Contains(this);
}

public class MonoBehaviour : Behaviour
{
    private static readonly List<MonoBehaviour> Live = new();
    private readonly List<Coroutine> _coroutines = new();
    private bool _started;

    /// <summary>As in Unity, the coroutine runs at once up to its first yield.</summary>
    public void StartCoroutine(IEnumerator routine)
    {
        var coroutine = new Coroutine(routine);
        if (coroutine.Step()) _coroutines.Add(coroutine);
    }

    internal void Joined() { Call("Awake"); Live.Add(this); }
    internal void Destroyed() { Live.Remove(this); _coroutines.Clear(); Call("OnDisable"); Call("OnDestroy"); }

    /// <summary>Lifecycle methods are found by name, private or public, as Unity does.</summary>
    private void Call(string method) =>
        GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
            ?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);

    internal static void RunFrame()
    {
        foreach (var behaviour in Live.ToArray())
            if (behaviour.enabled && !behaviour._started) { behaviour._started = true; behaviour.Call("Start"); }
        foreach (var behaviour in Live.ToArray())
            if (behaviour.enabled && Live.Contains(behaviour)) behaviour.Call("Update");
        foreach (var behaviour in Live.ToArray())
            foreach (var coroutine in behaviour._coroutines.ToArray())
                if (Live.Contains(behaviour) && !coroutine.Step()) behaviour._coroutines.Remove(coroutine);
    }
}

/// <summary>
/// Yielding null waits a frame, an AsyncOperation waits until it is done, and an IEnumerator runs
/// as a nested coroutine to its end before the outer one resumes.
/// </summary>
internal sealed class Coroutine
{
    private readonly Stack<IEnumerator> _stack = new();
    private AsyncOperation? _wait;

    public Coroutine(IEnumerator routine) => _stack.Push(routine);

    /// <summary>Runs to the next yield; false once the coroutine has ended.</summary>
    public bool Step()
    {
        if (_wait is { isDone: false }) return true;
        _wait = null;
        while (_stack.TryPeek(out var top))
        {
            if (!top.MoveNext()) { _stack.Pop(); continue; }
            if (top.Current is IEnumerator nested) { _stack.Push(nested); continue; }
            _wait = top.Current as AsyncOperation;
            return true;
        }
        return false;
    }
}

public class AsyncOperation
{
    public bool isDone { get; internal set; }
}

public static class Time
{
    public static double unscaledTimeAsDouble { get; internal set; }
}

/// <summary>The host's side of the frame loop.</summary>
public static class PlayerLoop
{
    public const double FrameSeconds = 0.02;

    /// <summary>Plays one frame: time advances, then Start (once), Update and the coroutines run.</summary>
    public static void RunFrame()
    {
        Time.unscaledTimeAsDouble += FrameSeconds;
        MonoBehaviour.RunFrame();
    }
}

public struct Vector3(float x, float y, float z)
{
    public float x = x;
    public float y = y;
    public float z = z;
}
