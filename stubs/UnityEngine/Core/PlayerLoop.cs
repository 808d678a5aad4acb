// Stand-in for the Unity engine's player loop, main-thread synchronization context, Time, Input and
// coroutines. The start (host/) drives it: PlayerLoop.Initialize once, RunFrame repeatedly, Quit.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Stand-in only. Frames are paced about 16 ms apart, so waiting in the start means running frames.
    /// </summary>
    public static class PlayerLoop
    {
        internal class Invoke
        {
            internal MonoBehaviour owner;
            internal string method;
            internal float next, rate;
        }

        private const double FrameSeconds = 1 / 60.0;
        internal static readonly List<GameObject> _gameObjects = new List<GameObject>();
        internal static readonly List<ScriptableObject> _assets = new List<ScriptableObject>();
        internal static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        internal static readonly List<Invoke> _invokes = new List<Invoke>();
        private static readonly List<Behaviour> _behaviours = new List<Behaviour>();
        private static readonly List<MonoBehaviour> _pendingStart = new List<MonoBehaviour>();
        private static readonly List<Object> _toDestroy = new List<Object>();
        private static readonly Stopwatch _clock = Stopwatch.StartNew();
        private static UnitySynchronizationContext _context = new UnitySynchronizationContext();
        private static Thread _mainThread;
        private static double _lastFrame = -1;

        internal static bool IsMainThread => Thread.CurrentThread == _mainThread;
        internal static double Now => _clock.Elapsed.TotalSeconds;

        /// <summary>
        /// The calling thread becomes the main thread and gets the synchronization context.
        /// </summary>
        public static void Initialize()
        {
            _mainThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(_context);
        }

        /// <summary>
        /// Thread-safe; the action runs in the next frame on the main thread.
        /// </summary>
        public static void Post(Action action) => _context.Post(_ => action(), null);

        /// <summary>
        /// One frame: Start before a behaviour's first Update (OnApplicationFocus(true) in the first
        /// frame), Update, coroutines, repeating invokes, posted work, then this frame's Destroy calls.
        /// </summary>
        public static void RunFrame()
        {
            double now = Now;
            if (_lastFrame >= 0)
            {
                double wait = _lastFrame + FrameSeconds - now;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
                now = Now;
                Time.deltaTime = (float)(now - _lastFrame);
            }
            _lastFrame = now;
            Time.time = (float)now;
            Time.frameCount++;
            Input.NextFrame();

            foreach (var mb in _pendingStart.ToArray())
            {
                if (mb._destroyed) _pendingStart.Remove(mb);
                if (!mb.isActiveAndEnabled || mb._started) continue;
                _pendingStart.Remove(mb);
                mb._started = true;
                if (mb.SendMessage("Start") is IEnumerator routine) mb.StartCoroutine(routine);
            }
            if (Time.frameCount == 1) SendToAll("OnApplicationFocus", true);
            foreach (var b in _behaviours.ToArray())
            {
                if (b is MonoBehaviour mb && mb._started && mb.isActiveAndEnabled) mb.SendMessage("Update");
            }
            foreach (var c in _coroutines.ToArray())
            {
                if (c._lastFrame != Time.frameCount) c.Step();
            }
            _coroutines.RemoveAll(c => c.done);
            foreach (var i in _invokes.ToArray())
            {
                if (!i.owner) _invokes.Remove(i);
                else if (Time.time >= i.next)
                {
                    i.next += i.rate;
                    Messages.Send(i.owner, i.method, null);
                }
            }
            _context.RunPending();
            Object[] doomed;
            lock (_toDestroy)
            {
                doomed = _toDestroy.ToArray();
                _toDestroy.Clear();
            }
            foreach (var o in doomed) o.DestroyNow();
            _behaviours.RemoveAll(b => b._destroyed);
        }

        /// <summary>
        /// Sends OnApplicationQuit to every live behaviour, raises Application.quitting, saves
        /// PlayerPrefs, then destroys every object (OnDisable, OnDestroy) and every ScriptableObject.
        /// </summary>
        public static void Quit()
        {
            SendToAll("OnApplicationQuit");
            Application.RaiseQuitting();
            PlayerPrefs.Save();
            foreach (var go in _gameObjects.ToArray())
            {
                if (go.transform.parent == null) go.DestroyNow();
            }
            foreach (var so in _assets.ToArray()) so.DestroyNow();
        }

        private static void SendToAll(string message, params object[] args)
        {
            foreach (var b in _behaviours.ToArray())
            {
                if (b is MonoBehaviour && !b._destroyed && b.gameObject.activeInHierarchy) b.SendMessage(message, args);
            }
        }

        internal static void Register(Behaviour b) => _behaviours.Add(b);

        internal static void QueueStart(MonoBehaviour mb)
        {
            if (!_pendingStart.Contains(mb)) _pendingStart.Add(mb);
        }

        /// <summary>
        /// Locked: finalizers (FMYUVEncoder's) destroy from their own thread.
        /// </summary>
        internal static void QueueDestroy(Object o)
        {
            lock (_toDestroy)
            {
                if (!_toDestroy.Contains(o)) _toDestroy.Add(o);
            }
        }
    }

    /// <summary>
    /// Like Unity's: work posted from any thread runs on the main thread in the next frame.
    /// </summary>
    internal sealed class UnitySynchronizationContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<KeyValuePair<SendOrPostCallback, object>> _queue = new ConcurrentQueue<KeyValuePair<SendOrPostCallback, object>>();

        public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue(new KeyValuePair<SendOrPostCallback, object>(d, state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (PlayerLoop.IsMainThread)
            {
                d(state);
                return;
            }
            using (var done = new ManualResetEventSlim())
            {
                Post(s =>
                {
                    try { d(s); }
                    finally { done.Set(); }
                }, state);
                done.Wait();
            }
        }

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>
        /// Runs what was queued before this call; work queued meanwhile waits for the next frame.
        /// </summary>
        internal void RunPending()
        {
            for (int n = _queue.Count; n > 0 && _queue.TryDequeue(out var work); n--)
            {
                try
                {
                    work.Key(work.Value);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1 / 60f;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)PlayerLoop.Now;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float _seconds;

        public WaitForSeconds(float seconds) => _seconds = seconds;
    }

    /// <summary>
    /// Resumes after `yield return null` (next frame), WaitForSeconds, a nested IEnumerator or
    /// Coroutine (when it ends); other yielded values wait one frame. Ends with its owner's object.
    /// </summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        private readonly IEnumerator _routine;
        internal bool done;
        internal int _lastFrame;
        private float _resumeAt;
        private Coroutine _waitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            _routine = routine;
        }

        internal void Step()
        {
            _lastFrame = Time.frameCount;
            if (!owner) done = true;
            if (done || _waitFor != null && !_waitFor.done || Time.time < _resumeAt) return;
            try
            {
                done = !_routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                done = true;
            }
            if (done) return;
            object y = _routine.Current;
            _waitFor = y as Coroutine ?? (y is IEnumerator nested ? owner.StartCoroutine(nested) : null);
            _resumeAt = y is WaitForSeconds w ? Time.time + w._seconds : 0;
        }
    }

    public static class Input
    {
        private static readonly Queue<KeyValuePair<KeyCode, bool>> _events = new Queue<KeyValuePair<KeyCode, bool>>();
        private static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>(), _down = new HashSet<KeyCode>(), _up = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; private set; }
        public static bool GetKey(KeyCode key) => _held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => _up.Contains(key);

        /// <summary>
        /// Stand-in only, thread-safe: takes effect at the next frame. A press and release queued
        /// together give the press in one frame and the release in the next.
        /// </summary>
        public static void SetKey(KeyCode key, bool pressed)
        {
            lock (_events) _events.Enqueue(new KeyValuePair<KeyCode, bool>(key, pressed));
        }

        /// <summary>
        /// Stand-in only: the pointer in screen pixels, effective at once.
        /// </summary>
        public static void SetMousePosition(Vector3 position) => mousePosition = position;

        internal static void NextFrame()
        {
            _down.Clear();
            _up.Clear();
            lock (_events)
            {
                while (_events.Count > 0)
                {
                    var e = _events.Peek();
                    if (_down.Contains(e.Key) || _up.Contains(e.Key)) break;
                    _events.Dequeue();
                    if (e.Value ? _held.Add(e.Key) : _held.Remove(e.Key)) (e.Value ? _down : _up).Add(e.Key);
                }
            }
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }
}
