// Stand-in for what KSP does in time warp and far from the scene's origin, written
// for this plug-in; not KSP's code: rails warp packs the loaded vessels (orbits from
// their state vectors, in KSP's swapped x-z-y frame) and moves them on their orbits,
// then unpacks them with their orbital velocity; Krakensbane's frame velocity and the
// floating origin keep the active vessel near the origin, the bodies moving instead.
using System.Collections.Generic;
using UnityEngine;

namespace KSPStandIn
{
    public sealed partial class Game
    {
        // KSP's thresholds: Krakensbane above 750 m/s, the floating origin beyond 6 km.
        const double FrameSpeed = 750.0, OriginRange = 6000.0;
        static Game railsGame;
        double railsTime;
        // The vessels rails warp packed; vessels packed otherwise (out of range, loading) are left as they are.
        readonly List<Vessel> onRails = new List<Vessel>();

        partial void MoveOnRails()
        {
            if (railsGame != this)
            {
                railsGame = this;
                railsTime = Planetarium.universalTime;
                foreach (Vessel vessel in FlightGlobals.Vessels) if (vessel != null) UpdateVessel(vessel, 0f);
            }
            double then = railsTime, dt = Planetarium.universalTime - then;
            railsTime = Planetarium.universalTime;
            onRails.RemoveAll(v => v == null || !v.loaded || !v.packed);
            if (TimeWarp.WarpMode == TimeWarp.Modes.HIGH && TimeWarp.CurrentRate > 1f)
            {
                foreach (Vessel vessel in FlightGlobals.Vessels.ToArray())
                    if (vessel != null && vessel.loaded && !vessel.packed) Pack(vessel, then);
            }
            else
            {
                foreach (Vessel vessel in onRails.ToArray()) Unpack(vessel);
                onRails.Clear();
            }
            Vessel active = FlightGlobals.ActiveVessel;
            bool activeOnRails = onRails.Contains(active);
            if (activeOnRails) Krakensbane.frameVelocity = Vector3d.zero;
            if (Krakensbane.frameVelocity != Vector3d.zero)
                foreach (CelestialBody body in Bodies()) MoveBody(body, body.position - Krakensbane.frameVelocity * dt);
            foreach (Vessel vessel in onRails) vessel.orbitDriver.updateFromParameters();
            Vector3d at = activeOnRails ? active.mainBody.position + active.orbitDriver.pos
                : active != null && active.loaded && !active.packed ? active.CoM : Vector3d.zero;
            if (at.magnitude > OriginRange) ShiftOrigin(-at);
            foreach (Vessel vessel in onRails) Place(vessel);
            if (active == null || !active.loaded || active.packed) return;
            Vector3d speed = active.obt_velocity - Krakensbane.frameVelocity;
            if (speed.magnitude <= FrameSpeed) return;
            Krakensbane.frameVelocity += speed;
            foreach (Vessel vessel in FlightGlobals.Vessels)
                if (vessel != null && vessel.loaded && !vessel.packed)
                {
                    vessel.ChangeWorldVelocity(-speed);
                    if (lastVelocity.ContainsKey(vessel)) lastVelocity[vessel] -= (Vector3)speed;
                }
        }

        /// <summary>Goes on rails: the event, then the orbit from the vessel's state at that time, parts kinematic.</summary>
        void Pack(Vessel vessel, double time)
        {
            GameEvents.onVesselGoOnRails.Fire(vessel);
            UpdateVessel(vessel, 0f);
            vessel.orbit.UpdateFromStateVectors((vessel.CoM - vessel.mainBody.position).xzy, vessel.obt_velocity.xzy, vessel.mainBody, time);
            foreach (Part part in vessel.Parts)
                if (part != null && part.Rigidbody != null) part.Rigidbody.isKinematic = true;
            vessel.packed = true;
            onRails.Add(vessel);
        }

        /// <summary>Goes off rails where its orbit is now, moving with the orbit's velocity; then the event.</summary>
        void Unpack(Vessel vessel)
        {
            vessel.orbitDriver.updateFromParameters();
            Place(vessel);
            Vector3 velocity = vessel.orbitDriver.vel - Krakensbane.frameVelocity;
            foreach (Part part in vessel.Parts)
                if (part != null && part.Rigidbody != null)
                {
                    part.Rigidbody.isKinematic = false;
                    part.Rigidbody.velocity = velocity;
                    part.Rigidbody.angularVelocity = Vector3.zero;
                }
            vessel.packed = false;
            UpdateVessel(vessel, 0f);
            GameEvents.onVesselGoOffRails.Fire(vessel);
        }

        static void Place(Vessel vessel) =>
            vessel.SetPosition(vessel.mainBody.position + vessel.orbitDriver.pos - vessel.vesselTransform.rotation * (Vector3d)vessel.localCoM);

        static List<CelestialBody> Bodies() => PlayerLoop.Live().FindAll(b => b is CelestialBody).ConvertAll(b => (CelestialBody)b);

        static void MoveBody(CelestialBody body, Vector3d position)
        {
            body.position = position;
            body.transform.position = (Vector3)position;
        }

        /// <summary>Shifts the whole scene (vessels, bodies, ground, camera) so that the active vessel comes back near the origin.</summary>
        void ShiftOrigin(Vector3d by)
        {
            HashSet<Transform> roots = new HashSet<Transform>();
            foreach (MonoBehaviour behaviour in PlayerLoop.Live()) roots.Add(behaviour.transform.root);
            foreach (Collider collider in Physics.colliders) if (collider != null) roots.Add(collider.transform.root);
            foreach (Transform root in roots) root.position += (Vector3)by;
            foreach (CelestialBody body in Bodies()) MoveBody(body, body.position + by);
            foreach (Vessel vessel in FlightGlobals.Vessels) if (vessel != null) vessel.CoM += by;
        }

        /// <summary>A vessel entering another body's sphere of influence: that body takes over its orbit.</summary>
        public void ChangeBody(Vessel vessel, CelestialBody body)
        {
            double now = Planetarium.universalTime;
            Vector3d position = vessel.orbit.getRelativePositionAtUT(now) + (vessel.mainBody.position - body.position).xzy;
            vessel.orbit.UpdateFromStateVectors(position, vessel.orbit.getOrbitalVelocityAtUT(now), body, now);
            vessel.mainBody = body;
        }
    }
}
