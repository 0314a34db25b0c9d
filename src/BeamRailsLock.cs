/*
 * Pins a held vessel to its carrier during time warp. It records the held vessel's offset and
 * rotation in the carrier's local frame, then rebuilds the held vessel's orbit from the carrier's
 * on each update. Remember captures the pose while both vessels are loaded, Begin checks the pair
 * and turns the lock on, and Synchronize runs repeatedly while the lock is active, allowing short
 * unload or body-mismatch spells before it sets Failure. Save and Restore carry the pose through
 * persistence. DetachOrbit writes one last orbit while the held vessel is packed, RestorePhysics
 * moves it back to its recorded pose once both vessels simulate again, and End forgets everything.
 */
using System;
using UnityEngine;

namespace KerbalTractorBeam
{
    /// <summary>
    /// Keeps a held vessel's orbit locked to its carrier at a fixed offset and
    /// rotation while time warp runs, and hands the pair back to physics when
    /// the lock ends.
    /// </summary>
    internal sealed class BeamRailsLock
    {
        private Vessel carrier;
        private Vessel target;
        private CelestialBody body;
        /// <summary>
        /// Held vessel's offset from the carrier in the carrier's local axes, so the formation
        /// turns with the carrier.
        /// </summary>
        private Vector3 localOffset;
        /// <summary>
        /// Inverse(carrier rotation) * held rotation; multiplying the carrier's current rotation by
        /// it gives back the held rotation.
        /// </summary>
        private Quaternion localRotation;
        /// <summary>
        /// prepared is set by Remember or Restore, and Begin requires it; sharedOrbit becomes true
        /// once Synchronize has written the held orbit from the carrier's, and false after
        /// DetachOrbit or a reset.
        /// </summary>
        private bool prepared, sharedOrbit;
        /// <summary>
        /// -1 means no grace period is running; otherwise this holds the unscaled time the
        /// condition was first seen. loadingSince works the same way for unloading.
        /// </summary>
        private float bodyMismatchSince = -1f;
        private float loadingSince = -1f;

        internal bool Active { get; private set; }
        internal bool SharedOrbit { get { return sharedOrbit; } }
        internal string Failure { get; private set; }

        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        private static bool Finite(Vector3d value)
        {
            return Finite(value.x) && Finite(value.y) && Finite(value.z);
        }

        /// <summary>
        /// Exchanges y and z so a world-space offset matches the axis order of the carrier orbit
        /// positions it is added to.
        /// </summary>
        private static Vector3d Swap(Vector3d value) { return new Vector3d(value.x, value.z, value.y); }

        /// <summary>
        /// In space means not landed or splashed, and more than 100 above the top of the atmosphere
        /// (or above sea level on an airless body); an atmosphereDepth of 70000 needs an altitude
        /// over 70100.
        /// </summary>
        private static bool Space(Vessel vessel)
        {
            if (vessel == null || vessel.mainBody == null || vessel.orbit == null || vessel.LandedOrSplashed)
                return false;
            double surface = vessel.mainBody.atmosphere
                ? vessel.mainBody.atmosphereDepth
                : 0.0;
            return vessel.altitude > surface + 100.0;
        }

        internal void Remember(Vessel source, Vessel held, Vector3 sourceCenter, Vector3 heldCenter)
        {
            // A pose is captured only while no lock runs, for two distinct loaded vessels around
            // the same body; otherwise the earlier pose stays.
            if (Active ||
                source == null ||
                held == null ||
                source == held ||
                !source.loaded ||
                !held.loaded ||
                source.mainBody != held.mainBody)
                return;
            // A non-finite offset, or one longer than 100000, is ignored and leaves any earlier
            // pose in place.
            Vector3 offset = source.vesselTransform.InverseTransformDirection(
                heldCenter - sourceCenter);
            if (!TractorMath.Finite(offset) || offset.magnitude > 100000f)
                return;
            carrier = source; target = held; body = source.mainBody;
            localOffset = offset;
            localRotation = Quaternion.Inverse(source.vesselTransform.rotation) *
                held.vesselTransform.rotation;
            prepared = true;
        }

        internal void Save(BeamHoldState state)
        {
            state.Rails = Active;
            state.RailsShared = sharedOrbit;
            state.RailsOffset = localOffset;
            state.RailsRotation = localRotation;
        }

        internal void Restore(Vessel source, Vessel held, BeamHoldState state)
        {
            // Reactivates a saved lock without Begin's checks and takes the body from the carrier;
            // Synchronize's grace period then covers a pair that is still loading.
            if (!state.Rails || source == null || held == null)
                return;
            carrier = source; target = held; body = source.mainBody;
            localOffset = state.RailsOffset; localRotation = state.RailsRotation;
            prepared = Active = true;
            sharedOrbit = state.RailsShared;
        }

