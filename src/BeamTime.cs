/*
 * Reads time-warp state: LOW mode above 1.001× is physics warp and HIGH mode above it is rails
 * warp, with the margin excluding a 1× rate. Simulating requires flight readiness, a loaded and
 * unpacked vessel not holding physics, and no rails warp.
 */
using UnityEngine;

namespace KerbalTractorBeam
{
    internal static class BeamTime
    {
        internal static bool PhysicsWarp
        {
            get
            {
                return TimeWarp.WarpMode == TimeWarp.Modes.LOW &&
                    TimeWarp.CurrentRate > 1.001f;
            }
        }

        internal static bool RailsWarp
        {
            get
            {
                return TimeWarp.WarpMode == TimeWarp.Modes.HIGH &&
                    TimeWarp.CurrentRate > 1.001f;
            }
        }

        internal static bool Simulating(Vessel vessel)
        {
            return FlightGlobals.ready && vessel != null && vessel.loaded &&
                !vessel.packed && !vessel.HoldPhysics && !RailsWarp;
        }

        internal static float Step { get { return Time.fixedDeltaTime; } }
    }
}
