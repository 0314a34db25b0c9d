/*
 * Drives the tractor-beam module through a simulated flight scene. Each test builds its own Scene,
 * places vessels, calls Start, then works the beam through its KSP events and simulated mouse
 * input. Game.Run advances time between steps. The tests then check status strings, the held
 * target, electric charge, SAS and collision state. Tests share no state. In every scene test
 * Start comes after the vessels are placed and before any beam event is invoked. The last test
 * calls TractorMath.Acceleration on its own, with no scene.
 */
using System;
using KSPStandIn;
using UnityEngine;
using Xunit;

namespace KerbalTractorBeam.Tests
{
    public class CoreTests
    {
        [Fact]
        public void StartMigratesOldSettingsAndClampsEveryOne()
        {
            Scene scene = new Scene();
            // Config at settingsVersion 1 with old or out-of-range values: a NaN width, 99 rings
            // and a 5000 m range. After Start the module must report version 6 with each of these
            // replaced (1.5, 24, 1000). The absent strength and steeringArc must come out as 400
            // and 240.
            ConfigNode config = ConfigNode.Parse("PART\n{\nname = old\nmass = 1\nMODULE\n{\nname = ModuleTractorBeam\nsettingsVersion = 1\n" +
                "moveSpeed = 8\nantiRollStrength = 100\nmovementSmoothing = 65\nbeamWidth = NaN\nringCount = 99\nmaxRange = 5000\n}\n}").GetNode("PART");
            Part part = scene.Game.CreatePart(config, Vector3.one);
            scene.Game.CreateVessel("Old", new Vector3(50f, 0f, 0f), Quaternion.identity, part);
            scene.Start();
            ModuleTractorBeam beam = (ModuleTractorBeam)part.Modules["ModuleTractorBeam"];
            Assert.Equal(6, beam.settingsVersion);
            Assert.Equal(400f, beam.strength);
            Assert.Equal(30f, beam.moveSpeed);
            Assert.Equal(200f, beam.antiRollStrength);
            Assert.Equal(35f, beam.movementSmoothing);
            Assert.Equal(240f, beam.steeringArc);
            Assert.Equal(1.5f, beam.beamWidth);
            Assert.Equal(24f, beam.ringCount);
            Assert.Equal(1000f, beam.maxRange);
        }

        [Fact]
        public void ActivateAimsAtTheVesselUnderTheMouseAndCancelStops()
        {
            Scene scene = new Scene();
            Vessel drifter = scene.Object("Drifter", new Vector3(0f, 30f, 0f));
            scene.Start();
            // The first invocation starts aiming and relabels the event Cancel; the second,
            // further down, stops aiming and restores Activate.
            scene.Beam.Events["ToggleAim"].Invoke();
            Assert.Equal("Cancel", scene.Beam.Events["ToggleAim"].guiName);
            scene.Point(drifter);
            // The beam needs a few frames under the pointer before it reports the vessel as its
            // candidate.
            scene.Game.Run(.2f);
            Assert.True(scene.Beam.HasCandidate);
            Assert.Equal("Ready - click to capture", scene.Beam.Hint);
            Assert.Equal("Active - choose an object", scene.Beam.beamStatus);

            // 20 px beside the box's edge is still within the 32 px assist.
            Vector2 edge = scene.Game.ScreenPoint(drifter.vesselTransform.position + Vector3.right);
            // Moving from a direct hit to a point beside the box changes the hint from Ready to
            // Assisted, so the candidate is now found by proximity.
            scene.Game.MouseAt(edge + new Vector2(20f, 0f));
            scene.Game.Run(.2f);
            Assert.Equal("Assisted - click to capture", scene.Beam.Hint);

            scene.Beam.Events["ToggleAim"].Invoke();
            Assert.False(scene.Beam.IsAiming);
            Assert.Equal("Activate", scene.Beam.Events["ToggleAim"].guiName);
        }

