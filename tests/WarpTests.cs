/*
 * Tests how a captured pair behaves under time warp. Before warp the vessels are put in orbit, and
 * during high warp the beam must keep the pair's offset fixed while both are packed. The lock must
 * end with a status when the pair reaches the atmosphere, changes body, gets a non-finite state or
 * forms a cycle, and must come back after a save is loaded. Helpers build scenes whose vessels
 * share one orbital velocity before Start, or whose hold comes from saved module config through
 * Load. Drift compares the current CoM offset with one recorded earlier, and 0.1 m is the usual
 * tolerance.
 */
using System;
using KSPStandIn;
using UnityEngine;
using Xunit;

namespace KerbalTractorBeam.Tests
{
    /// <summary>Job 14: the time-warp lock (BeamRailsLock through ModuleTractorBeam, BeamWarpDriver, BeamRenderDriver).</summary>
    public class WarpTests
    {
        /// <summary>Vessels given a horizontal speed (a fraction of the circular one) before the flight starts.</summary>
        internal static void Orbit(Scene s, double speed, params Vessel[] vessels)
        {
            // Circular speed is √(μ/r), with r taken as the body centre's distance from the world
            // origin, where the scene's vessels sit. A speed of 1.0 gives a circular orbit, and
            // 0.9 is too slow, so the orbit dips lower.
            double circular = Math.Sqrt(s.Game.Body.gravParameter / s.Game.Body.position.magnitude);
            foreach (Vessel vessel in vessels) vessel.ChangeWorldVelocity(new Vector3d(speed * circular, 0.0, 0.0));
        }

        /// <summary>A tug and an object 25 m over its emitter, in orbit, the object captured.</summary>
        static Scene Held(out Vessel held, double altitude = 100000.0, double speed = 1.0)
        {
            // The pair gets orbital velocity before Start, and capture comes after Start, as Scene
            // requires. The assert makes sure each test begins with a target actually held.
            Scene s = new Scene(altitude);
            held = s.Object("Drifter", new Vector3(0f, 25f, 0f));
            Orbit(s, speed, s.Ship, held);
            s.Start();
            s.Capture(held);
            Assert.True(s.Beam.HasTarget);
            return s;
        }

        static ModuleTractorBeam Beam(Vessel vessel) => (ModuleTractorBeam)vessel.rootPart.Modules["ModuleTractorBeam"];

        /// <summary>A second tug: emitter over a battery.</summary>
        static Vessel Tug(Scene s, Vector3 at)
        {
            // Uses the same part layout as Scene's own tug, so the second tug has its own
            // ModuleTractorBeam on its root part for Beam(vessel) to find.
            Part emitter = s.Game.CreatePart("KTB_TractorBeamEmitter", new Vector3(1.25f, .5f, 1.25f));
            Part battery = s.Part("battery", 1f, new Vector3(1.25f, 1f, 1.25f), "ElectricCharge", 5000.0);
            battery.transform.localPosition = new Vector3(0f, -.75f, 0f);
            return s.Game.CreateVessel("Tug 2", at, Quaternion.identity, emitter, battery);
        }

        /// <summary>A hold the beam's saved state brings back on start (KTB_HOLD, as OnSave writes it).</summary>
        static void Saved(ModuleTractorBeam beam, Vessel target, Vector3 command)
        {
            ConfigNode node = new ConfigNode("MODULE");
            // Carrier, Target and Anchor have to match the live vessel ids and the target root
            // part's flightID for the loaded hold to bind. The 2 m and 250 m limits are written
            // into the saved state, not read from the part.
            new BeamHoldState { Carrier = beam.vessel.id, Target = target.id, Anchor = target.rootPart.flightID, Name = target.vesselName,
                Command = command, Minimum = 2f, Maximum = 250f }.Write(node);
            beam.Load(node);
        }

        static void Warp(float rate) => TimeWarp.SetRate(TimeWarp.Modes.HIGH, rate);

