// Stand-in for Unity's UnityEngine.MonoBehaviour and coroutines (null, WaitForSeconds, nested IEnumerator/Coroutine, AsyncOperation).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            var co = new Coroutine(this, routine);
            // On an inactive object this returns a Coroutine already marked done, where Unity logs
            // the same error and returns null.
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                co.done = true;
                return co;
            }
            co.Step();
            if (!co.done) PlayerLoop.coroutines.Add(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in PlayerLoop.coroutines) if (co.owner == this) co.done = true;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal int lastFrame = -1;
        Func<bool> ready;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        // Runs until the next yield that waits; marks done at the end or on an exception.
        internal void Step()
        {
            lastFrame = Time.frameCount;
            while (!done)
            {
                if (ready != null) { if (!ready()) return; ready = null; }
                IEnumerator top = stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (!moved)
                {
                    stack.Pop();
                    if (stack.Count == 0) done = true;
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested: stack.Push(nested); break;
                    case WaitForSeconds w: { double until = Time.timeAsDouble + w.seconds; ready = () => Time.timeAsDouble >= until; return; }
                    case Coroutine c: ready = () => c.done; return;
                    case AsyncOperation op: ready = () => op.isDone; return;
                    default: ready = null; return;
                }
            }
        }
    }
}
