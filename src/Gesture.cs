/*
 * Holds one gesture clip's playback settings: frame range, duration, fade-in and fade-out seconds,
 * start time and a full-body flag. Age reports seconds since started, using Time.time.
 */
using UnityEngine;

namespace MadaraMod
{
    /// <summary>
    /// One gesture clip with its frame range, fade times and the time it started.
    /// </summary>
    public sealed class Gesture
    {
        public string clip;
        public float startF, endF;
        public float duration;
        public float fadeIn = 0.07f;
        public float fadeOut = 0.12f;
        public float started;
        public float playSeconds;
        public bool fullBodyWhenStill = true;
        public float Age { get { return Time.time - started; } }
    }
}
