// Stand-in for the Unity engine, written for this plug-in's tests and example.
// UnityEngine.Engine is the host's part and has no Unity equivalent: the example and the tests call Engine.Step / Run /
// Reset / LoadScene to run frames, and Input.Press / Hold / Type to press keys. The rest of this file stands in for
// Unity's Time, Input, KeyCode, Cursor, Application, Debug, Resources, and the Events and SceneManagement namespaces.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, float at)> _doomed = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();

        // One frame: time moves on, pending Starts run, then Update on every active enabled MonoBehaviour, the coroutines
        // that wait for the next frame, LateUpdate, Application.onBeforeRender, the end-of-frame coroutines; then this
        // frame's key-downs and typed text are cleared.
        public static void Step(float deltaTime = 0.05f)
        {
            Time.Advance(deltaTime);
            Input.BeginFrame();
            DestroyDue();
            MonoBehaviour[] all = _behaviours.ToArray();
            foreach (MonoBehaviour mb in all)
            {
                if (Runs(mb) && !mb._started)
                {
                    mb._started = true;
                    Send(mb, "Start");
                }
            }
            foreach (MonoBehaviour mb in all)
            {
                if (Runs(mb) && mb._started)
                {
                    Send(mb, "Update");
                }
            }
            ResumeCoroutines(false);
            DestroyDue();
            foreach (MonoBehaviour mb in all)
            {
                if (Runs(mb) && mb._started)
                {
                    Send(mb, "LateUpdate");
                }
            }
            DestroyDue();
            try
            {
                Application.RaiseBeforeRender();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            ResumeCoroutines(true);
            DestroyDue();
            Input.EndFrame();
            _behaviours.RemoveAll(mb => mb._destroyed);
        }

        public static void Run(float seconds, float deltaTime = 0.05f)
        {
            int frames = Math.Max(1, (int)Math.Ceiling(seconds / deltaTime - 1e-4));
            for (int i = 0; i < frames; i++)
            {
                Step(deltaTime);
            }
        }

        // A fresh start for the next test: every scene object and asset destroyed, time and input cleared.
        // SceneManager.sceneLoaded keeps its subscribers, since a plug-in subscribes only once.
        public static void Reset()
        {
            Object.DestroyAll();
            _behaviours.Clear();
            _coroutines.Clear();
            _doomed.Clear();
            Time.Reset();
            Input.Reset();
            Shader.Reset();
            RenderTexture.active = null;
            Cursor.visible = true;
        }

        // Raises SceneManager.sceneLoaded for the one scene, as Unity does once a scene has loaded.
        public static void LoadScene() => SceneManager.RaiseLoaded();

        // Marks a GameObject (with its hierarchy) as an asset, as a prefab is: not in the scene (scene.IsValid() is false),
        // not found by FindObjectsOfType, no messages; Resources.FindObjectsOfTypeAll and Instantiate still see it.
        public static void MarkAsset(GameObject go)
        {
            go._isAsset = true;
        }

        private static bool Runs(MonoBehaviour mb) =>
            !mb._destroyed && mb._awoken && mb._enabled && mb._gameObject != null && mb._gameObject.activeInHierarchy && !mb._gameObject.IsAsset();

        internal static void Track(MonoBehaviour mb) => _behaviours.Add(mb);

        // ---- messages ----

        // The parameterless instance method of that name, whatever its access, on the type or a base below MonoBehaviour.
        internal static MethodInfo FindMessage(Type type, string name)
        {
            if (_messages.TryGetValue((type, name), out MethodInfo m))
            {
                return m;
            }
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null)
                {
                    break;
                }
            }
            _messages[(type, name)] = m;
            return m;
        }

        // Calls the message if the behaviour has it; an exception is logged as Unity logs it and the caller goes on.
        internal static bool Send(MonoBehaviour mb, string name)
        {
            MethodInfo m = FindMessage(mb.GetType(), name);
            if (m == null)
            {
                return false;
            }
            try
            {
                if (m.Invoke(mb, null) is IEnumerator routine && mb._gameObject != null && mb._gameObject.activeInHierarchy)
                {
                    StartCoroutine(mb, routine);
                }
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            return true;
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine(owner, routine);
            // As in Unity, a coroutine runs up to its first yield at once.
            Advance(c);
            if (!c._done)
            {
                _coroutines.Add(c);
            }
            return c;
        }

        // Resumes the coroutines due: after Update (next frame, times, conditions) or at the end of the frame.
        private static void ResumeCoroutines(bool endOfFrame)
        {
            foreach (Coroutine c in _coroutines.ToArray())
            {
                if (c._done)
                {
                    continue;
                }
                if (c._owner._destroyed || c._owner._gameObject == null || !c._owner._gameObject.activeInHierarchy)
                {
                    c._done = true;
                    continue;
                }
                bool due;
                switch (c._waitKind)
                {
                    case 0: due = !endOfFrame; break;
                    case 1: due = endOfFrame; break;
                    case 2: due = !endOfFrame && Time.time >= c._waitUntilTime - 1e-5f; break;
                    default: due = !endOfFrame && (c._waitFor == null || c._waitFor._done); break;
                }
                if (due)
                {
                    Advance(c);
                }
            }
            _coroutines.RemoveAll(c => c._done);
        }

        // Runs the coroutine to its next yield and notes what it waits for.
        private static void Advance(Coroutine c)
        {
            while (c._stack.Count > 0)
            {
                IEnumerator top = c._stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    c._done = true;
                    return;
                }
                if (!more)
                {
                    c._stack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    // A nested routine runs at once, and its caller goes on when it ends.
                    c._stack.Push(nested);
                    continue;
                }
                c._waitFor = null;
                switch (y)
                {
                    case WaitForEndOfFrame _:
                        c._waitKind = 1;
                        break;
                    case WaitForSeconds w:
                        c._waitKind = 2;
                        c._waitUntilTime = Time.time + w._seconds;
                        break;
                    case Coroutine other:
                        c._waitKind = 3;
                        c._waitFor = other;
                        break;
                    default:
                        c._waitKind = 0;
                        break;
                }
                return;
            }
            c._done = true;
        }

        // ---- delayed Destroy ----

        internal static void DestroyLater(Object obj, float delay) => _doomed.Add((obj, Time.time + delay));

        private static void DestroyDue()
        {
            foreach ((Object obj, float at) in _doomed.ToArray())
            {
                if (Time.time >= at - 1e-5f)
                {
                    _doomed.Remove((obj, at));
                    Object.Kill(obj);
                }
            }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
        }

        internal static void Reset()
        {
            time = 0f;
            deltaTime = 0f;
            unscaledTime = 0f;
            realtimeSinceStartup = 0f;
            frameCount = 0;
            timeScale = 1f;
        }
    }

    // Keys as the host presses them: Press makes a key go down in the next frame (and be held during it), Hold keeps it
    // down or lets it go, Type gives the next frame's inputString.
    public static class Input
    {
        private static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _pendingDown = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _pendingPress = new HashSet<KeyCode>();
        private static string _pendingText = "";

        public static string inputString { get; private set; } = "";
        public static bool GetKey(KeyCode key) => _held.Contains(key) || _pressed.Contains(key);
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);
        // Host: the key goes down in the next frame and is held during that frame only.
        public static void Press(KeyCode key)
        {
            _pendingDown.Add(key);
            _pendingPress.Add(key);
        }

        // Host: the key goes down (in the next frame) and stays held, or is let go.
        public static void Hold(KeyCode key, bool down)
        {
            if (down)
            {
                if (_held.Add(key))
                {
                    _pendingDown.Add(key);
                }
            }
            else
            {
                _held.Remove(key);
            }
        }

        // Host: text typed, seen as inputString in the next frame.
        public static void Type(string text) => _pendingText += text ?? "";

        internal static void BeginFrame()
        {
            _down.Clear();
            _down.UnionWith(_pendingDown);
            _pendingDown.Clear();
            _pressed.UnionWith(_pendingPress);
            _pendingPress.Clear();
            inputString = _pendingText;
            _pendingText = "";
        }

        internal static void EndFrame()
        {
            // A pressed key (not held) is let go after its frame.
            _pressed.ExceptWith(_down);
            _down.Clear();
            inputString = "";
        }

        internal static void Reset()
        {
            _held.Clear();
            _down.Clear();
            _pressed.Clear();
            _pendingDown.Clear();
            _pendingPress.Clear();
            _pendingText = "";
            inputString = "";
        }
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Clear = 12,
        Return = 13,
        Pause = 19,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        Insert = 277, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5,
        JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9,
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    public static class Application
    {
        public static event UnityAction onBeforeRender;

        internal static void RaiseBeforeRender() => onBeforeRender?.Invoke();
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    public static class Resources
    {
        // Every live object of the type: scene objects active or not, and assets (bundle models, meshes, materials, textures).
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (Object o in Object.Live(typeof(T), false))
            {
                found.Add((T)o);
            }
            return found.ToArray();
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int _handle;

        public bool IsValid() => _handle != 0;
        public static bool operator ==(Scene a, Scene b) => a._handle == b._handle;
        public static bool operator !=(Scene a, Scene b) => a._handle != b._handle;
        public override bool Equals(object o) => o is Scene s && s._handle == _handle;
        public override int GetHashCode() => _handle;
    }

    public enum LoadSceneMode
    {
        Single,
        Additive,
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        // The one scene of this stand-in; every scene object belongs to it.
        public static Scene GetActiveScene() => new Scene { _handle = 1 };

        internal static void RaiseLoaded() => sceneLoaded?.Invoke(GetActiveScene(), LoadSceneMode.Single);
    }
}