        static Vector3 Offset(Scene s, Vessel held) => (Vector3)(held.CoM - s.Ship.CoM);

        static float Drift(Scene s, Vessel held, Vector3 offset) => Vector3.Distance(Offset(s, held), offset);

        [Fact]
        public void RailsWarpKeepsTheFormationThenPhysicsHoldsAtTheOffset()
        {
            Scene s = Held(out Vessel held);
            // Running for 0.5 s first lets the hold settle, so the offset recorded next is the
            // held one.
            s.Game.Run(.5f);
            Vector3 offset = Offset(s, held);
            Vector3d radial = s.Ship.CoM - s.Game.Body.position;
            Warp(100f);
            Assert.Equal("Lock / time warp", s.Beam.beamStatus);
            float worst = 0f, turned = 0f;
            // Sixty 1 s runs at 100x. On each run both vessels must stay packed and locked. The
            // largest drift and the largest angle the carrier has swept around the body are
            // tracked, and passing 170 deg shows the pair really travelled along its orbit.
            for (int second = 0; second < 60; second++)
            {
                s.Game.Run(1f);
                Assert.True(s.Beam.RailsLocked && held.packed && s.Ship.packed);
                worst = Mathf.Max(worst, Drift(s, held, offset));
                turned = Mathf.Max(turned, (float)Vector3d.Angle(radial, s.Ship.CoM - s.Game.Body.position));
            }
            Assert.True(worst < .1f, "drift " + worst);
            Assert.True(turned > 170f, "the pair went round its orbit: " + turned);

            Warp(1f);
            // One frame after returning to 1x, the object must be unpacked, back at the saved
            // offset, and moving with the carrier to within 0.01 m/s. The hold then goes on in
            // physics as "Holding".
            s.Game.Frame();
            Assert.False(held.packed || s.Beam.RailsLocked);
            Assert.True(Drift(s, held, offset) < .1f, "placed back " + Drift(s, held, offset));
            Assert.True((held.rootPart.Rigidbody.velocity - s.Ship.rootPart.Rigidbody.velocity).magnitude < .01f);
            s.Game.Run(3f);
            Assert.Equal("Holding", s.Beam.beamStatus);
            Assert.True(Drift(s, held, offset) < .1f, "held " + Drift(s, held, offset));
        }

        [Fact]
        public void LockNeedsSpaceAndEndsAtTheAtmosphere()
        {
            // At 50 km the warp is refused at once: the target is dropped and the reason is shown
            // both as status and as a screen message.
            Scene s = Held(out Vessel held, altitude: 50000.0);
            Warp(100f);
            Assert.False(s.Beam.HasTarget);
            Assert.Equal("Warp lock needs both vessels above the atmosphere", s.Beam.beamStatus);
            Assert.True(s.Posted("Warp lock needs both vessels above the atmosphere"));

            // At 0.9 of circular speed the lock does start. Within the next 3 s of running it ends
            // on its own, with the atmosphere-or-surface status.
            s = Held(out held, speed: .9);
            Warp(100f);
            s.Game.Run(1f);
            Assert.True(s.Beam.RailsLocked);
            s.Game.Run(3f);
            Assert.False(s.Beam.HasTarget);
            Assert.Equal("Warp lock reached the atmosphere or surface", s.Beam.beamStatus);
        }

        [Fact]
        public void LockEndsAtABodyChangeOrAnInvalidOrbit()
        {
            Scene s = Held(out Vessel held);
            Warp(100f);
            s.Game.Run(.5f);
            // A second body is placed 12,000 km away along z and the held vessel is switched to
            // it. The lock still holds 0.8 s later, and by 1.2 s it has ended with the body-change
            // status.
            CelestialBody mun = new GameObject("Mun").AddComponent<CelestialBody>();
            mun.position = s.Game.Body.position + new Vector3d(0.0, 0.0, 1.2e7);
            s.Game.ChangeBody(held, mun);
            s.Game.Run(.8f);
            Assert.True(s.Beam.RailsLocked);
            s.Game.Run(.4f);
            Assert.False(s.Beam.HasTarget);
            Assert.Equal("Warp lock ended at a body change", s.Beam.beamStatus);

            s = Held(out held);
            Warp(100f);
            // The carrier's state turns non-finite (a physics fault) before it goes on rails.
            s.Ship.rootPart.Rigidbody.velocity = new Vector3(float.NaN, 0f, 0f);
            // A NaN velocity on the carrier makes the lock release the target within a single
            // frame.
            s.Game.Frame();
            Assert.False(s.Beam.HasTarget);
            Assert.Equal("Invalid orbital state", s.Beam.beamStatus);
        }

