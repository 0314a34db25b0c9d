/*
 * Tests how the beam controls a held box's attitude. Held places a box 20 m up with a given
 * rotation and captures it. The tests then use actions, SetHeading, panel buttons or beam fields,
 * and compare rotations and spin in degrees and the OrientationStatus text. The last three follow
 * SAS on the held vessel: switched off while the box is steadied, then given back when steadying
 * ends, after a reload, or once an unloaded box loads again.
 */
using UnityEngine;
using Xunit;

namespace KerbalTractorBeam.Tests
{
    public class OrientationTests
    {
        const float Deg = Mathf.Rad2Deg;

        static Vessel Held(Scene scene, Quaternion rotation)
        {
            Vessel box = scene.Object("Box", new Vector3(0f, 20f, 0f));
            box.SetRotation(rotation);
            scene.Start();
            scene.Capture(box);
            return box;
        }

        /// <summary>Where the panel drew a button (by its text or tooltip), as a screen point.</summary>
        static Vector2 Button(string text, int index = 0)
        {
            foreach (GUI.Item item in GUI.Frame)
                if (item.kind == "Button" && (item.text == text || item.tooltip == text) && index-- == 0)
                    return new Vector2(item.rect.center.x, Screen.height - item.rect.center.y);
            throw new Xunit.Sdk.XunitException(text + " is not drawn");
        }

        static float Spin(Vessel box) => box.rootPart.Rigidbody.angularVelocity.magnitude * Deg;

        [Fact]
        public void KeepSteadyBringsASpinningObjectToRestAtItsAngle()
        {
            Scene scene = new Scene();
            Vessel box = Held(scene, Quaternion.identity);
            // About 30°/s of spin about a diagonal axis, which keep steady must bring to under
            // 1°/s within 5 s.
            box.rootPart.Rigidbody.angularVelocity = new Vector3(30f, 0f, 30f).normalized * 30f / Deg;
            scene.Game.Run(5f);
            Assert.InRange(Spin(box), 0f, 1f);
            Assert.InRange(Quaternion.Angle(box.vesselTransform.rotation, scene.Emitter.transform.rotation), 0f, 2f);
            Assert.Equal("Holding orientation", scene.Beam.OrientationStatus);
        }

        [Fact]
        public void HoldFollowsTheCarriersTurn()
        {
            Scene scene = new Scene();
            Vessel box = Held(scene, Quaternion.identity);
            // 20°/s of yaw for 3 s turns the ship about 60°; the box must follow to within 2°.
            foreach (Part part in scene.Ship.Parts) part.Rigidbody.angularVelocity = new Vector3(0f, 20f / Deg, 0f);
            scene.Game.Run(3f);
            Quaternion ship = scene.Emitter.transform.rotation;
            Assert.InRange(Quaternion.Angle(ship, Quaternion.identity), 55f, 65f);
            Assert.InRange(Quaternion.Angle(box.vesselTransform.rotation, ship), 0f, 2f);
        }

        [Fact]
        public void HeadingsTurnTheObjectToTheirAttitudes()
        {
            Scene scene = new Scene();
            Vessel box = Held(scene, Quaternion.Euler(0f, 0f, 90f));
            Transform ship = scene.Ship.ReferenceTransform, held = box.vesselTransform;
            // The box starts rolled 90°; match ship must bring it to the ship's rotation.
            scene.Beam.ActionMatchShip(null);
            scene.Game.Run(2f);
            Assert.InRange(Quaternion.Angle(held.rotation, ship.rotation), 0f, 3f);
            Assert.Equal("Match ship", scene.Beam.OrientationStatus);

            // The panel's heading buttons; facing keeps the ship's forward as the object's.
            scene.Beam.Events["OpenRotation"].Invoke();
            scene.Game.Frame();
            scene.Game.Click(Button("Face ship"));
            scene.Game.Run(2.5f);
            Assert.InRange(Vector3.Angle(held.up, ship.position - held.position), 0f, 3f);
            Assert.InRange(Vector3.Angle(held.forward, ship.forward), 0f, 3f);
            Assert.Equal(BeamHeading.FaceShip, scene.Beam.Heading);
            scene.Game.Click(Button("Face away"));
            scene.Game.Run(2.5f);
            Assert.InRange(Vector3.Angle(held.up, held.position - ship.position), 0f, 3f);

            // Hold angle latches the current rotation, so the box should not move more than 1°
            // afterwards.
            scene.Beam.ActionHoldAngle(null);
            Quaternion latched = held.rotation;
            scene.Game.Run(.5f);
            Assert.Equal("Holding orientation", scene.Beam.OrientationStatus);
            Assert.InRange(Quaternion.Angle(held.rotation, latched), 0f, 1f);
        }