        /// <summary>
        /// World-space offset of the held vessel from its carrier. Depth-bounded
        /// against a loop of mutual references.
        /// </summary>
        internal Vector3d FormationOffset(int depth)
        {
            if (!Active || carrier == null)
                return Vector3d.zero;
            // Each nested call passes depth - 1 to the carrier's owner, so a chain of nested calls
            // is bounded and throws at zero instead of recursing further.
            if (depth <= 0)
                throw new InvalidOperationException("Cyclic warp formation.");
            // The returned offset is the recorded local offset turned by the carrier's current
            // rotation.
            Vector3d offset = carrier.vesselTransform.TransformDirection(localOffset);
            ModuleTractorBeam owner;
            if (ModuleTractorBeam.TryLiveOwner(carrier.id, out owner) && owner.RailsOrbitShared)
                owner.WarpOffset(depth - 1);
            return offset;
        }

        internal bool Begin()
        {
            Failure = null;
            // Checks run in this order: loaded, in space, same body. The first failure sets
            // Failure, and the body must still be the one recorded by Remember or Restore.
            if (!prepared ||
                carrier == null ||
                target == null ||
                !carrier.loaded ||
                !target.loaded)
            {
                Failure = "Warp lock needs both vessels loaded";
                return false;
            }
            if (!Space(carrier) || !Space(target))
            {
                Failure = "Warp lock needs both vessels above the atmosphere";
                return false;
            }
            if (carrier.mainBody != target.mainBody || carrier.mainBody != body)
            {
                Failure = "Warp lock ended at a body change";
                return false;
            }
            Active = true;
            return true;
        }

        internal bool Synchronize()
        {
            if (!Active)
                return false;
            if (carrier == null || target == null || carrier == target)
            {
                Failure = "Warp lock lost its loaded orbital pair";
                return false;
            }
            // Unloading is tolerated for up to 2 s of unscaled time: if it is first seen at 10.0,
            // the lock still returns true at 12.0 and fails at 12.1.
            if (!carrier.loaded || !target.loaded)
            {
                if (loadingSince < 0f)
                    loadingSince = Time.unscaledTime;
                if (Time.unscaledTime - loadingSince <= 2f)
                    return true;
                Failure = "Warp lock needs both vessels loaded";
                return false;
            }
            loadingSince = -1f;
            // A body mismatch gets a 1 s grace period in the same way; each timer resets as soon
            // as its condition clears.
            if (carrier.mainBody != target.mainBody)
            {
                if (bodyMismatchSince < 0f)
                    bodyMismatchSince = Time.unscaledTime;
                if (Time.unscaledTime - bodyMismatchSince <= 1f)
                    return true;
                Failure = "Warp lock ended at a body change";
                return false;
            }
            bodyMismatchSince = -1f;
            // Follows the carrier to its current body once both vessels agree.
            body = carrier.mainBody;
            if (!Space(carrier))
            {
                Failure = "Warp lock reached the atmosphere or surface";
                return false;
            }
            // Only a packed held vessel has its orbit rewritten; otherwise the lock stays active
            // with nothing changed.
            if (!target.packed)
                return true;
            // During rails warp an unpacked carrier leaves the held vessel as it is.
            if (BeamTime.RailsWarp && !carrier.packed)
                return true;
            double now = Planetarium.GetUniversalTime();
            // Depth bound: one link per tractor, plus one.
            Vector3d offset = FormationOffset(ModuleTractorBeam.Instances.Count + 1);
            // The held position is the carrier's position plus the swapped world offset, and the
            // velocity is the carrier's, so the pair moves as one formation.
            Vector3d position = carrier.orbit.getRelativePositionAtUT(now) + Swap(offset);
            Vector3d velocity = carrier.orbit.getOrbitalVelocityAtUT(now);
            // A squared length under 1 would place the held vessel at the body's centre.
            if (!Finite(position) || !Finite(velocity) || position.sqrMagnitude < 1.0)
            {
                Failure = "Invalid orbital state";
                return false;
            }
            // Compared squared to avoid a square root: with Radius 600000 and atmosphereDepth
            // 70000, the held position must lie more than 670100 from the centre.
            double surface = body.Radius +
                (body.atmosphere ? body.atmosphereDepth : 0.0) + 100.0;
            if (position.sqrMagnitude < surface * surface)
            {
                Failure = "Warp lock reached the atmosphere or surface";
                return false;
            }
            // Rotation is set first. The orbit driver is then refreshed from the new elements, and
            // the carrier's driver too when it is packed, so both positions come from the same UT.
            target.SetRotation(carrier.vesselTransform.rotation * localRotation, false);
            target.orbit.UpdateFromStateVectors(position, velocity, body, now);
            target.orbitDriver.updateFromParameters();
            if (carrier.packed)
                carrier.orbitDriver.updateFromParameters();
            sharedOrbit = true;
            // Place the packed vessel at its propagated orbit position this frame.
            Vector3d centerOfMassOffset = target.vesselTransform.rotation * target.localCoM;
            // body.position plus orbitDriver.pos is the world point of the centre of mass;
            // subtracting the rotated localCoM moves it to the vessel transform.
            target.SetPosition(body.position + target.orbitDriver.pos - centerOfMassOffset, true);
            return true;
        }