        [Fact]
        public void DistanceIsFixedDuringWarpAndReleaseLeavesTheObjectOnItsOrbit()
        {
            Scene s = Held(out Vessel held);
            s.Game.Run(.5f);
            Vector3 offset = Offset(s, held);
            float distance = s.Beam.holdDistance;
            Warp(100f);
            s.Game.Run(.5f);
            // Both the step event and the slider change come while warping. After returning to 1x
            // holdDistance is unchanged and the pair is still at its recorded offset.
            s.Beam.Events["StepCloser"].Invoke();
            s.Beam.Fields["distanceSlider"].SetValue(10f, s.Beam);
            s.Game.Run(.5f);
            Assert.Equal(distance, s.Beam.holdDistance);
            Warp(1f);
            s.Game.Run(3f);
            Assert.Equal("Holding", s.Beam.beamStatus);
            Assert.True(Drift(s, held, offset) < .1f, "held " + Drift(s, held, offset));

            Warp(100f);
            s.Game.Run(.5f);
            // Releasing during warp drops the lock at once, without moving the object. It is still
            // at the offset one frame later, but 10 s later it has drifted more than 5 m on its
            // own orbit.
            s.Beam.Events["ReleaseTarget"].Invoke();
            Assert.False(s.Beam.HasTarget || s.Beam.RailsLocked);
            s.Game.Frame();
            Assert.True(Drift(s, held, offset) < .1f, "released " + Drift(s, held, offset));
            s.Game.Run(10f);
            Assert.True(Drift(s, held, offset) > 5f, "own orbit " + Drift(s, held, offset));
        }

        [Fact]
        public void FormationFollowsAChainOfCarriersButEndsAtACycle()
        {
            Scene s = new Scene();
            Vessel tug = Tug(s, new Vector3(0f, 20f, 0f)), load = s.Object("Load", new Vector3(0f, 40f, 0f));
            // Each beam gets a saved hold: the ship on the tug, and the tug on the load. Both
            // links must lock and keep their own offsets, so the formation follows the chain.
            Saved(s.Beam, tug, new Vector3(0f, 19.4f, 0f));
            Saved(Beam(tug), load, new Vector3(0f, 20f, 0f));
            Orbit(s, 1.0, s.Ship, tug, load);
            s.Start();
            s.Game.Run(1f);
            Vector3 first = (Vector3)(tug.CoM - s.Ship.CoM), second = (Vector3)(load.CoM - tug.CoM);
            Warp(100f);
            s.Game.Run(5f);
            Assert.True(s.Beam.RailsLocked && Beam(tug).RailsLocked);
            Assert.True(Vector3.Distance((Vector3)(tug.CoM - s.Ship.CoM), first) < .1f);
            Assert.True(Vector3.Distance((Vector3)(load.CoM - tug.CoM), second) < .1f);

            s = new Scene();
            tug = Tug(s, new Vector3(0f, 20f, 0f));
            Saved(s.Beam, tug, new Vector3(0f, 19.4f, 0f));
            // The tug's saved target is the first ship, which closes a loop. When warp starts,
            // exactly one of the two beams may lock (XOR). The other one stops, shows the log
            // status and writes the cycle message to the log.
            Saved(Beam(tug), s.Ship, new Vector3(0f, -20.6f, 0f));
            Orbit(s, 1.0, s.Ship, tug);
            s.Start();
            s.Game.Run(1f);
            Assert.True(s.Beam.HasTarget && Beam(tug).HasTarget);
            // The log is cleared after setup, so the cycle message found later must come from the
            // warp start.
            Debug.Lines.Clear();
            Warp(100f);
            s.Game.Run(1f);
            Assert.True(s.Beam.RailsLocked ^ Beam(tug).RailsLocked);
            Assert.Contains("Warp lock ended - see KSP.log", new[] { s.Beam.beamStatus, Beam(tug).beamStatus });
            Assert.Contains(Debug.Lines, line => line.Contains("Cyclic warp formation."));
        }

