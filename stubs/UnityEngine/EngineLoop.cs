// Stand-in for the engine's player loop: the host advances time with Tick, which runs Start, Update, LateUpdate, coroutines and invokes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private sealed class Pending { public MonoBehaviour Owner; public string Method; public Action Action; public float At; public float Repeat; public bool Done; }

        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<Pending> Invokes = new List<Pending>();

        internal static void Track(MonoBehaviour mb) => Behaviours.Add(mb);
        internal static void Add(Coroutine c) => Coroutines.Add(c);
        internal static void Later(float seconds, Action action) => Invokes.Add(new Pending { Action = action, At = Time.time + seconds, Repeat = -1f });
        internal static void AddInvoke(MonoBehaviour owner, string method, float time, float repeat)
            => Invokes.Add(new Pending { Owner = owner, Method = method, At = Time.time + time, Repeat = repeat });
        internal static void CancelInvoke(MonoBehaviour owner, string method)
        {
            foreach (var p in Invokes) if (p.Owner == (object)owner && (method == null || p.Method == method)) p.Done = true;
        }
        internal static bool IsInvoking(MonoBehaviour owner, string method)
            => Invokes.Any(p => !p.Done && p.Owner == (object)owner && p.Method == method);
        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var c in Coroutines) if (c.m_owner == (object)owner && (routine == null || c.m_root == routine)) c.m_done = true;
        }

        public static void Tick(float seconds)
        {
            Time.Advance(seconds);
            Behaviours.RemoveAll(b => b.m_destroyed);
            var live = Behaviours.ToArray();
            foreach (var b in live)
                if (!b.m_started && Runs(b)) { b.m_started = true; b.CallMessage("Start"); }
            foreach (var b in live) if (Runs(b)) b.CallMessage("Update");
            foreach (var c in Coroutines.ToArray())
            {
                if (c.m_done || c.m_owner.m_destroyed || !c.m_owner.gameObject.activeInHierarchy) { c.m_done = true; continue; }
                if (Time.time >= c.m_wakeAt) Step(c);
            }
            Coroutines.RemoveAll(c => c.m_done);
            foreach (var p in Invokes.ToArray())
            {
                if (p.Done || Time.time < p.At) continue;
                if (p.Owner is not null && p.Owner.m_destroyed) { p.Done = true; continue; }
                if (p.Action != null) p.Action();
                else p.Owner.GetType().GetMethod(p.Method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(p.Owner, null);
                if (p.Repeat > 0f) p.At += p.Repeat; else p.Done = true;
            }
            Invokes.RemoveAll(p => p.Done);
            foreach (var b in live) if (Runs(b)) b.CallMessage("LateUpdate");
        }

        private static bool Runs(MonoBehaviour b) => !b.m_destroyed && b.enabled && b.gameObject != null && b.gameObject.activeInHierarchy;

        internal static void Step(Coroutine c)
        {
            while (c.m_stack.Count > 0)
            {
                var top = c.m_stack.Peek();
                if (!top.MoveNext()) { c.m_stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds w: c.m_wakeAt = Time.time + w.m_seconds; return;
                    case IEnumerator nested: c.m_stack.Push(nested); continue;
                    case Coroutine other when !other.m_done: c.m_stack.Push(WaitFor(other)); return;
                    // Any other yielded value, including null or an end-of-frame or fixed-update
                    // wait, resumes on the next Tick, since this loop has no separate end-of-frame
                    // or fixed-step points as Unity does.
                    default: c.m_wakeAt = float.NegativeInfinity; return;
                }
            }
            c.m_done = true;
        }

        private static IEnumerator WaitFor(Coroutine other) { while (!other.m_done) yield return null; }
    }
}
