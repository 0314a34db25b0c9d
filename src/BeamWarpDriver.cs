using UnityEngine;

namespace KerbalTractorBeam
{
    /// <summary>
    /// Runs the fleet update early in FixedUpdate and Update while rails warp
    /// runs or any tractor holds a warp lock.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    [DefaultExecutionOrder(-5000)]
    public sealed class BeamWarpDriver : MonoBehaviour
    {
        private void FixedUpdate() { Synchronize(); }
        private void Update() { Synchronize(); }

        /// <summary>
        /// Since UpdateFleet covers every beam, one call is enough. Running early places held
        /// vessels before default-order scripts read them.
        /// </summary>
        private static void Synchronize()
        {
            if (BeamTime.RailsWarp)
            {
                BeamRenderDriver.UpdateFleet();
                return;
            }
            // Outside rails warp, an update is needed only if some beam holds a rails lock.
            foreach (ModuleTractorBeam beam in ModuleTractorBeam.Instances)
                if (beam != null && beam.RailsLocked)
                {
                    BeamRenderDriver.UpdateFleet();
                    return;
                }
        }
    }
}