        [Fact]
        public void RadialOutTurnsTheNoseAwayFromTheBody()
        {
            Scene scene = new Scene();
            Vessel box = Held(scene, Quaternion.identity);
            // Ship and box get the same 2000 m/s velocity, perpendicular to the up axis, so their
            // separation is not disturbed.
            Vector3 along = Vector3.Cross((Vector3)scene.Ship.upAxis, Vector3.forward).normalized * 2000f;
            foreach (Part part in scene.Ship.Parts) part.Rigidbody.velocity += along;
            box.rootPart.Rigidbody.velocity += along;
            scene.Game.Run(.2f);
            scene.Beam.SetHeading(BeamHeading.RadialOut);
            scene.Game.Run(3f);
            Assert.InRange(Vector3.Angle(box.vesselTransform.up, (Vector3)box.upAxis), 0f, 3f);
        }

        [Fact]
        public void FlipTurnsHalfAroundAndSwitchesKeepSteadyOn()
        {
            Scene scene = new Scene();
            Vessel box = Held(scene, Quaternion.identity);
            scene.Beam.Fields["holdOrientation"].SetValue(false, scene.Beam);
            scene.Beam.Fields["antiRollStrength"].SetValue(0f, scene.Beam);
            scene.Game.Run(.2f);
            Quaternion before = box.vesselTransform.rotation;
            // Flip switches keep steady back on and restores anti-roll to 200 from the zero set
            // above.
            scene.Beam.ActionFlip(null);
            Assert.True(scene.Beam.holdOrientation);
            Assert.Equal(200f, scene.Beam.antiRollStrength);
            Assert.Equal("Turning to requested angle", scene.Beam.OrientationStatus);
            scene.Game.Run(2.5f);
            // A half turn that keeps forward within 2° means the turn is about the forward axis.
            Assert.InRange(Quaternion.Angle(before, box.vesselTransform.rotation), 178f, 180f);
            Assert.InRange(Vector3.Angle(box.vesselTransform.forward, before * Vector3.forward), 0f, 2f);
            Assert.InRange(Spin(box), 0f, 1f);
            Assert.Equal("Holding orientation", scene.Beam.OrientationStatus);
        }

        [Fact]
        public void ArrowTurnsAtTurnSpeedWhileHeldAndBrakesOnRelease()
        {
            Scene scene = new Scene();
            Vessel box = Held(scene, Quaternion.identity);
            scene.Beam.Fields["turnSpeed"].SetValue(60f, scene.Beam);
            scene.Beam.Events["OpenRotation"].Invoke();
            scene.Game.Frame();
            Quaternion before = box.vesselTransform.rotation;
            // The fifth button with this tooltip is the right arrow.
            scene.Game.MouseAt(Button("Hold to rotate; release to stop", 4));
            scene.Game.Press();
            scene.Game.Run(2f);
            float spin = Spin(box), turned = Quaternion.Angle(before, box.vesselTransform.rotation);
            Vector3 forward = box.vesselTransform.forward;
            scene.Game.Release();
            scene.Game.Frame();
            Assert.InRange(spin, 55f, 62f);
            // 60°/s for 2 s would be 120°; the 100–125° range allows for ramping up.
            Assert.InRange(turned, 100f, 125f);
            // The right arrow turns about the object's own -z axis.
            Assert.InRange(Vector3.Angle(forward, before * Vector3.forward), 0f, 2f);
            Quaternion released = box.vesselTransform.rotation;
            Assert.Equal("Stopping rotation", scene.Beam.OrientationStatus);
            scene.Game.Run(1.5f);
            Assert.InRange(Spin(box), 0f, 1f);
            // Braking after release may overshoot by up to 6° before the box holds.
            Assert.InRange(Quaternion.Angle(released, box.vesselTransform.rotation), 0f, 6f);
            Assert.Equal("Holding orientation", scene.Beam.OrientationStatus);
        }

