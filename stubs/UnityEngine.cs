// Stand-in for the engine (UnityEngine), which can't be had here. It holds only the members that
// the plugin calls, plus one call for the host to run a frame (PlayerLoop.RunFrame). Objects live
// in memory: a destroyed object compares equal to null, components sit on their GameObject, and
// an AudioSource plays its clip against the engine clock. Nothing is rendered or heard.
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

[Flags]
public enum HideFlags
{
    None = 0,
    DontUnloadUnusedAsset = 32,
    HideAndDontSave = 61,
}

public enum AudioSpeakerMode
{
    Mono = 1,
    Stereo = 2,
}

public struct Vector3
{
    public float x;
    public float y;
    public float z;

    public static Vector3 zero => default;
}

public class Object : Il2CppObjectBase
{
    private static readonly List<Object> Live = new();
    private bool _destroyed;

    protected Object() => Live.Add(this);

    protected Object(IntPtr pointer) : base(pointer) => Live.Add(this);

    public HideFlags hideFlags { get; set; }
    public string name { get; set; }

    public static bool operator ==(Object a, Object b)
    {
        bool aNull = a is null || a._destroyed;
        bool bNull = b is null || b._destroyed;
        if (aNull || bNull) return aNull && bNull;
        return ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);

    public override bool Equals(object other) => other is Object o ? this == o : other is null && _destroyed;

    public override int GetHashCode() => Pointer.GetHashCode();

    public static bool IsNativeObjectAlive(Object o) => o is not null && !o._destroyed;

    /// <summary>
    /// This destroys the object at once and runs OnDestroy inside the call, while Unity puts
    /// destruction off until after the current Update loop, so there the object still compares
    /// alive until then.
    /// </summary>
    public static void Destroy(Object obj)
    {
        if (!IsNativeObjectAlive(obj)) return;
        obj.OnDestroyed();
    }

    /// <summary>No scene is ever unloaded here, so every object already outlives a load.</summary>
    public static void DontDestroyOnLoad(Object target)
    {
    }

    public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object
    {
        var found = new List<T>();
        foreach (var obj in Live)
        {
            if (obj is T match) found.Add(match);
        }
        return new Il2CppArrayBase<T>(found.ToArray());
    }

    internal virtual void OnDestroyed()
    {
        _destroyed = true;
        Live.Remove(this);
    }

    internal static List<Object> Snapshot() => new(Live);
}

public sealed class GameObject : Object
{
    private readonly List<Component> _components = new();

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform(this);
        _components.Add(transform);
    }

    public Transform transform { get; }

    public bool activeInHierarchy => IsNativeObjectAlive(this);

    public T AddComponent<T>() where T : Component
    {
        var type = typeof(T);
        // A MonoBehaviour from outside the engine and the game must be injected first, as in the
        // interop layer.
        if (typeof(MonoBehaviour).IsAssignableFrom(type) && type.Assembly != typeof(MonoBehaviour).Assembly
            && !ClassInjector.IsRegistered(type))
        {
            throw new InvalidOperationException($"Type {type.FullName} is not registered in Il2Cpp.");
        }
        // Unlike Unity, this calls no Awake, OnEnable or Start; the component's only engine calls
        // are Update, from PlayerLoop.RunFrame, and OnDestroy when it is destroyed.
        var component = (T)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null, new object[] { NextPointer() }, null);
        component.Attach(this);
        _components.Add(component);
        return component;
    }

    public T GetComponent<T>() where T : Component
    {
        foreach (var component in _components)
        {
            if (component is T match && IsNativeObjectAlive(component)) return match;
        }
        return null;
    }

    internal void Remove(Component component) => _components.Remove(component);

    internal override void OnDestroyed()
    {
        foreach (var component in _components.ToArray()) Destroy(component);
        base.OnDestroyed();
    }
}

public class Component : Object
{
    private GameObject _gameObject;

    protected Component(IntPtr pointer) : base(pointer)
    {
    }

    public GameObject gameObject => _gameObject;
    public Transform transform => _gameObject?.transform;

    internal void Attach(GameObject owner)
    {
        _gameObject = owner;
        name = owner.name;
    }

    internal override void OnDestroyed()
    {
        base.OnDestroyed();
        _gameObject?.Remove(this);
    }
}

public sealed class Transform : Component
{
    internal Transform(GameObject owner) : base(NextPointer()) => Attach(owner);

    public Vector3 position { get; set; }
}

public class Behaviour : Component
{
    protected Behaviour(IntPtr pointer) : base(pointer)
    {
    }

