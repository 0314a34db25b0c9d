/*
 * Animates a beam's visible end growing out from its source and shrinking back. Advance restarts
 * the growth when the beam was hidden or retiring, restarts the wave when capture state flips, and
 * moves extension and wave toward 1 at most once per frame. Retire and Retreat then pull the last
 * end, held in source-local space, back to the source while it fades.
 */
using UnityEngine;

namespace KerbalTractorBeam
{
    internal sealed class BeamTravel
    {
        private int updateFrame = -1;
        private bool showing, connected, retiring;
        private float extension, wave, retireAt, retireDuration, duration = 0.12f;
        private Vector3 lastLocalEnd;

        internal bool Retiring
        {
            get { return retiring && Time.unscaledTime - retireAt < retireDuration; }
        }

        /// <summary>
        /// While connected, the beam counts as arrived only as far as both the extension and the
        /// capture wave have reached.
        /// </summary>
        internal float Arrival { get { return connected ? Mathf.Min(extension, wave) : extension; } }

        internal Vector3 Advance(Transform source, Vector3 end, bool captured, out float front)
        {
            float distance = Vector3.Distance(source.position, end);
            if (!showing || retiring)
            {
                showing = true;
                retiring = false;
                connected = captured;
                extension = 0f;
                wave = captured ? 0f : 1f;
                updateFrame = -1;
                // Growth time scales with distance at 2400 per second, clamped to 0.12–0.45 s;
                // ends 600 apart give 0.25 s.
                duration = Mathf.Clamp(distance / 2400f, .12f, .45f);
            }
            if (captured != connected)
            {
                connected = captured;
                wave = captured ? 0f : 1f;
                updateFrame = -1;
                duration = Mathf.Clamp(distance / 2400f, .12f, .45f);
            }
            if (updateFrame != Time.frameCount)
            {
                updateFrame = Time.frameCount;
                // Frame time is capped at 0.05 s; at 0.016 s per frame and a 0.25 s duration, each
                // frame adds 0.064.
                float step = Mathf.Min(Time.unscaledDeltaTime, .05f) / duration;
                extension = Mathf.MoveTowards(extension, 1f, step);
                wave = Mathf.MoveTowards(wave, 1f, step);
            }
            Vector3 visible = Vector3.Lerp(source.position, end, extension);
            lastLocalEnd = source.InverseTransformPoint(visible);
            front = wave;
            return visible;
        }

        internal void Retire()
        {
            if (!showing || retiring)
                return;
            retiring = true;
            retireAt = Time.unscaledTime;
            // Retreat time uses 3200 per second on the last local end's length, clamped to
            // 0.14–0.32 s.
            retireDuration = Mathf.Clamp(lastLocalEnd.magnitude / 3200f, .14f, .32f);
        }

        internal Vector3 Retreat(Transform source, out float opacity)
        {
            float elapsed = Mathf.Clamp01((Time.unscaledTime - retireAt) /
                Mathf.Max(.01f, retireDuration));
            // Opacity and the end's distance both follow 1 - SmoothStep; once elapsed reaches 1,
            // the beam is marked hidden and reset.
            float eased = 1f - Mathf.SmoothStep(0f, 1f, elapsed);
            opacity = eased;
            if (elapsed >= 1f)
            {
                showing = retiring = false;
                extension = wave = 0f;
            }
            return source.TransformPoint(lastLocalEnd * eased);
        }

        internal void Clear()
        {
            showing = connected = retiring = false;
            extension = wave = 0f;
            updateFrame = -1;
        }
    }
}
