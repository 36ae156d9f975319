// Part of the stand-in for the Unity engine (not rebuilt; only the members the project calls, plus the driving part a host uses).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The driving part: a host builds the scene, sets Screen and Input, and calls step
    /// once a frame. Exceptions from scripts are not caught: they leave step at once (a coroutine
    /// that throws is dropped first).</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> _objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        internal static bool _endOfFrameBegun;
        private static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>One frame: Time and Input, Start on scripts not started yet, Update, coroutines
        /// that are due, OnGUI, end-of-frame coroutines; then one-frame input is cleared.</summary>
        public static void step(float deltaTime)
        {
            _endOfFrameBegun = false;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            Input.beginFrame();
            foreach (var behaviour in _behaviours.ToArray())
            {
                if (!behaviour._started)
                {
                    behaviour._started = true;
                    send(behaviour, "Start");
                }
            }
            sendAll("Update");
            resumeCoroutines(false);
            sendAll("OnGUI");
            _endOfFrameBegun = true;
            resumeCoroutines(true);
            Input.endFrame();
        }

        /// <summary>Empties the scene (objects, scripts, coroutines), sets Time to 0, clears Input
        /// and sets Screen back to 1024x768.</summary>
        public static void reset()
        {
            _objects.Clear();
            _behaviours.Clear();
            _coroutines.Clear();
            _endOfFrameBegun = false;
            Time.deltaTime = Time.time = 0f;
            Time.frameCount = 0;
            Input.reset();
            Screen.width = 1024;
            Screen.height = 768;
            GUI.skin = new GUISkin();
        }

        private static void sendAll(string message)
        {
            foreach (var behaviour in _behaviours.ToArray())
            {
                if (behaviour._started)
                {
                    send(behaviour, message);
                }
            }
        }

        // Each coroutine is looked at once a pass: one started or re-yielded in it waits for a later pass.
        private static void resumeCoroutines(bool endOfFrame)
        {
            foreach (var coroutine in _coroutines.ToArray())
            {
                if (!coroutine._finished && coroutine.due(endOfFrame))
                {
                    coroutine.advance();
                }
            }
            _coroutines.RemoveAll(c => c._finished);
        }

        /// <summary>Calls the script's parameterless method of that name (public or not), if any.</summary>
        internal static void send(MonoBehaviour behaviour, string message)
        {
            var key = (behaviour.GetType(), message);
            if (!_messages.TryGetValue(key, out MethodInfo method))
            {
                _messages[key] = method = findMethod(key.Item1, message, null, 0);
            }
            if (method != null)
            {
                invoke(method, behaviour, null);
            }
        }

        /// <summary>An instance method of the type or its bases with argCount parameters (when 1,
        /// one that accepts arg).</summary>
        internal static MethodInfo findMethod(Type type, string name, object arg, int argCount)
        {
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (var method in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var parameters = method.GetParameters();
                    if (method.Name == name && parameters.Length == argCount && (argCount == 0 || parameters[0].ParameterType.IsInstanceOfType(arg)))
                    {
                        return method;
                    }
                }
            }
            return null;
        }

        internal static object invoke(MethodInfo method, object target, object[] args) => method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);
    }

    public sealed class WaitForSeconds
    {
        internal readonly float _seconds;

        public WaitForSeconds(float seconds)
        {
            _seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame
    {
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour _owner;
        internal readonly string _methodName;
        internal bool _finished;
        private readonly IEnumerator _routine;
        private bool _running;
        private bool _stopRequested;
        private object _wait;
        private int _resumeFrame;
        private float _resumeTime;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            _owner = owner;
            _routine = routine;
            _methodName = methodName;
        }

        internal void stop()
        {
            _stopRequested = true;
            _finished |= !_running;
        }

        internal bool due(bool endOfFrame)
        {
            if (_wait is WaitForEndOfFrame || endOfFrame)
            {
                return endOfFrame && _wait is WaitForEndOfFrame && Time.frameCount >= _resumeFrame;
            }
            if (_wait is WaitForSeconds)
            {
                return Time.time + 1e-4f >= _resumeTime;
            }
            return Time.frameCount >= _resumeFrame;
        }

        /// <summary>Runs the routine on to its next yield and notes what it waits for.</summary>
        internal void advance()
        {
            bool more;
            _running = true;
            try
            {
                more = _routine.MoveNext();
            }
            catch
            {
                _finished = true;
                throw;
            }
            finally
            {
                _running = false;
            }
            _finished = !more || _stopRequested;
            _wait = _finished ? null : _routine.Current;
            _resumeTime = _wait is WaitForSeconds seconds ? Time.time + seconds._seconds : 0f;
            // Null and anything unknown: the next frame. End of frame: this one, unless its end is under way.
            _resumeFrame = _wait is WaitForEndOfFrame && !Engine._endOfFrameBegun ? Time.frameCount : Time.frameCount + 1;
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>Set by the host; Engine.reset sets 1024x768 again.</summary>
    public static class Screen
    {
        public static int width { get; set; } = 1024;
        public static int height { get; set; } = 768;
    }

    public static class Application
    {
        /// <summary>&lt;temp&gt;/BIMUnity/Cache, created when read.</summary>
        public static string temporaryCachePath => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "BIMUnity", "Cache")).FullName;
    }

    /// <summary>One line a message on stderr, so that stdout stays for the host's messages.</summary>
    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogFormat(string format, params object[] args) => Console.Error.WriteLine(string.Format(format, args));
    }
}
