/*
 * Tests how a held crate is lowered to the ground under a tug that hovers in place. Hanging builds
 * the shared scene and captures the crate. Each test then sets beam fields through
 * Fields[...].SetValue, runs time and checks the BeamGroundClearance reading, the beam status, the
 * crate's landed flag and the labels drawn in the last GUI frame.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace KerbalTractorBeam.Tests
{
    public class GroundTests
    {
        // The tug hovers on its engines: they cancel the gravity the host adds.
        sealed class Hover : MonoBehaviour
        {
            /// <summary>
            /// Each physics step adds the opposite of the vessel's gravitational acceleration to
            /// every part, so the net gravity on the tug is zero.
            /// </summary>
            void FixedUpdate()
            {
                Vessel ship = GetComponent<Vessel>();
                foreach (Part part in ship.Parts) part.Rigidbody.AddForce(-(Vector3)ship.graviticAcceleration, ForceMode.Acceleration);
            }
        }

        /// <summary>The tug hovers 2 km above the sea, its emitter pointing down at a 2 m crate (turned as the tug) 20 m below; flat ground at a height.</summary>
        static Scene Hanging(out Vessel crate, float ground = -40f)
        {
            Scene s = new Scene(altitude: 2000.0);
            // Turning 180° about x points the tug, and with it the emitter, straight down.
            s.Ship.SetRotation(Quaternion.Euler(180f, 0f, 0f));
            s.Ship.gameObject.AddComponent<Hover>();
            s.Game.AddGround(ground);
            crate = s.Object("Crate", new Vector3(0f, -20f, 0f));
            crate.SetRotation(s.Ship.vesselTransform.rotation);
            s.Start();
            // The camera looks at a point just below the crate so that Capture can point at it on
            // screen.
            s.Game.LookAt(new Vector3(-12f, -22f, -60f), new Vector3(0f, -30f, 0f));
            s.Capture(crate);
            Assert.True(s.Beam.HasTarget);
            return s;
        }

        /// <summary>
        /// Centre of mass minus 1 m: the bottom face of the 2 m crate, when the crate is level.
        /// </summary>
        static float Bottom(Vessel crate) => (float)crate.CoM.y - 1f;

        static string[] Labels() => GUI.Frame.Where(i => i.kind == "Label").Select(i => i.text).ToArray();

        [Fact]
        public void ObjectLoweredTowardTheGroundStopsAboveItByItsMargin()
        {
            Scene s = Hanging(out Vessel crate);
            BeamGroundClearance reading = s.Beam.GroundReading;
            // A centre 2 m above the ground would put the bottom 1 m up, below the 1.5 m margin.
            // The crate's bottom must instead stop at 1.5 m.
            s.Beam.Fields["distanceSlider"].SetValue(38f, s.Beam); // down to 2 m above the ground
            s.Game.Run(4f);
            Assert.Equal(1.5f, reading.Margin);
            Assert.InRange(Bottom(crate) + 40f, 1.4f, 1.6f);
            Assert.Equal("Ground assist", s.Beam.beamStatus);
            Assert.False(reading.Estimated);
            Assert.InRange(reading.Clearance - (Bottom(crate) + 40f), -.05f, .05f);
            Assert.False(reading.Touchdown);
            Assert.False(crate.Landed);
        }

        [Fact]
        public void UnderLockItIsSetDownStaysWithoutTurningAndLiftsOffWhenRaised()
        {
            Scene s = Hanging(out Vessel crate);
            BeamGroundClearance reading = s.Beam.GroundReading;
            s.Beam.Fields["towMode"].SetValue(true, s.Beam);
            s.Game.Run(.1f);
            // Asks for a point inside the ground; under lock the crate is set down instead and
            // counts as landed.
            s.Beam.Fields["distanceSlider"].SetValue(45f, s.Beam); // into the ground
            s.Game.Run(6f);
            Assert.True(reading.Touchdown);
            Assert.Equal("Manual placement", s.Beam.beamStatus);
            Assert.True(crate.Landed);
            Assert.InRange(Bottom(crate) + 40f, -.1f, .05f);
            Vector3 rest = (Vector3)crate.CoM;
            Quaternion pose = crate.vesselTransform.rotation;
            // The tug yaws 40°; the landed crate must move less than 0.02 m and turn less than
            // 0.5°.
            s.Ship.SetRotation(Quaternion.Euler(180f, 40f, 0f)); // the tug turns: the crate stays put
            s.Game.Run(1f);
            Assert.True(Vector3.Distance(rest, (Vector3)crate.CoM) < .02f);
            Assert.True(Quaternion.Angle(pose, crate.vesselTransform.rotation) < .5f);
            // Match ship is an explicit request, so the crate turns to the tug while it stays
            // touched down.
            s.Beam.ActionMatchShip(new KSPActionParam(KSPActionGroup.None, KSPActionType.Activate)); // asked to turn
            s.Game.Run(3f);
            Assert.True(reading.Touchdown);
            Assert.True(Quaternion.Angle(s.Ship.vesselTransform.rotation, crate.vesselTransform.rotation) < 2f);
            // Raising the hold 10 m lifts the crate off; its bottom ends about 10 m above the
            // ground and it is no longer landed.
            s.Beam.Fields["distanceSlider"].SetValue(s.Beam.holdDistance - 10f, s.Beam);
            s.Game.Run(3f);
            Assert.False(reading.Touchdown);
            Assert.Equal("Position locked", s.Beam.beamStatus);
            Assert.InRange(Bottom(crate) + 40f, 9.8f, 10.1f);
            Assert.False(crate.Landed);
        }

        [Fact]
        public void GroundBeyondTheProbesIsEstimatedFromRadarAltitude()
        {
            // Ground 1000 m down is out of the probes' reach. The reading is still given, marked
            // as estimated, and shown with a "~".
            Scene s = Hanging(out Vessel crate, -1000f);
            BeamGroundClearance reading = s.Beam.GroundReading;
            s.Beam.Fields["landingHud"].SetValue(true, s.Beam);
            s.Game.Run(.5f);
            Assert.True(reading.HasReading);
            Assert.True(reading.Estimated);
            Assert.InRange(reading.Clearance - (Bottom(crate) + 1000f), -.05f, .05f);
            Assert.Contains("~ " + reading.Clearance.ToString("0") + " m", Labels());
            Assert.Contains("Level", Labels());
        }

        [Fact]
        public void HudShowsClearanceAndDownSpeedWhileTheObjectSinks()
        {
            Scene s = Hanging(out Vessel crate);
            Assert.DoesNotContain(Labels(), l => l.EndsWith(" m/s") || l == "Level"); // HUD off
            s.Beam.Fields["landingHud"].SetValue(true, s.Beam);
            s.Beam.Fields["moveSpeed"].SetValue(2f, s.Beam);
            // From about 20 m toward 30 m at 2 m/s is a 5 s trip, so after 3 s the crate is still
            // sinking at full speed.
            s.Beam.Fields["distanceSlider"].SetValue(30f, s.Beam);
            s.Game.Run(3f);
            Assert.Contains("Down 2.0 m/s", Labels());
            Assert.Contains((Bottom(crate) + 40f).ToString("0.0") + " m", Labels());
        }
    }
}