        [Fact]
        public void AimingRefusesOutOfRangeAimAngleAndBlockedPath()
        {
            Scene scene = new Scene();
            Vessel far = scene.Object("Far", new Vector3(0f, 256f, 0f));
            Vessel below = scene.Object("Below", new Vector3(20f, -25f, 0f));
            Vessel hidden = scene.Object("Hidden", new Vector3(60f, 40f, 0f));
            scene.Object("Blocker", new Vector3(30f, 20f, 0f));
            scene.Start();
            scene.Beam.Events["ToggleAim"].Invoke();
            // Places the camera at a given point looking at the target, points the mouse at the
            // target, runs 0.2 s and returns the beam's hint.
            string Hint(Vessel target, Vector3 from)
            {
                scene.Game.LookAt(from, target.vesselTransform.position);
                scene.Point(target);
                scene.Game.Run(.2f);
                return scene.Beam.Hint;
            }
            // Only the prefix is checked, so the rest of the out-of-range message may change
            // format freely.
            Assert.StartsWith("Out of range: 25", Hint(far, new Vector3(-40f, 230f, 0f)));
            Assert.Equal("Aim angle limit", Hint(below, new Vector3(-20f, -25f, -40f)));
            // Blocker sits at exactly half of Hidden's offset (30,20 against 60,40), on the
            // straight line from the origin to Hidden.
            Assert.Equal("Beam path blocked", Hint(hidden, new Vector3(60f, 40f, -60f)));

            // A click on a refused vessel captures nothing and says why.
            scene.Game.Click(scene.Game.ScreenPoint(hidden.vesselTransform.position));
            Assert.False(scene.Beam.HasTarget);
            Assert.True(scene.Posted("Tractor Beam: Beam path blocked"));
        }

        [Fact]
        public void ClickCapturesTheCandidate()
        {
            Scene scene = new Scene();
            Vessel drifter = scene.Object("Drifter", new Vector3(0f, 30f, 0f));
            scene.Start();
            scene.Capture(drifter);
            Assert.True(scene.Beam.HasTarget);
            Assert.Same(drifter, scene.Beam.HeldVessel);
            Assert.Equal("Drifter", scene.Beam.targetName);
            Assert.Equal("Holding", scene.Beam.beamStatus);
            Assert.False(scene.Beam.IsAiming);
        }

        [Fact]
        public void CaptureRefusesAVesselWithNoMovableBody()
        {
            Scene scene = new Scene();
            Vessel statue = scene.Object("Statue", new Vector3(0f, 30f, 0f));
            // A kinematic root body is the case the capture must refuse.
            statue.rootPart.Rigidbody.isKinematic = true;
            scene.Start();
            scene.Capture(statue);
            Assert.False(scene.Beam.HasTarget);
            Assert.True(scene.Posted("Tractor Beam: Object has no movable physics body"));
        }

        [Fact]
        public void HoldKeepsDistanceAndDrainsCharge()
        {
            Scene scene = new Scene();
            Vessel drifter = scene.Object("Drifter", new Vector3(0f, 30f, 0f));
            scene.Start();
            scene.Capture(drifter);
            // A 2 m/s sideways push that the hold must cancel over the next 4 s.
            drifter.ChangeWorldVelocity(new Vector3d(2.0, 0.0, 0.0));
            double before = scene.Battery.Resources["ElectricCharge"].amount;
            scene.Game.Run(4f);
            double drained = before - scene.Battery.Resources["ElectricCharge"].amount;
            // Holding costs 0.5 + strength × 0.025 EC/s. At the default strength of 400 that is
            // 0.5 + 10 = 10.5 EC/s, so about 42 EC over 4 s.
            Assert.InRange(drained, 4f * 10.5f - .5f, 4f * 10.5f + .5f);
            Assert.InRange(scene.Distance(drifter), 29.5f, 30.5f);
            Assert.Equal("Holding", scene.Beam.beamStatus);
            Assert.EndsWith(" m", scene.Beam.distanceReadout);
            Assert.EndsWith("%", scene.Beam.loadReadout);
        }

