// Stand-in for the Unity engine (UnityEngine): the frame loop, the simulated clock (Time),
// coroutines and the end-of-frame destroy queue. Plain code so the plugin can run without Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    // The host program drives this: nothing moves until it calls RunFrame, once per frame. Each frame
    // advances game time by Step, then runs Start, Update, the coroutines, LateUpdate and the
    // destroy queue, in that order.
    public static class Engine
    {
        internal const float Step = 0.05f;

        internal static int FrameCount { get; private set; }

        // Game time in seconds, kept as a double so a long run doesn't drift.
        internal static double Now;

        // Live components in creation order, and the two kinds the loop and the physics walk.
        internal static readonly List<Component> Components = new List<Component>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Collider> Colliders = new List<Collider>();

        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Object, double>> DestroyQueue = new List<KeyValuePair<Object, double>>();

        public static void RunFrame()
        {
            Now += Step;
            FrameCount++;

            // Behaviours added during the frame wait for the next one; those destroyed meanwhile
            // are skipped by CanRun.
            MonoBehaviour[] frame = Behaviours.ToArray();
            foreach (MonoBehaviour b in frame)
            {
                if (!b.CanRun || b.started) continue;
                b.started = true;
                b.Send("Start");
            }
            foreach (MonoBehaviour b in frame)
            {
                if (b.CanRun && b.started) b.Send("Update");
            }

            foreach (Coroutine c in Coroutines.ToArray())
            {
                // Unity stops the coroutines of an inactive object, even one started while it was
                // already inactive.
                if (!c.owner.gameObject.activeInHierarchy) c.Stop();
                else if (c.Ready) c.Step();
            }
            Coroutines.RemoveAll(c => c.done);

            foreach (MonoBehaviour b in frame)
            {
                if (b.CanRun && b.started) b.Send("LateUpdate");
            }

            RunDestroyQueue();
        }

        internal static void Register(Component c)
        {
            Components.Add(c);
            if (c is MonoBehaviour mb) Behaviours.Add(mb);
            if (c is Collider col) Colliders.Add(col);
        }

        internal static void Unregister(Component c)
        {
            Components.Remove(c);
            if (c is MonoBehaviour mb) Behaviours.Remove(mb);
            if (c is Collider col) Colliders.Remove(col);
        }

        internal static void QueueDestroy(Object obj, double at)
        {
            DestroyQueue.Add(new KeyValuePair<Object, double>(obj, at));
        }

        // Everything due is destroyed; OnDestroy may queue more, which goes in the same pass when
        // it is due too.
        private static void RunDestroyQueue()
        {
            while (true)
            {
                var due = DestroyQueue.Where(e => e.Value <= Now).ToList();
                if (due.Count == 0) return;
                DestroyQueue.RemoveAll(e => e.Value <= Now);
                foreach (var e in due) Object.DestroyNow(e.Key);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            Coroutines.Add(c);
            // As in Unity, the routine runs at once up to its first yield.
            c.Step();
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in Coroutines.ToArray())
            {
                if (ReferenceEquals(c.owner, owner)) c.Stop();
            }
        }

        // Unity's own log line for an exception that escaped a message or a coroutine.
        internal static void LogException(Exception e)
        {
            Console.Out.WriteLine("[Error  : Unity Log] " + e.GetType().Name + ": " + e.Message);
            Console.Out.WriteLine(e.StackTrace);
        }
    }

    public static class Time
    {
        public static float time => (float)Engine.Now;

        public static float deltaTime => Engine.Step;

        // There is no real clock here: the simulated one stands in for it.
        public static float realtimeSinceStartup => (float)Engine.Now;
    }

    public class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal bool done;

        // Nested routines sit on top of the one that yielded them and run first.
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private int _lastFrame = -1;
        private bool _running;
        private double _resumeAt = double.NegativeInfinity;
        private Coroutine _waitFor;
        private AsyncOperation _waitOp;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            _stack.Push(routine);
        }

        // A routine moves at most once a frame, and only when what it yielded is over.
        internal bool Ready => !done && _lastFrame != Engine.FrameCount && Engine.Now >= _resumeAt
            && (_waitFor == null || _waitFor.done) && (_waitOp == null || _waitOp.isDone);

        internal void Step()
        {
            _lastFrame = Engine.FrameCount;
            _resumeAt = double.NegativeInfinity;
            _waitFor = null;
            _waitOp = null;
            _running = true;
            try
            {
                Advance();
            }
            catch (Exception e)
            {
                Engine.LogException(e);
                done = true;
            }
            finally
            {
                _running = false;
            }
            // A routine stopped while it ran (by itself, or by its object being destroyed) is
            // disposed only now that it is no longer running.
            if (done) DisposeAll();
        }

        // Disposing runs the routines' finally blocks, innermost first. A running routine can't be
        // disposed safely, so one stopped from inside is disposed when its step ends.
        internal void Stop()
        {
            if (done) return;
            done = true;
            if (!_running) DisposeAll();
        }

        private void Advance()
        {
            while (true)
            {
                IEnumerator top = _stack.Peek();
                bool more = top.MoveNext();
                if (done) return;
                if (!more)
                {
                    _stack.Pop();
                    if (_stack.Count == 0)
                    {
                        done = true;
                        return;
                    }
                    // A finished sub routine hands straight back to the one that yielded it.
                    continue;
                }
                object yielded = top.Current;
                if (yielded is IEnumerator sub)
                {
                    _stack.Push(sub);
                    continue;
                }
                if (yielded is WaitForSeconds wait) _resumeAt = Engine.Now + wait.seconds;
                else if (yielded is Coroutine other) _waitFor = other;
                else if (yielded is AsyncOperation op) _waitOp = op;
                return;
            }
        }

        private void DisposeAll()
        {
            while (_stack.Count > 0)
            {
                try
                {
                    (_stack.Pop() as IDisposable)?.Dispose();
                }
                catch (Exception e)
                {
                    Engine.LogException(e);
                }
            }
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    // An operation that finishes at a given frame; the only ones here are web requests.
    public class AsyncOperation
    {
        private readonly int _doneAtFrame;

        internal AsyncOperation(int doneAtFrame)
        {
            _doneAtFrame = doneAtFrame;
        }

        public bool isDone => Engine.FrameCount >= _doneAtFrame;
    }
}