    public bool isActiveAndEnabled => IsNativeObjectAlive(this) && gameObject != null && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    public MonoBehaviour(IntPtr p) : base(p)
    {
    }

    internal void Call(string message)
    {
        var method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null, Type.EmptyTypes, null);
        method?.Invoke(this, null);
    }

    internal override void OnDestroyed()
    {
        base.OnDestroyed();
        Call("OnDestroy");
    }
}

public sealed class AudioClip : Object
{
    private float[] _data;
    private int _frequency;

    private AudioClip()
    {
    }

    public int channels { get; private set; }
    public int samples { get; private set; }
    public float length => _frequency > 0 ? (float)samples / _frequency : 0f;

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
    {
        if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) return null;
        return new AudioClip
        {
            name = name,
            samples = lengthSamples,
            channels = channels,
            _frequency = frequency,
            _data = new float[lengthSamples * channels],
        };
    }

    public static bool SetData(AudioClip clip, Il2CppStructArray<float> data, int numsamples, int samplesOffset) =>
        clip != null && clip.Write(data, Math.Min(numsamples, data?.Length ?? 0), samplesOffset);

    public bool SetData(Il2CppStructArray<float> data, int offsetSamples) =>
        Write(data, data?.Length ?? 0, offsetSamples);

    private bool Write(Il2CppStructArray<float> data, int count, int offset)
    {
        if (!IsNativeObjectAlive(this) || data == null || offset < 0 || offset * channels + count > _data.Length) return false;
        for (int i = 0; i < count; i++) _data[offset * channels + i] = data[i];
        return true;
    }
}

public sealed class AudioSource : Behaviour
{
    private double _startedAt;
    private bool _playing;

    public AudioSource(IntPtr pointer) : base(pointer)
    {
    }

    public AudioClip clip { get; set; }
    public bool ignoreListenerPause { get; set; }
    public bool loop { get; set; }
    public bool mute { get; set; }
    public bool playOnAwake { get; set; }
    public float spatialBlend { get; set; }
    public float volume { get; set; } = 1f;

    public bool isPlaying => _playing && IsNativeObjectAlive(this) && clip != null && (loop || Elapsed < clip.length);

    public float time => isPlaying ? (loop ? (float)(Elapsed % clip.length) : (float)Elapsed) : 0f;

    private double Elapsed => Time.realtimeSinceStartup - _startedAt;

    public void Play()
    {
        _startedAt = Time.realtimeSinceStartup;
        _playing = true;
    }

    public void Stop() => _playing = false;
}

public sealed class AudioListener : Behaviour
{
    public AudioListener(IntPtr pointer) : base(pointer)
    {
    }

    public static bool pause { get; set; }
    public static float volume { get; set; } = 1f;
}

public static class AudioSettings
{
    /// <summary>
    /// These values are fixed here (stereo, 48000 Hz, audio on), while Unity reports the running
    /// audio system's settings.
    /// </summary>
    public static AudioSpeakerMode driverCapabilities => AudioSpeakerMode.Stereo;
    public static int outputSampleRate => 48000;
    public static AudioSpeakerMode speakerMode => AudioSpeakerMode.Stereo;
    public static bool unityAudioDisabled => false;
}

public static class Application
{
    /// <summary>
    /// This is always true here, while Unity reports whether the player window has focus.
    /// </summary>
    public static bool isFocused => true;
}

public static class Mathf
{
    public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
}

public static class Time
{
    public static int frameCount { get; internal set; }
    /// <summary>
    /// This advances only by PlayerLoop.RunFrame's delta, not with the wall clock as in Unity, so
    /// AudioSource playback ends only as frames are run.
    /// </summary>
    public static float realtimeSinceStartup { get; internal set; }
    /// <summary>
    /// Nothing here reads timeScale, so setting it has no effect, while Unity scales game time by
    /// it, though not realtimeSinceStartup.
    /// </summary>
    public static float timeScale { get; set; } = 1f;
}

/// <summary>
/// The host's part of the engine: one frame advances the clock, counts the frame and calls
/// Update() on every live MonoBehaviour.
/// </summary>
public static class PlayerLoop
{
    public static void RunFrame(float deltaSeconds)
    {
        Time.realtimeSinceStartup += deltaSeconds;
        Time.frameCount++;
        foreach (var obj in Object.Snapshot())
        {
            if (obj is MonoBehaviour behaviour && behaviour.isActiveAndEnabled) behaviour.Call("Update");
        }
    }
}