        [Fact]
        public void HoldReleasesWhenOutOfChargeOrBeyondRange()
        {
            // 15 EC at 10.5 EC/s lasts about 1.4 s, so the 2 s run must empty the battery and drop
            // the hold.
            Scene scene = new Scene(charge: 15.0);
            Vessel drifter = scene.Object("Drifter", new Vector3(0f, 30f, 0f));
            scene.Start();
            scene.Capture(drifter);
            scene.Game.Run(2f);
            Assert.False(scene.Beam.HasTarget);
            Assert.Equal("Out of ElectricCharge", scene.Beam.beamStatus);

            scene.Battery.Resources["ElectricCharge"].amount = 5000.0;
            scene.Capture(drifter);
            Assert.True(scene.Beam.HasTarget);
            // A 2000 m/s kick is expected to carry the vessel past range within half a second.
            drifter.ChangeWorldVelocity(new Vector3d(0.0, 2000.0, 0.0));
            scene.Game.Run(.5f);
            Assert.False(scene.Beam.HasTarget);
            Assert.Equal("Object escaped beam range", scene.Beam.beamStatus);
        }

        [Fact]
        public void ReleaseRestoresSasCollisionsAndReservation()
        {
            Scene scene = new Scene();
            Vessel drifter = scene.Object("Drifter", new Vector3(0f, 30f, 0f));
            drifter.ActionGroups.SetGroup(KSPActionGroup.SAS, true);
            scene.Start();
            scene.Capture(drifter);
            scene.Game.Run(.5f);
            Collider ours = scene.Emitter.GetComponentInChildren<Collider>(), theirs = drifter.rootPart.GetComponentInChildren<Collider>();
            // Capture switches the held vessel's SAS off, and the emitter's and vessel's colliders
            // stop colliding while held.
            Assert.False(drifter.ActionGroups[KSPActionGroup.SAS]);
            Assert.True(Physics.GetIgnoreCollision(ours, theirs));

            scene.Beam.Events["ReleaseTarget"].Invoke();
            Assert.False(scene.Beam.HasTarget);
            Assert.True(drifter.ActionGroups[KSPActionGroup.SAS]);
            Assert.False(Physics.GetIgnoreCollision(ours, theirs));
            // Release must also revoke the reservation keyed by ship id, emitter flightID and held
            // vessel id.
            Assert.True(BeamReservations.Revoked(scene.Ship.id, scene.Emitter.flightID, drifter.id));
            Assert.True(scene.Posted("Tractor Beam: Released"));
            Assert.Equal("Released", scene.Beam.beamStatus);
        }

        [Fact]
        public void AccelerationIsLimitedBySpeedAndStrength()
        {
            Vector3 far = new Vector3(0f, 1000f, 0f);
            // A target 1000 m off saturates the output, so each result is the limit for that pair
            // of the last two arguments. That gives 30 for 10 and 400, 5 when the last is 5, and
            // 0.1 when both are 0.
            Assert.Equal(30f, TractorMath.Acceleration(far, Vector3.zero, Vector3.zero, Vector3.zero, 10f, 400f).magnitude, 3);
            Assert.Equal(5f, TractorMath.Acceleration(far, Vector3.zero, Vector3.zero, Vector3.zero, 10f, 5f).magnitude, 3);
            Assert.Equal(.1f, TractorMath.Acceleration(far, Vector3.zero, Vector3.zero, Vector3.zero, 0f, 0f).magnitude, 3);
            // The feed-forward is carried through; matching velocities need no correction.
            Assert.Equal(new Vector3(0f, 2f, 0f), TractorMath.Acceleration(Vector3.zero, Vector3.one, Vector3.one, new Vector3(0f, 2f, 0f), 10f, 400f));
        }
    }
}