        [Fact]
        public void SasIsOffWhileSteadiedAndAntiRollZeroLeavesTheObjectFree()
        {
            Scene scene = new Scene();
            Vessel box = scene.Object("Box", new Vector3(0f, 20f, 0f));
            box.ActionGroups.SetGroup(KSPActionGroup.SAS, true);
            scene.Start();
            scene.Capture(box);
            Assert.False(box.ActionGroups[KSPActionGroup.SAS]);
            // While SAS is held off, the vessel id is kept as text in sasRestoreVessels.
            Assert.Equal(box.id.ToString(), scene.Beam.sasRestoreVessels);

            // Anti-roll 0 ends steadying, so SAS must be switched back on, the list cleared and
            // the 30°/s spin left alone.
            scene.Beam.Fields["antiRollStrength"].SetValue(0f, scene.Beam);
            box.rootPart.Rigidbody.angularVelocity = new Vector3(0f, 30f / Deg, 0f);
            scene.Game.Run(2f);
            Assert.True(box.ActionGroups[KSPActionGroup.SAS]);
            Assert.Equal("", scene.Beam.sasRestoreVessels);
            Assert.Equal("Keep steady is off", scene.Beam.OrientationStatus);
            Assert.InRange(Spin(box), 29.5f, 30.5f);
        }

        [Fact]
        public void SavedSasIsRestoredOnceTheObjectLoadsAfterAReload()
        {
            Scene first = new Scene();
            Vessel box = first.Object("Box", new Vector3(0f, 20f, 0f));
            box.ActionGroups.SetGroup(KSPActionGroup.SAS, true);
            first.Start();
            first.Capture(box);
            ConfigNode saved = new ConfigNode("MODULE");
            first.Beam.Save(saved);

            // The save loads onto another ship, so its hold does not resume; the object is still on rails.
            Scene scene = new Scene();
            Vessel loaded = scene.Object("Box", new Vector3(0f, 20f, 0f));
            // Same id as the saved box, but packed, so the hold cannot resume. This box's SAS was
            // never switched on, so turning it on later can only come from the loaded list.
            loaded.id = box.id;
            loaded.packed = true;
            scene.Beam.Load(saved);
            scene.Start();
            scene.Game.Run(1f);
            Assert.False(scene.Beam.HasTarget);
            Assert.False(loaded.ActionGroups[KSPActionGroup.SAS]);
            Assert.Equal(box.id.ToString(), scene.Beam.sasRestoreVessels);

            loaded.packed = false;
            // Once the box is unpacked, the next check restores SAS within 0.6 s and empties the
            // list.
            scene.Game.Run(.6f);
            Assert.True(loaded.ActionGroups[KSPActionGroup.SAS]);
            Assert.Equal("", scene.Beam.sasRestoreVessels);
        }

        [Fact]
        public void SasReleasedWhileTheObjectIsUnloadedComesBackWhenItLoads()
        {
            Scene scene = new Scene();
            Vessel box = scene.Object("Box", new Vector3(0f, 20f, 0f));
            box.ActionGroups.SetGroup(KSPActionGroup.SAS, true);
            scene.Start();
            scene.Capture(box);
            // While the box is unloaded the beam waits. A release in that time cannot reach SAS,
            // so the reloaded box still has SAS off until the next check a moment later.
            Vessel away = scene.Game.Unload(box);
            scene.Game.Frame();
            Assert.Equal("Waiting for physics", scene.Beam.beamStatus);
            scene.Beam.Events["ReleaseTarget"].Invoke();
            box = scene.Game.LoadVessel(away);
            Assert.False(box.ActionGroups[KSPActionGroup.SAS]);
            scene.Game.Run(.6f);
            Assert.True(box.ActionGroups[KSPActionGroup.SAS]);
        }
    }
}
