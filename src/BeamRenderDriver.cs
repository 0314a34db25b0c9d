/*
 * Drives every tractor beam from one flight-scene object. It runs late in each FixedUpdate, Update
 * and LateUpdate, subscribes to camera and game events in Awake, and removes them in OnDestroy.
 * UpdateFleet walks all beams once per pass under a reentrancy flag, updating each beam after the
 * tractor that holds its vessel. Camera hooks hide beam visuals around each render and draw them
 * only for flight cameras, while warp, packing and vessel-change events are forwarded to every
 * beam.
 */
using System.Collections.Generic;
using UnityEngine;

namespace KerbalTractorBeam
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    [DefaultExecutionOrder(5000)]
    public sealed class BeamRenderDriver : MonoBehaviour
    {
        /// <summary>
        /// Beams already updated in the current pass; cleared when each pass starts.
        /// </summary>
        private static readonly HashSet<ModuleTractorBeam> visited =
            new HashSet<ModuleTractorBeam>();
        /// <summary>
        /// True during a pass, so a nested UpdateFleet call returns at once.
        /// </summary>
        private static bool updating;

        private void Awake()
        {
            BeamReservations.BeginScene();
            Camera.onPreCull += BeforeCamera;
            Camera.onPostRender += AfterCamera;
            GameEvents.onVesselChange.Add(VesselChanged);
            GameEvents.onVesselSwitching.Add(VesselSwitching);
            GameEvents.OnFlightGlobalsReady.Add(FlightReady);
            GameEvents.onTimeWarpRateChanged.Add(WarpChanged);
            GameEvents.onVesselGoOnRails.Add(Packing);
            GameEvents.onVesselGoOffRails.Add(Unpacked);
        }

        private void FixedUpdate() { UpdateFleet(); }
        private void Update() { UpdateFleet(); }
        private void LateUpdate() { UpdateFleet(); }

        internal static void UpdateFleet()
        {
            if (updating || !HighLogic.LoadedSceneIsFlight || !FlightGlobals.ready)
                return;
            updating = true;
            // The finally block resets the flag even if a beam update throws, so later passes
            // still run.
            try
            {
                visited.Clear();
                foreach (ModuleTractorBeam beam in ModuleTractorBeam.Instances)
                    UpdateBeam(beam);
            }
            finally { updating = false; }
        }

        private static void UpdateBeam(ModuleTractorBeam beam)
        {
            // visited.Add runs before the recursion, so a cycle of owners stops at the first
            // repeated beam: if A is owned by B and B by A, B updates first, then A.
            if (beam == null || !visited.Add(beam))
                return;
            // Update the tractor holding this beam's vessel first, so a carrier
            // is placed before what it carries.
            ModuleTractorBeam owner;
            if (beam.vessel != null && ModuleTractorBeam.TryLiveOwner(beam.vessel.id, out owner) &&
                owner != beam)
                UpdateBeam(owner);
            beam.UpdateRailsLock();
        }
        private static void WarpChanged()
        {
            UpdateFleet();
            foreach (ModuleTractorBeam beam in ModuleTractorBeam.Instances)
                if (beam != null)
                    beam.PhysicsChanged(beam.vessel);
        }

        private static void Packing(Vessel vessel)
        {
            foreach (ModuleTractorBeam beam in ModuleTractorBeam.Instances)
                if (beam != null)
                    beam.Packing(vessel);
        }

        private static void Unpacked(Vessel vessel)
        {
            foreach (ModuleTractorBeam beam in ModuleTractorBeam.Instances)
                if (beam != null)
                    beam.PhysicsChanged(vessel);
            UpdateFleet();
        }

        private static bool FlightCameraOnly(Camera camera)
        {
            if (camera == null)
                return false;
            // Map view, a missing flight camera, or any non-flight scene counts as no flight
            // camera.
            if (FlightCamera.fetch == null || MapView.MapIsEnabled ||
                !HighLogic.LoadedSceneIsFlight)
                return false;
            if (camera == FlightCamera.fetch.mainCamera)
                return true;
            Camera[] cameras = FlightCamera.fetch.cameras;
            if (cameras != null)
                for (int index = 0; index < cameras.Length; index++)
                    if (camera == cameras[index])
                        return true;
            return false;
        }

        private static void BeforeCamera(Camera camera)
        {
            bool flight = FlightCameraOnly(camera);
            // In rails warp the fleet is updated again before a flight camera culls, so beams
            // render against this frame's positions.
            if (flight && BeamTime.RailsWarp)
                UpdateFleet();
            foreach (ModuleTractorBeam beam in ModuleTractorBeam.Instances)
            {
                if (beam == null)
                    continue;
                // Visuals are hidden for every camera and drawn again only for flight cameras;
                // AfterCamera hides them once each render ends.
                beam.HideVisualsForCamera();
                if (flight)
                    beam.RenderVisuals(camera);
            }
        }

        private static void AfterCamera(Camera camera)
        {
            foreach (ModuleTractorBeam beam in ModuleTractorBeam.Instances)
                if (beam != null)
                    beam.HideVisualsForCamera();
        }

        private static void VesselChanged(Vessel vessel)
        {
            foreach (ModuleTractorBeam beam in ModuleTractorBeam.Instances)
                if (beam != null)
                    beam.BeginPhysicsHandoff();
        }

        private static void VesselSwitching(Vessel previous, Vessel next)
        {
            VesselChanged(next);
        }

        private static void FlightReady(bool ready)
        {
            // Only a loss of flight readiness triggers the handoff.
            if (!ready)
                VesselChanged(null);
        }

        private void OnDestroy()
        {
            Camera.onPreCull -= BeforeCamera;
            Camera.onPostRender -= AfterCamera;
            GameEvents.onVesselChange.Remove(VesselChanged);
            GameEvents.onVesselSwitching.Remove(VesselSwitching);
            GameEvents.OnFlightGlobalsReady.Remove(FlightReady);
            GameEvents.onTimeWarpRateChanged.Remove(WarpChanged);
            GameEvents.onVesselGoOnRails.Remove(Packing);
            GameEvents.onVesselGoOffRails.Remove(Unpacked);
            // Hides visuals one last time; AfterCamera never reads its camera argument.
            AfterCamera(null);
        }
    }
}
