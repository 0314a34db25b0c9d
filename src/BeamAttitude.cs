/*
 * Keeps the orientation a held object should have, relative to the beam emitter. Latch records the
 * anchor part's rotation in the emitter frame and relative to the target's reference transform.
 * Desired returns the wanted anchor rotation each call: the held one carried along with the
 * emitter, or one built from the selected heading. It also rewrites the held rotation, so
 * returning to Hold keeps the last commanded attitude. Save and Restore copy that state through
 * BeamHoldState, while Settled ends a Hold-mode turn.
 */
using UnityEngine;

namespace KerbalTractorBeam
{
    internal sealed class BeamAttitude
    {
        /// <summary>
        /// Anchor rotation in emitter space; emitter.rotation * heldLocal gives the world target.
        /// </summary>
        Quaternion heldLocal;
        /// <summary>
        /// Offset from the target's reference frame to the anchor. Headings orient the reference
        /// frame, then apply this offset.
        /// </summary>
        Quaternion anchorFromReference;

        internal BeamHeading Heading { get; private set; }
        internal string Status { get; private set; }
        internal bool Turning { get; private set; }

        internal void Latch(Transform emitter, Part anchor, Vessel target)
        {
            // Without a reference transform the anchor's own transform is used, making the offset
            // identity.
            Transform reference = target.ReferenceTransform ?? anchor.transform;
            anchorFromReference = Quaternion.Inverse(reference.rotation) * anchor.transform.rotation;
            heldLocal = Quaternion.Inverse(emitter.rotation) * anchor.transform.rotation;
            Heading = BeamHeading.Hold;
            Turning = false;
            Status = "Holding orientation";
        }

        internal void Select(BeamHeading heading) { Heading = heading; Turning = true; Status = Label(heading); }
        /// <summary>
        /// Only marks a turn in progress; in Hold mode Settled later clears it.
        /// </summary>
        internal void Brake() { Turning = true; Status = "Stopping rotation"; }
        internal void Save(BeamHoldState state) { state.Angle = heldLocal; state.Frame = anchorFromReference; state.Heading = Heading; }

        internal void Restore(BeamHoldState state)
        {
            heldLocal = state.Angle;
            anchorFromReference = state.Frame;
            Heading = state.Heading;
            Turning = true;
            Status = Label(Heading);
        }

        internal void Nudge(Transform emitter, Quaternion desiredAnchor, Vector3 localAxis, float degrees)
        {
            // desiredAnchor * inverse offset recovers the reference rotation. The turn is applied
            // about localAxis in that frame, then the offset maps the result back to the anchor.
            // Hold mode follows.
            Quaternion target = desiredAnchor * Quaternion.Inverse(anchorFromReference) * Quaternion.AngleAxis(degrees, localAxis) * anchorFromReference;
            heldLocal = Quaternion.Inverse(emitter.rotation) * target;
            Heading = BeamHeading.Hold;
            Turning = true;
            Status = "Turning to requested angle";
        }

        internal Quaternion Desired(Transform emitter, Vessel carrier, Vessel target, Part anchor, Vector3 carrierCenter, Vector3 targetCenter)
        {
            if (Heading == BeamHeading.Hold) return emitter.rotation * heldLocal;
            Transform control = carrier.ReferenceTransform ?? carrier.transform;
            Quaternion ship;
            if (Heading == BeamHeading.MatchShip)
                ship = control.rotation;
            else
            {
                Vector3 velocity = target.obt_velocity;
                // Angular momentum h, swizzled xzy into Unity axis order; it is zero without an
                // orbit.
                Vector3 angular = target.orbit != null ? (Vector3)target.orbit.h.xzy : Vector3.zero;
                Vector3 radialOut = Vector3.Cross(angular.normalized, velocity.normalized);
                Vector3 nose;
                switch (Heading)
                {
                    case BeamHeading.FaceShip: nose = carrierCenter - targetCenter; break;
                    case BeamHeading.FaceAway: nose = targetCenter - carrierCenter; break;
                    case BeamHeading.Prograde: nose = velocity; break;
                    case BeamHeading.Retrograde: nose = -velocity; break;
                    case BeamHeading.Normal: nose = angular; break;
                    case BeamHeading.AntiNormal: nose = -angular; break;
                    case BeamHeading.RadialOut: nose = radialOut; break;
                    default: nose = -radialOut; break;
                }
                // A non-finite or near-zero direction, e.g. zero angular momentum, keeps the held
                // rotation unchanged.
                if (!TractorMath.Finite(nose) || nose.sqrMagnitude < 0.0001f) { Status = "Direction unavailable - holding"; return emitter.rotation * heldLocal; }
                // A shared axis can leave the selected roll ambiguous. Facing modes take
                // their vertical from the carrier's control frame, orbital modes from the
                // target's up axis.
                Vector3 preferredUp = Heading == BeamHeading.FaceShip || Heading == BeamHeading.FaceAway ? -control.forward : (Vector3)target.upAxis;
                ship = NoseRotation(nose, preferredUp, control);
            }
            Quaternion desired = ship * anchorFromReference;
            // Stored so that a later switch to Hold continues from this attitude.
            heldLocal = Quaternion.Inverse(emitter.rotation) * desired;
            Status = Label(Heading);
            return desired;
        }

        /// <summary>
        /// The result's y axis points along the nose and its forward along minus the projected up.
        /// If up is parallel to the nose, it falls back to the carrier's -forward, then right, then
        /// any perpendicular axis.
        /// </summary>
        static Quaternion NoseRotation(Vector3 nose, Vector3 up, Transform fallback)
        {
            nose.Normalize();
            up = Vector3.ProjectOnPlane(up, nose);
            if (up.sqrMagnitude < 0.0001f) up = Vector3.ProjectOnPlane(-fallback.forward, nose);
            if (up.sqrMagnitude < 0.0001f) up = Vector3.ProjectOnPlane(fallback.right, nose);
            if (up.sqrMagnitude < 0.0001f) up = Vector3.Cross(nose, Mathf.Abs(nose.y) < 0.9f ? Vector3.up : Vector3.right);
            return Quaternion.LookRotation(-up.normalized, nose);
        }

        internal void Settled(float angle, float spin)
        {
            // Only Hold mode ever clears Turning, once both values fall below the thresholds in
            // the caller's units; other headings stay turning.
            if (Heading == BeamHeading.Hold && Turning && angle < 0.35f && spin < 0.035f) { Turning = false; Status = "Holding orientation"; }
        }

        internal static string Label(BeamHeading heading)
        {
            switch (heading)
            {
                case BeamHeading.Hold: return "Hold angle";
                case BeamHeading.MatchShip: return "Match ship";
                case BeamHeading.FaceShip: return "Face ship";
                case BeamHeading.FaceAway: return "Face away";
                case BeamHeading.AntiNormal: return "Anti-normal";
                case BeamHeading.RadialOut: return "Radial out";
                case BeamHeading.RadialIn: return "Radial in";
                default: return heading.ToString();
            }
        }
    }
}