        /// <summary>
        /// Writes the carrier-relative orbit to the packed held vessel once more
        /// and releases the shared orbit.
        /// </summary>
        internal void DetachOrbit()
        {
            if (!Active || !sharedOrbit || carrier == null || target == null ||
                !target.packed || carrier.mainBody != target.mainBody)
                return;
            double now = Planetarium.GetUniversalTime();
            Vector3d offset = FormationOffset(ModuleTractorBeam.Instances.Count + 1);
            Vector3d position = carrier.orbit.getRelativePositionAtUT(now) +
                Swap(offset);
            Vector3d velocity = carrier.orbit.getOrbitalVelocityAtUT(now);
            // On a non-finite state nothing is written and sharedOrbit stays true.
            if (!Finite(position) || !Finite(velocity))
                return;
            target.orbit.UpdateFromStateVectors(position, velocity, carrier.mainBody, now);
            target.orbitDriver.updateFromParameters();
            sharedOrbit = false;
        }

        /// <summary>
        /// Moves the held vessel back to its recorded offset from the carrier,
        /// matches its velocity to the carrier's and ends the lock.
        /// </summary>
        internal bool RestorePhysics(VesselPhysics sourcePhysics,
            VesselPhysics heldPhysics, float maximum)
        {
            // Returns false with nothing changed until both vessels simulate under physics around
            // the same body.
            if (!Active || carrier == null || target == null ||
                carrier.mainBody != target.mainBody ||
                !BeamTime.Simulating(carrier) || !BeamTime.Simulating(target))
                return false;
            if (!sourcePhysics.Sample(carrier) || !heldPhysics.Sample(target))
                return false;
            // Shared bodies, or a drift above maximum + 100, throw instead of returning false; a
            // maximum of 500 allows a correction of up to 600.
            if (heldPhysics.SharesBodiesWith(sourcePhysics))
                throw new InvalidOperationException("Warp pair shares a physics body.");
            Vector3 correction = sourcePhysics.Center +
                carrier.vesselTransform.TransformDirection(localOffset) -
                heldPhysics.Center;
            if (!TractorMath.Finite(correction) ||
                correction.magnitude > maximum + 100f)
                throw new InvalidOperationException(
                    "Warp return drift exceeded the hold range.");
            target.Translate(correction);
            // Syncs transforms so the next sample reads the moved positions.
            Physics.SyncTransforms();
            if (!heldPhysics.Sample(target))
                return false;
            Vector3 lever = heldPhysics.Center - sourcePhysics.Center;
            // Rigid-body velocity at the held centre is the carrier velocity plus angular × lever;
            // angular (0, 0.1, 0) rad/s with lever (10, 0, 0) adds (0, 0, -1).
            Vector3 velocity = sourcePhysics.Velocity +
                Vector3.Cross(sourcePhysics.AngularVelocity, lever);
            if (!TractorMath.Finite(velocity))
                return false;
            // Applies only the difference from the held vessel's current velocity.
            target.ChangeWorldVelocity(velocity - heldPhysics.Velocity);
            if (!heldPhysics.Sample(target))
                return false;
            foreach (Rigidbody rb in heldPhysics.Bodies)
                rb.WakeUp();
            // Clears the lock state but keeps carrier and target, unlike End.
            Active = prepared = sharedOrbit = false;
            Failure = null;
            bodyMismatchSince = loadingSince = -1f;
            return true;
        }

        /// <summary>Forget the lock. Transforms must already have been committed.</summary>
        internal void End()
        {
            // Also drops the vessel and body references, so Remember or Restore must run again
            // before Begin can succeed.
            Active = prepared = sharedOrbit = false;
            carrier = null;
            target = null;
            body = null;
            Failure = null;
            bodyMismatchSince = loadingSince = -1f;
        }
    }
}