        [Fact]
        public void WarpLockComesBackWithItsSave()
        {
            Scene s = Held(out Vessel held);
            s.Game.Run(.5f);
            ConfigNode before = new ConfigNode("MODULE"), during = new ConfigNode("MODULE");
            // Two module saves are taken: one at 1x and one during warp. A whole-game save is also
            // made during warp to test loading at 1x.
            s.Beam.Save(before);
            Warp(100f);
            s.Game.Run(1f);
            s.Beam.Save(during);
            Vector3 offset = Offset(s, held);
            Guid ship = s.Ship.id, target = held.id;
            uint anchor = held.rootPart.flightID;
            string save = s.Game.Save();

            // Loading the save made during warp, in a new flight that is already at 100x, brings
            // the lock straight back at the same offset. After returning to 1x it resumes holding.
            s = Reload(during, ship, target, anchor, offset, out held);
            s.Game.Run(1f);
            Assert.True(s.Beam.RailsLocked);
            Assert.Equal("Lock / time warp", s.Beam.beamStatus);
            Assert.True(Drift(s, held, offset) < .1f, "loaded " + Drift(s, held, offset));
            Warp(1f);
            s.Game.Run(3f);
            Assert.Equal("Holding", s.Beam.beamStatus);
            Assert.True(Drift(s, held, offset) < .1f, "held " + Drift(s, held, offset));

            // KSP loads every save at 1x: the lock hands the pair back to physics.
            Warp(1f);
            // The whole-game load runs at 1x, so the pair must be back in physics and held within
            // 0.2 m of the offset. The tolerance is looser than the 0.1 m used elsewhere.
            Game game = new Game(Scene.GameData);
            Vessel tug = game.Load(save);
            held = FlightGlobals.Vessels.Find(v => v.id == target);
            game.Run(2f);
            Assert.Equal("Holding", Beam(tug).beamStatus);
            Assert.True(Vector3.Distance((Vector3)(held.CoM - tug.CoM), offset) < .2f, "loaded at 1x " + Vector3.Distance((Vector3)(held.CoM - tug.CoM), offset));

            // Saved outside warp, the hold cannot lock before physics has had the pair again.
            s = Reload(before, ship, target, anchor, offset, out held);
            // The save made at 1x, loaded straight into warp, is refused: the hold is dropped with
            // the needs-both-vessels-loaded status.
            Assert.False(s.Beam.HasTarget);
            Assert.Equal("Warp lock needs both vessels loaded", s.Beam.beamStatus);
        }

        /// <summary>The saved pair in a new flight, loaded during rails warp.</summary>
        static Scene Reload(ConfigNode saved, Guid ship, Guid target, uint anchor, Vector3 offset, out Vessel held)
        {
            Scene s = new Scene();
            // The ids and the anchor flightID are given before Load, so that the saved Carrier,
            // Target and Anchor match these vessels. The drifter is placed at the recorded offset
            // from the ship.
            s.Ship.id = ship;
            held = s.Object("Drifter", (Vector3)s.Ship.CoM + offset);
            held.id = target;
            held.rootPart.flightID = anchor;
            s.Beam.Load(saved);
            Orbit(s, 1.0, s.Ship, held);
            // Warp is set before Start, so the flight begins already at 100x, as it would when a
            // save is loaded during warp.
            Warp(100f);
            s.Start();
            return s;
        }
    }
}
