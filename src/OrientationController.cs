/*
 * Turns an attitude error into a clamped, rate-limited angular command for holding or turning a
 * target. Step holds a fixed orientation using proportional and damping terms plus a
 * wind-up-limited integral. Turn chases a speed-limited rotation and clears the integral. Both
 * share the last command, so the output slews smoothly between calls. They also expose the error
 * angle and how close the request came to the command limit.
 */
using UnityEngine;

namespace KerbalTractorBeam
{
    internal sealed class OrientationController
    {
        /// <summary>
        /// Accumulated steady trim used only by Step; Turn zeroes it.
        /// </summary>
        Vector3 integral;
        /// <summary>
        /// Last returned command; each call moves it toward the new target at a bounded rate rather
        /// than jumping.
        /// </summary>
        Vector3 command;
        internal float ErrorDegrees { get; private set; }
        internal float Load { get; private set; }
        internal void Reset()
        {
            integral = command = Vector3.zero;
            ErrorDegrees = Load = 0f;
        }
        internal Vector3 Step(Quaternion difference, Vector3 angularVelocityError,
                              float strength, float dt)
        {
            // Strength is a percentage-like input: 100 gives gain 1, and anything at or above 500
            // saturates at 5.
            float gain = Mathf.Clamp(strength * 0.01f, 0f, 5f);
            if (gain <= 0f || dt <= 0f) { Reset(); return Vector3.zero; }
            float angle;
            Vector3 axis;
            difference.ToAngleAxis(out angle, out axis);
            // ToAngleAxis yields 0–360 degrees, so angles above 180 are folded to the short way
            // round. For example, 350 becomes −10, giving ErrorDegrees 10.
            if (angle > 180f) angle -= 360f;
            ErrorDegrees = Mathf.Abs(angle);
            Vector3 error = TractorMath.Finite(axis) ? axis.normalized * angle * Mathf.Deg2Rad : Vector3.zero;
            const float torqueScale = 3f;
            float maxCommand = torqueScale * gain;
            float attitudeRate = 2f * gain;
            float stabilityRate = 3f * Mathf.Sqrt(gain);
            const float interpolationReserve = 0.02f;
            float reactionTime = Mathf.Max(0f, dt - interpolationReserve);
            // With dt at or below 0.02 s, reactionTime is 0 and this reduces to error·2g plus the
            // velocity error·3√g. Longer frames raise the denominator and soften the response to
            // offset the delay.
            Vector3 wanted = (error * attitudeRate +
                              angularVelocityError * (stabilityRate + attitudeRate * reactionTime)) /
                              (1f + stabilityRate * reactionTime + attitudeRate * reactionTime * reactionTime);
            // The integral only grows while the command is under 95% load, or when the error
            // opposes the stored integral, which unwinds it. Otherwise it is only re-clamped to
            // 1.5·gain.
            if (Load < 0.95f || Vector3.Dot(error, integral) < 0f)
                integral = Vector3.ClampMagnitude(integral + error * (0.45f * gain * dt), 1.5f * gain);
            else integral = Vector3.ClampMagnitude(integral, 1.5f * gain);
            Vector3 torque = wanted + integral;
            // Load reports the unclamped demand as a 0–1 fraction of the 3·gain cap.
            Load = Mathf.Clamp01(torque.magnitude / maxCommand);
            // The command may change by at most 20·gain per second, so at gain 1 and dt 0.02 it
            // moves 0.4 per step.
            command = Vector3.MoveTowards(command, Vector3.ClampMagnitude(torque, maxCommand), 20f * gain * dt);
            command = Vector3.ClampMagnitude(command, maxCommand);
            return command;
        }
        internal Vector3 Turn(Quaternion difference, Vector3 relativeSpin,
                              float strength, float degreesPerSecond, float dt)
        {
            float gain = Mathf.Clamp(strength * 0.01f, 0f, 5f);
            if (gain <= 0f || dt <= 0f) { Reset(); return Vector3.zero; }
            float angle;
            Vector3 axis;
            difference.ToAngleAxis(out angle, out axis);
            if (angle > 180f) angle -= 360f;
            ErrorDegrees = Mathf.Abs(angle);
            Vector3 error = TractorMath.Finite(axis) ? axis.normalized * angle * Mathf.Deg2Rad : Vector3.zero;
            const float torqueScale = 6f;
            const float angularJerkScale = 6f;
            float maxCommand = torqueScale * gain;
            float angularJerk = angularJerkScale * gain;
            // Target speed is the smallest of three values: the caller's rate limit, six times the
            // remaining angle, and a braking curve √(2·jerk·angle). At gain 1 with 0.5 rad left,
            // these are 30°/s≈0.52, 3 and √6≈2.45, so 0.52 rad/s is used.
            float desiredSpeed = Mathf.Min(degreesPerSecond * Mathf.Deg2Rad,
                                           Mathf.Min(error.magnitude * angularJerkScale,
                                                     Mathf.Sqrt(2f * angularJerk * error.magnitude)));
            Vector3 spinError = error.normalized * desiredSpeed - relativeSpin;
            // Converts the speed error into a torque that closes most of it this frame. At dt 0.1
            // this is (1−e^−0.8)/0.1≈5.5, and at 0.0201 s or less it is fixed at 8.
            float inverseRate = dt > 0.0201f ? (1f - Mathf.Exp(-8f * dt)) / dt : 8f;
            Vector3 wanted = spinError * inverseRate;
            // A blended turn has no fixed attitude for an old disturbance
            // to settle around, so never carry opposite steady trim into it.
            integral = Vector3.zero;
            Load = Mathf.Clamp01(wanted.magnitude / maxCommand);
            // Turn allows a faster slew (60·gain per second) and twice the torque cap of Step.
            command = Vector3.MoveTowards(command, Vector3.ClampMagnitude(wanted, maxCommand), 60f * gain * dt);
            return command = Vector3.ClampMagnitude(command, maxCommand);
        }
    }
}
