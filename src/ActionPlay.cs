/*
 * Turns elapsed time, frozen during hitstop pauses, into an animation frame, either lerped from
 * start to end or given by an optional warp curve.
 */
using System.Linq;
using System;
using BepInEx;
using UnityEngine;
using Rewired;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using EntityStates;
using UnityEngine.Networking;
using R2API;
using UnityEngine.AddressableAssets;
using RoR2.ContentManagement;
using RoR2.Projectile;
using static RoR2.TeleporterInteraction;

namespace MadaraMod
{
    public sealed class ActionPlay
    {
        public string clip; public float startF, endF, duration, started, yaw;
        public bool kama, holdEnd, fan, guard; public float fanTwist;
        public float followEndF; public bool follow;
        public float fanUntilF, fanBlend;
        // hitstop
        private float pauseAge, pauseUntil = -9f;
        /// <summary>
        /// Holds Age at its current value for s seconds and shifts started by s, less what is
        /// left of a pause still running, so playback resumes without a jump.
        /// </summary>
        public void Pause(float s) { pauseAge = Age; started += s - Mathf.Max(0f, pauseUntil - Time.time); pauseUntil = Time.time + s; }
        public float Age => Time.time < pauseUntil ? pauseAge : Time.time - started;
        /// <summary>
        /// Progress is Age/duration clamped to 0..1, with duration at least .01; start 10, end 30,
        /// half elapsed gives 20.
        /// </summary>
        public float Frame => warp != null ? warp(Mathf.Clamp01(Age / Mathf.Max(.01f, duration))) : Mathf.Lerp(startF, endF, Mathf.Clamp01(Age / Mathf.Max(.01f, duration)));
        public System.Func<float, float> warp;
    }
}
