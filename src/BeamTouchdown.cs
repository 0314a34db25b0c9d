/*
 * Keeps a held vessel's anchor point and orientation in the rotating frame of its body, so a
 * stored surface pose follows the body as it turns. Begin stores the first point, while Point and
 * Orientation convert back to world space whenever they are read, and Stop and Turn update the
 * pose. Prepare drops the pose when the held vessel or its body changes. Finish clears it and sets
 * Lifted once clearance has stayed high for long enough.
 */
using System;
using UnityEngine;

namespace KerbalTractorBeam
{
    internal sealed class BeamTouchdown
    {
        private Vessel target;
        private CelestialBody body;
        private Vector3d position;
        private Quaternion angle;
        private bool hasAngle, rotationRequested;
        private float clearTime;
        internal bool Active { get { return target != null && body != null; } }
        internal bool Lifted { get; private set; }

        // Quaternion rotation in double precision; single-precision body
        // distances lose accuracy at large scale.
        private static Vector3d Rotate(Quaternion rotation, Vector3d vector)
        {
            double x = rotation.x;
            double y = rotation.y;
            double z = rotation.z;
            double w = rotation.w;
            // The quaternion is normalised first; the rest is v + w·t + q×t with t = 2(q×v), which
            // is rotation of v by q in expanded form.
            double length = Math.Sqrt(x * x + y * y + z * z + w * w);
            x /= length;
            y /= length;
            z /= length;
            w /= length;
            double ix = 2 * (y * vector.z - z * vector.y);
            double iy = 2 * (z * vector.x - x * vector.z);
            double iz = 2 * (x * vector.y - y * vector.x);
            return new Vector3d(
                vector.x + w * ix + y * iz - z * iy,
                vector.y + w * iy + z * ix - x * iz,
                vector.z + w * iz + x * iy - y * ix);
        }

        internal void Clear()
        {
            target = null;
            body = null;
            hasAngle = rotationRequested = Lifted = false;
            clearTime = 0f;
        }

        internal void Begin(Vessel held, Vector3 center)
        {
            Clear();
            target = held;
            body = held.mainBody;
            Store(center);
        }

        internal void Prepare(Vessel held)
        {
            // Lifted stays true only until the next Prepare.
            Lifted = false;
            if (target != null && (held != target || held.mainBody != body))
                Clear();
        }

        internal Vector3 Point
        {
            // Point and Store are inverses: Store subtracts body.position and undoes the body
            // rotation, and Point reapplies both.
            get { return (Vector3)(body.position + Rotate(body.bodyTransform.rotation, position)); }
        }

        internal void Store(Vector3 point)
        {
            position = Rotate(Quaternion.Inverse(body.bodyTransform.rotation),
                (Vector3d)point - body.position);
        }

        internal void Stop(Vector3 center)
        {
            if (Active)
                Store(center);
        }

        internal bool Finish(float clearance, float wantedClearance, float margin,
            float dt)
        {
            // Both clearances must exceed margin + 1 on consecutive calls, and any failing call
            // resets the timer; at a dt of 0.02 it takes 25 calls to reach 0.5 s.
            clearTime = clearance > margin + 1f && wantedClearance > margin + 1f
                ? clearTime + dt : 0f;
            if (clearTime < 0.5f)
                return false;
            Clear();
            Lifted = true;
            return true;
        }

        internal void RequestRotation()
        {
            if (Active)
                rotationRequested = true;
        }

        internal Quaternion Orientation(Part anchor, Quaternion desired)
        {
            if (!Active)
                return desired;
            Quaternion absolute = body.bodyTransform.rotation;
            // The angle is captured from the anchor's current rotation on first use, or from
            // desired after RequestRotation, and then stays fixed in the body frame.
            if (!hasAngle || rotationRequested)
            {
                angle = Quaternion.Inverse(absolute) *
                    (rotationRequested ? desired : anchor.transform.rotation);
                hasAngle = true;
                rotationRequested = false;
            }
            return absolute * angle;
        }

        internal void Turn(Quaternion desired)
        {
            if (!Active)
                return;
            angle = Quaternion.Inverse(body.bodyTransform.rotation) * desired;
            hasAngle = true;
            rotationRequested = false;
        }
    }
}
