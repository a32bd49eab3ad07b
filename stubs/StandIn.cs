/*
 * The stand-in's own frame driver (not an outside API): StandIn.Engine plays the Unity player loop
 * for the host program. Step(dt) runs the fixed steps that fit, then Start, Update, coroutines,
 * LateUpdate and the pending destroys; Trace is the one switchable sink for host events.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace StandIn
{
    /// <summary>The player loop and the trace sink that the example and the tests drive.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        /// <summary>Every script, in [DefaultExecutionOrder] order and then in the order added.</summary>
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<KeyValuePair<UnityEngine.Object, float>> pendingDestroys = new List<KeyValuePair<UnityEngine.Object, float>>();

        /// <summary>When on, Trace prints each host event line.</summary>
        public static bool TraceOn;

        public static void Trace(string line)
        {
            if (TraceOn) Console.WriteLine("[trace] " + line);
        }

        /// <summary>One frame of dt seconds: the fixed steps that fit (FixedUpdate, physics,
        /// WaitForFixedUpdate), then Start, Update, coroutines, LateUpdate, end-of-frame coroutines
        /// and the destroys that are due. Start also runs before the fixed steps, so that, as in
        /// Unity, no script gets FixedUpdate or Update before its Start.</summary>
        public static void Step(float dt)
        {
            Time.unscaled += dt;
            Time.frameTime += dt;
            Time.deltaTime = dt;
            RunStarts();
            while (Time.fixedClock + Time.fixedDeltaTime <= Time.frameTime + 1e-6)
            {
                Time.fixedClock += Time.fixedDeltaTime;
                Time.inFixedStep = true;
                Time.deltaTime = Time.fixedDeltaTime;
                try
                {
                    Pass(m => m.FixedUpdate);
                    Physics.Integrate(Time.fixedDeltaTime);
                    Resume(0);
                }
                finally { Time.inFixedStep = false; }
            }
            Time.deltaTime = dt;
            RunStarts();
            Pass(m => m.Update);
            Resume(1);
            Pass(m => m.LateUpdate);
            Resume(2);
            RunDestroys();
            coroutines.RemoveAll(c => c.done);
            Time.frameCount++;
        }

        static void RunStarts()
        {
            foreach (var b in behaviours.ToArray())
                if (b.enableSent && !b.started && !b.destroyed)
                {
                    b.started = true;
                    Lifecycle.Send(b, b.messages.Start);
                }
        }

        static void Pass(Func<Lifecycle.Messages, System.Reflection.MethodInfo> message)
        {
            foreach (var b in behaviours.ToArray())
            {
                var m = message(b.messages);
                if (m is object && b.started && b.enableSent && !b.destroyed) Lifecycle.Send(b, m);
            }
        }

        static void Resume(int phase)
        {
            foreach (var c in coroutines.ToArray()) if (c.Ready(phase)) c.Advance();
        }

        static void RunDestroys()
        {
            while (true)
            {
                int due = pendingDestroys.FindIndex(p => p.Value <= Time.time || !p.Key);
                if (due < 0) return;
                var obj = pendingDestroys[due].Key;
                pendingDestroys.RemoveAt(due);
                Lifecycle.DestroyNow(obj);
            }
        }
    }
}
