/*
 * Holds the settings for playing one Sequence: a play mode, importance, loop and play counts, a
 * speed that starts at 1, and callbacks that run at set times or on completion. Each callback
 * receives an AnimationPlayer.AnimationPlay.
 */
using System.Collections.Generic;

namespace Microsoft.Xna.Framework.Animation
{
    public class AnimationState
    {
        public AnimationState()
        {
            PlaySpeed = 1;
        }

        public Sequence Sequence;

        public PlayModeE PlayMode;
        public enum PlayModeE {Once, Clamp, Loop}

        public float Importance;
        /// <summary>
        /// Assumes 30 frames per second, so a 60-frame sequence lasts 2.0 seconds. Reading it with
        /// no Sequence set throws.
        /// </summary>
        public float Duration { get { return Sequence.Frames.Length / 30.0f; } }

        public int LoopCount;
        public int PlayCount;
        public float PlaySpeed;

        public delegate void AnimEvent(AnimationPlayer.AnimationPlay play);
        public struct TimedEvent
        {
            public AnimEvent Callback;

            public float Time;
        }
        public List<TimedEvent> OnTimeElapsed = new List<TimedEvent>();
        public AnimEvent OnComplete;
    }
}
