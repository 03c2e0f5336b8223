// Stand-in for the Unity engine (not Unity): objects, the player loop, coroutines, prefs and the value types src/ uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; }

        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed)
            {
                return;
            }

            if (obj is GameObject go)
            {
                go.components.ForEach(Destroy);
            }
            else if (obj is MonoBehaviour behaviour)
            {
                StandIn.Send(behaviour, "OnDisable");
                StandIn.Send(behaviour, "OnDestroy");
                StandIn.Live.Remove(behaviour);
                StandIn.Coroutines.ForEach(c => c.done |= c.owner == behaviour);
            }

            obj.destroyed = true;
        }

        public static T FindFirstObjectByType<T>() where T : Object => StandIn.Live.OfType<T>().FirstOrDefault();

        // Like Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) =>
            ReferenceEquals(a, b) || (a is null ? b.destroyed : b is null && a.destroyed);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<MonoBehaviour> components = new List<MonoBehaviour>();

        public GameObject(string name) => this.name = name;

        /// <summary>Adds the component and sends it Awake, then OnEnable, as Unity does.</summary>
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var component = new T { name = name };
            components.Add(component);
            StandIn.Live.Add(component);
            StandIn.Send(component, "Awake");
            StandIn.Send(component, "OnEnable");
            return component;
        }
    }

    public class MonoBehaviour : Object
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            StandIn.Coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine.done ? null : coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine.done = true;
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    /// <summary>A running routine: nested IEnumerators run on its stack; yielded waits hold it until they are met.</summary>
    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal bool done;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private object _wait;
        private float _waitUntil;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            _stack.Push(routine);
        }

        internal void Step()
        {
            while (!done && Ready())
            {
                var top = _stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    done = true;
                    return;
                }

                _wait = null;
                if (!more)
                {
                    _stack.Pop();
                    done = _stack.Count == 0;
                    continue;
                }

                if (top.Current is IEnumerator nested)
                {
                    _stack.Push(nested);
                    continue;
                }

                _wait = top.Current ?? this;
                var seconds = (top.Current as WaitForSeconds)?.seconds ?? (top.Current as WaitForSecondsRealtime)?.seconds ?? 0f;
                _waitUntil = Time.realtimeSinceStartup + seconds;
                return;
            }
        }

        // A plain yield (null, end of frame) resumes on the next step, which is the next frame.
        private bool Ready() => _wait switch
        {
            AsyncOperation op => op.isDone,
            Coroutine other when other != this => other.done,
            WaitForSeconds _ or WaitForSecondsRealtime _ => Time.realtimeSinceStartup >= _waitUntil,
            _ => true,
        };
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSecondsRealtime(float seconds) => this.seconds = seconds;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public class AsyncOperation : YieldInstruction
    {
        private volatile bool _isDone;

        public bool isDone
        {
            get => _isDone;
            internal set => _isDone = value;
        }
    }

    /// <summary>
    /// What the Unity player does around the scripts: steps frames (Update, coroutines, OnGUI) and hands
    /// them the input of a person (keys, clicks, typed text, the microphone).
    /// </summary>
    public static class StandIn
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly Stopwatch Clock = Stopwatch.StartNew();
        internal static float TimeSkipped;
        private static readonly Dictionary<(System.Type, string), MethodInfo> Messages = new Dictionary<(System.Type, string), MethodInfo>();

        /// <summary>One frame: the microphone, Update on each component, the coroutines, then OnGUI.</summary>
        public static void Frame()
        {
            Input.BeginFrame();
            Windows.Speech.DictationRecognizer.Pump();
            foreach (var behaviour in Live.ToArray())
            {
                Send(behaviour, "Update");
            }

            foreach (var coroutine in Coroutines.ToArray())
            {
                coroutine.Step();
            }

            Coroutines.RemoveAll(c => c.done);
            GUI.BeginPass();
            foreach (var behaviour in Live.ToArray())
            {
                Send(behaviour, "OnGUI");
            }

            GUI.EndPass();
        }

        public static void Press(KeyCode key) => Input.Pending.Add(key);

        /// <summary>Clicks, in the next OnGUI pass, the button, toggle or grid cell showing this text (or starting with it).</summary>
        public static void Click(string text) => GUI.clickRequest = text;

        /// <summary>Puts text into the control numbered as in <see cref="Screen"/> (a text field or area), which takes focus.</summary>
        public static void Type(int control, string text) => GUI.typeRequest = (control, text);

        public static void Slide(int control, float value) => GUI.slideRequest = (control, value);

        /// <summary>Sends Return to the focused control.</summary>
        public static void Enter() => GUI.enterRequest = true;

        /// <summary>The stand-in microphone hears these words.</summary>
        public static void Say(string words) => Windows.Speech.DictationRecognizer.Hear(words);

        public static bool MicrophonePlugged { get; set; } = true;

        /// <summary>What the last OnGUI pass drew, a numbered line a control.</summary>
        public static IReadOnlyList<string> Screen => GUI.lastScreen;

        public static string Clipboard => GUIUtility.systemCopyBuffer;

        /// <summary>Moves the clock on, as if that much time had passed.</summary>
        public static void SkipTime(float seconds) => TimeSkipped += seconds;

        internal static void Send(MonoBehaviour behaviour, string message)
        {
            var key = (behaviour.GetType(), message);
            if (!Messages.TryGetValue(key, out var method))
            {
                Messages[key] = method = key.Item1.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null);
            }

            try
            {
                method?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }

        public string menuName { get; set; }
    }

    public static class Time
    {
        public static float realtimeSinceStartup => (float)StandIn.Clock.Elapsed.TotalSeconds + StandIn.TimeSkipped;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);

        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);

        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);

        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);

        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);

        public static float Max(float a, float b) => Math.Max(a, b);

        public static int Max(int a, int b) => Math.Max(a, b);

        public static float Min(float a, float b) => Math.Min(a, b);

        public static int Min(int a, int b) => Math.Min(a, b);

        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);

        public static int FloorToInt(float f) => (int)Math.Floor(f);

        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), 1E-45f * 8f);
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;

        public static int height { get; set; } = 1080;
    }

    public static class SystemInfo
    {
        public const string unsupportedIdentifier = "n/a";

        public static string deviceName => Environment.MachineName;

        public static string deviceUniqueIdentifier =>
            File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : unsupportedIdentifier;

        public static int processorCount => Environment.ProcessorCount;
    }

    public enum NetworkReachability
    {
        NotReachable,
        ReachableViaCarrierDataNetwork,
        ReachableViaLocalAreaNetwork,
    }

    /// <summary>The player's folders live under HOME, read at each call, so a run can have a folder of its own.</summary>
    public static class Application
    {
        private static string Home => Environment.GetEnvironmentVariable("HOME") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        public static string persistentDataPath => Path.Combine(Home, ".config", "unity3d", "DesktopOverlay");

        public static string dataPath => Path.Combine(Home, "DesktopOverlay", "Overlay_Data");

        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");

        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;

        public static void OpenURL(string url) => Console.WriteLine("Opened in the browser: " + url);
    }

    /// <summary>Kept in a file under persistentDataPath: read when first used there, written by Save.</summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, string> _values;
        private static string _loadedFrom;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");

        private static Dictionary<string, string> Values
        {
            get
            {
                if (_loadedFrom != FilePath)
                {
                    _loadedFrom = FilePath;
                    _values = File.Exists(FilePath)
                        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
                        : new Dictionary<string, string>();
                }

                return _values;
            }
        }

        public static int GetInt(string key, int defaultValue) => Get(key, "i:", out var v) ? int.Parse(v) : defaultValue;

        public static void SetInt(string key, int value) => Values[key] = "i:" + value;

        public static float GetFloat(string key, float defaultValue) =>
            Get(key, "f:", out var v) ? float.Parse(v, System.Globalization.CultureInfo.InvariantCulture) : defaultValue;

        public static void SetFloat(string key, float value) => Values[key] = "f:" + value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

        public static string GetString(string key, string defaultValue) => Get(key, "s:", out var v) ? v : defaultValue;

        public static void SetString(string key, string value) => Values[key] = "s:" + value;

        public static bool HasKey(string key) => Values.ContainsKey(key);

        public static void DeleteKey(string key) => Values.Remove(key);

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Values));
        }

        private static bool Get(string key, string type, out string value)
        {
            value = Values.TryGetValue(key, out var stored) && stored.StartsWith(type, StringComparison.Ordinal) ? stored.Substring(2) : null;
            return value != null;
        }
    }

    /// <summary>Public fields of [Serializable] classes, through System.Text.Json.</summary>
    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        public static string ToJson(object obj) => JsonSerializer.Serialize(obj, obj.GetType(), Options);

        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
    }

    public static class Input
    {
        internal static readonly List<KeyCode> Pending = new List<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        /// <summary>True for the frame in which the key was pressed.</summary>
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        internal static void BeginFrame()
        {
            Down.Clear();
            Down.UnionWith(Pending);
            Pending.Clear();
        }
    }

    public static class Microphone
    {
        public static string[] devices => StandIn.MicrophonePlugged ? new[] { "Stand-in microphone" } : Array.Empty<string>();
    }

    public enum KeyCode
    {
        None = 0,
        Return = 13,
        Escape = 27,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        KeypadEnter = 271,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }
}
