// Stand-in for Unity's coroutines and yield instructions, stepped by the simulated player loop.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal CoroutineRunner.Phase phase;
        internal int frame;
        internal long tick;
        internal double until;
        internal Coroutine waitFor;
        internal Coroutine() { }
    }

    internal static class CoroutineRunner
    {
        internal enum Phase { Frame, Fixed, EndOfFrame }
        internal static readonly List<Coroutine> routines = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner?.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            routines.Add(c);
            Step(c);
            return c;
        }

        internal static void Stop(MonoBehaviour owner)
        {
            foreach (var c in routines) if (ReferenceEquals(c.owner, owner)) c.done = true;
        }

        internal static void Run(Phase phase)
        {
            foreach (var c in routines.ToArray()) if (!c.done && Ready(c, phase)) Step(c);
            routines.RemoveAll(c => c.done);
        }

        static bool Ready(Coroutine c, Phase phase)
        {
            if (c.phase != phase) return false;
            if (phase != Phase.Frame) return c.tick < EngineHost.tick;
            if (c.waitFor != null) return c.waitFor.done;
            return Time.frameCount > c.frame && Time.timeAsDouble + 1e-6 >= c.until;
        }

        /// <summary>Runs the coroutine up to its next wait; nested IEnumerators run inline.</summary>
        static void Step(Coroutine c)
        {
            while (true)
            {
                if (!c.owner || !c.owner.gameObject.activeInHierarchy) { c.done = true; return; }
                var top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { c.done = true; Debug.LogException(e, c.owner); return; }
                if (c.done) return;
                if (!more)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0)
                    {
                        c.done = true;
                        foreach (var w in routines.ToArray()) if (w.waitFor == c && !w.done) Step(w);
                        return;
                    }
                    continue;
                }
                object y = top.Current;
                c.phase = Phase.Frame; c.frame = Time.frameCount; c.until = 0; c.waitFor = null; c.tick = EngineHost.tick;
                switch (y)
                {
                    case WaitForSeconds w: c.until = Time.timeAsDouble + w.seconds; return;
                    case WaitForEndOfFrame _: c.phase = Phase.EndOfFrame; return;
                    case WaitForFixedUpdate _: c.phase = Phase.Fixed; return;
                    case Coroutine k: if (k.done) continue; c.waitFor = k; return;
                    case IEnumerator e: c.stack.Push(e); continue;
                    default: return;
                }
            }
        }
    }
}
