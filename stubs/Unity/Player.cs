// Stand-in for the Unity player's frame loop and coroutines: Unity cannot run here. Player.RunFrame is what
// example/ and the tests call for one frame; the rest is what src/ calls, written from those callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Player
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly HashSet<MonoBehaviour> awoken = new HashSet<MonoBehaviour>(), started = new HashSet<MonoBehaviour>();
        internal static bool quitRequested;

        /// <summary> Awake, once a behaviour's object is active in the hierarchy. </summary>
        internal static void Awaken(GameObject go)
        {
            if (go.destroyed || !go.activeInHierarchy)
                return;
            foreach (var behaviour in go.components.OfType<MonoBehaviour>().ToList())
                if (awoken.Add(behaviour))
                    behaviour.Send("Awake");
            foreach (Transform child in go.transform)
                Awaken(child.gameObject);
        }

        /// <summary> One frame: Start for behaviours not yet started, Update for active ones, due coroutines, then the end-of-frame destroys. </summary>
        public static void RunFrame()
        {
            foreach (var behaviour in behaviours.Where(IsActive).ToList())
                if (started.Add(behaviour))
                    behaviour.Send("Start");
            foreach (var behaviour in behaviours.Where(IsActive).ToList())
                behaviour.Send("Update");
            foreach (var coroutine in coroutines.ToList())
                coroutine.Step();
            coroutines.RemoveAll(c => c.done);
            if (quitRequested)
            {
                quitRequested = false;
                Application.isPlaying = false;
                pendingDestroy.AddRange(behaviours.Select(b => b.gameObject));
            }
            foreach (var obj in pendingDestroy.ToList())
                Object.DestroyImmediate(obj);
            pendingDestroy.Clear();
        }

        /// <summary> Drops destroyed behaviours, so that a long run does not keep them. </summary>
        internal static void Forget()
        {
            behaviours.RemoveAll(b => b.destroyed);
            awoken.RemoveWhere(b => b.destroyed);
            started.RemoveWhere(b => b.destroyed);
        }

        static bool IsActive(MonoBehaviour behaviour) => behaviour && behaviour.gameObject.activeInHierarchy && awoken.Contains(behaviour);
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object waitingFor;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal override bool Ready => done;

        /// <summary> Resumes the routine if what it waits for is ready, and runs it to its next yield. </summary>
        internal void Step()
        {
            while (!done && (waitingFor == null || (waitingFor as YieldInstruction)?.Ready != false))
            {
                if (!owner)
                {
                    done = true;
                    return;
                }
                IEnumerator top = stack.Peek();
                waitingFor = null;
                try
                {
                    if (!top.MoveNext())
                    {
                        stack.Pop();
                        done = stack.Count == 0;
                        continue;
                    }
                }
                catch (Exception error)
                {
                    Debug.LogError(error);
                    done = true;
                    return;
                }
                if (top.Current is IEnumerator nested)
                    stack.Push(nested);
                else
                {
                    waitingFor = top.Current ?? new WaitForSeconds(0);
                    return;
                }
            }
        }
    }

    public abstract class YieldInstruction
    {
        internal abstract bool Ready { get; }
    }

    public class WaitForSeconds : YieldInstruction
    {
        readonly DateTime due;
        public WaitForSeconds(float seconds) => due = DateTime.UtcNow.AddSeconds(seconds);
        internal override bool Ready => DateTime.UtcNow >= due;
    }

    public class WaitForSecondsRealtime : WaitForSeconds
    {
        public WaitForSecondsRealtime(float time) : base(time) { }
    }

    public sealed class WaitUntil : YieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) => this.predicate = predicate;
        internal override bool Ready => predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        internal volatile bool isDone;
        internal override bool Ready => isDone;
    }
}
