// Stand-in for UnityEngine.MonoBehaviour and its coroutines (the engine itself is not here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float m_seconds; public WaitForSeconds(float seconds) { m_seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal MonoBehaviour m_owner;
        internal float m_wakeAt = float.NegativeInfinity;
        internal bool m_done;
        internal IEnumerator m_root;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private bool m_awoken;

        internal static MethodInfo FindMessage(Type type, string message)
        {
            lock (Messages)
            {
                if (Messages.TryGetValue((type, message), out var m)) return m;
                for (var t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                    m = t.GetMethod(message, Flags | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = m;
                return m;
            }
        }

        internal void CallMessage(string message)
        {
            var m = FindMessage(GetType(), message);
            if (m == null) return;
            var result = m.Invoke(this, null);
            if (message == "Start" && result is IEnumerator routine) StartCoroutine(routine);
        }

        internal void AwakeOnce() { if (m_awoken) return; m_awoken = true; CallMessage("Awake"); EngineLoop.Track(this); }
        internal bool m_started;
        internal void ResetRuntime() { m_awoken = false; m_started = false; }

        /// <summary>
        /// Starts and runs the first step even on an inactive GameObject, unlike Unity, which
        /// refuses with an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { m_owner = this, m_root = routine };
            c.m_stack.Push(routine);
            EngineLoop.Step(c);
            if (!c.m_done) EngineLoop.Add(c);
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.m_done = true; }
        public void StopCoroutine(IEnumerator routine) => EngineLoop.Stop(this, routine);
        public void StopAllCoroutines() => EngineLoop.Stop(this, null);

        public void Invoke(string methodName, float time) => EngineLoop.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => EngineLoop.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => EngineLoop.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => EngineLoop.CancelInvoke(this, methodName);
        public bool IsInvoking(string methodName) => EngineLoop.IsInvoking(this, methodName);

        public static void print(object message) => Debug.Log(message);
    }
}
