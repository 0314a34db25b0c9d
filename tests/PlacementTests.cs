/*
 * Drives the tractor beam through a full flight scene to check where the held object ends up: the
 * distance slider, the step events and action groups, Move steering with the mouse, Lock
 * (towMode), and Move in front. The last two tests call TractorMath directly with fixed vectors to
 * pin down steering and stick shaping. Each scene test has to run Scene.Start before
 * Scene.Capture, because capturing clicks a screen point that only exists once the camera is
 * placed. Game.Run advances simulated time, so each position check comes only after enough seconds
 * for the beam to move the object.
 */
using KSPStandIn;
using UnityEngine;
using Xunit;

namespace KerbalTractorBeam.Tests
{
    public class PlacementTests
    {
        /// <summary>
        /// Gives the target's centre of mass in the emitter's local frame, so tests can measure
        /// angles from the emitter's up (+y) axis whatever way the ship has turned.
        /// </summary>
        static Vector3 Local(Scene scene, Vessel target) =>
            scene.Emitter.transform.InverseTransformPoint((Vector3)target.CoM);

        [Fact]
        public void DistanceSliderStepsAndActionsSetTheHoldDistance()
        {
            Scene scene = new Scene();
            Vessel drifter = scene.Object("Drifter", new Vector3(0f, 12f, 0f));
            scene.Start();
            scene.Capture(drifter);
            ModuleTractorBeam beam = scene.Beam;
            // The slider is set through the Fields entry, as a player's UI change would be, and
            // not by writing holdDistance directly. The assertions that follow show it being
            // copied into holdDistance.
            beam.Fields["distanceSlider"].SetValue(7f, beam);
            scene.Game.Run(3f);
            Assert.Equal(7f, beam.holdDistance);
            Assert.InRange(scene.Distance(drifter), 6.85f, 7.15f);

            // Locked, the object is where the reference is: the sliders stop at the minimum and the maximum,
            // and below the minimum it goes only by steps, at 1 m/s.
            beam.Fields["towMode"].SetValue(true, beam);
            scene.Game.Run(.1f);
            // With Lock on, a slider value of 0 is clamped up to MinimumDistance. After 0.4 s the
            // object is already within 5 cm of it, because a locked object sits where the
            // reference is.
            beam.Fields["distanceSlider"].SetValue(0f, beam);
            scene.Game.Run(.4f);
            float minimum = beam.MinimumDistance;
            Assert.Equal(minimum, beam.holdDistance);
            Assert.InRange(scene.Distance(drifter), minimum - .05f, minimum + .05f);
            // SetDistance clamps as the slider does, so 5000 m comes back as MaximumDistance.
            beam.SetDistance(5000f);
            Assert.Equal(beam.MaximumDistance, beam.holdDistance);
            beam.SetDistance(minimum);
            // Each step moves 1 m, and the two steps below it go under the minimum. StepCloser
            // plus ActionPull from the minimum give minimum - 2. The slider stays at minimum while
            // CloseApproach marks the sub-minimum distance.
            beam.Events["StepCloser"].Invoke();
            beam.ActionPull(null);
            Assert.Equal(minimum - 2f, beam.holdDistance, 3);
            Assert.True(beam.CloseApproach);
            Assert.Equal(minimum, beam.distanceSlider);
            // Below the minimum the object closes at 1 m/s even when locked. After 0.5 s it is
            // about minimum - 0.5 (within ±0.06), not yet at minimum - 2.
            scene.Game.Run(.5f);
            Assert.InRange(scene.Distance(drifter), minimum - .56f, minimum - .44f);

            // One StepFarther and two ActionPush calls are three 1 m steps: minimum - 2 + 3 =
            // minimum + 1. Being back above the minimum clears CloseApproach.
            beam.Events["StepFarther"].Invoke();
            beam.ActionPush(null);
            beam.ActionPush(null);
            Assert.Equal(minimum + 1f, beam.holdDistance, 3);
            Assert.False(beam.CloseApproach);
        }

        [Fact]
        public void MoveSteersWithTheDraggedMouseUpToTheAimAngle()
        {
            Scene scene = new Scene();
            Vessel drifter = scene.Object("Drifter", new Vector3(0f, 15f, 0f));
            scene.Start();
            ModuleTractorBeam beam = scene.Beam;
            // The steering arc is the full cone, so 120 deg allows 60 deg either side of the
            // emitter's up axis. The arc is set before capture.
            beam.Fields["steeringArc"].SetValue(120f, beam);
            scene.Capture(drifter);
            Game game = scene.Game;
            Transform camera = game.Camera.transform;
            beam.Events["MoveTarget"].Invoke();
            game.Run(.1f);
            Assert.Equal("Move ready - hold left click to steer", beam.Hint);

            // The starting horizontal position is measured along the camera's right axis, since a
            // drag to the right on screen should move the object that way in the world.
            Vector2 start = game.ScreenPoint(drifter.vesselTransform.position);
            float right = Vector3.Dot(Local(scene, drifter), camera.right);
            game.MouseAt(start);
            game.Press();
            game.Run(.1f);
            // A drag of 100 px to the right held for 0.4 s must move the object more than 1 m to
            // the camera's right. Its distance must stay within 0.5 m of 15 m, because steering
            // keeps the range.
            game.MouseAt(start + new Vector2(100f, 0f));
            game.Run(.4f);
            Assert.True(beam.IsDragging);
            Assert.StartsWith("Hold to steer", beam.Hint);
            Assert.Equal("Moving", beam.beamStatus);
            Assert.True(Vector3.Dot(Local(scene, drifter), camera.right) > right + 1f);
            Assert.InRange(scene.Distance(drifter), 14.5f, 15.5f);

            // On to the aim angle (half of 120 deg) and no farther.
            game.Run(3f);
            Assert.Equal("Steering limit - turn the camera or ship", beam.Hint);
            Assert.True(beam.AtLimit);
            Assert.InRange(Vector3.Angle(Vector3.up, Local(scene, drifter)), 59f, 61.5f);
            Assert.InRange(scene.Distance(drifter), 14.7f, 15.3f);

            // Camera input pauses the drag: the stick is gone until the camera is left alone.
            game.Press(1);
            game.Run(.1f);
            Assert.Equal("Camera movement - drag paused", beam.Hint);
            Assert.False(beam.ShowStick);
            Assert.Equal(Vector2.zero, beam.StickInput);
            // Releasing both buttons ends the drag but leaves Move mode armed. Only the HoldTarget
            // event leaves Move and returns to holding.
            game.Release(1);
            game.Release();
            game.Run(.1f);
            Assert.False(beam.IsDragging);
            Assert.Equal("Move ready - hold left click to steer", beam.Hint);
            beam.Events["HoldTarget"].Invoke();
            Assert.False(beam.IsMoving);
            Assert.Equal("Holding position", beam.Hint);
        }

        [Fact]
        public void LockCarriesTheObjectAndPhysicsWarpLocksIt()
        {
            Scene scene = new Scene();
            Vessel drifter = scene.Object("Drifter", new Vector3(0f, 20f, 0f));
            scene.Start();
            scene.Capture(drifter);
            ModuleTractorBeam beam = scene.Beam;

            // LOW warp at 2x is physics warp. Lock is forced on (TowActive) and shown with its
            // rate in the status, and SetTow(false) is refused with a screen message until the
            // rate is back to 1x.
            TimeWarp.SetRate(TimeWarp.Modes.LOW, 2f);
            scene.Game.Run(.3f);
            Assert.Equal("Lock / 2x", beam.beamStatus);
            Assert.True(beam.TowActive);
            beam.SetTow(false);
            Assert.True(scene.Posted("Tractor Beam: Lock stays on during time warp."));
            TimeWarp.SetRate(TimeWarp.Modes.HIGH, 1f);
            scene.Game.Run(.2f);
            Assert.False(beam.TowActive);
            Assert.Equal("Holding", beam.beamStatus);

            // Locked from the part menu, the object keeps its place while the carrier moves and turns 90 deg.
            beam.Fields["towMode"].SetValue(true, beam);
            scene.Game.Run(.2f);
            Assert.Equal("Position locked", beam.beamStatus);
            Vector3 held = Local(scene, drifter);
            foreach (Part part in scene.Ship.Parts)
            {
                // Every part gets π/4 rad/s about z plus 5 m/s along x. Over 2 s that turns the
                // emitter π/2 = 90 deg, which the 89–91 deg check confirms. The object must keep
                // its emitter-local position within 0.1 m.
                part.Rigidbody.angularVelocity = new Vector3(0f, 0f, Mathf.PI / 4f);
                part.Rigidbody.velocity += new Vector3(5f, 0f, 0f);
            }
            scene.Game.Run(2f);
            Assert.InRange(Vector3.Angle(Vector3.up, scene.Emitter.transform.up), 89f, 91f);
            Assert.InRange(Vector3.Distance(held, Local(scene, drifter)), 0f, .1f);

            // ActionTow toggles towMode off. SetTow(true) then turns it back on, and the hint
            // reminds the player that Move and distance changes still apply while locked.
            beam.ActionTow(null);
            Assert.False(beam.towMode);
            beam.SetTow(true);
            Assert.True(beam.towMode);
            Assert.Equal("Position locked - Move and distance still work", beam.Hint);
        }

        [Fact]
        public void MoveInFrontTakesTheObjectAroundToTheNoseOrRefuses()
        {
            Scene scene = new Scene();
            // The drifter starts off to the side at (20, 10, 0), about 22.4 m from the emitter at
            // the origin. Early in the move it stays in the 21–23.5 m range while it swings round.
            Vessel drifter = scene.Object("Drifter", new Vector3(20f, 10f, 0f));
            scene.Start();
            scene.Capture(drifter);
            ModuleTractorBeam beam = scene.Beam;
            beam.Events["MoveInFront"].Invoke();
            Assert.Equal("Moving in front of ship", beam.Hint);
            scene.Game.Run(.3f);
            Assert.Equal("Moving in front", beam.beamStatus);
            Assert.InRange(scene.Distance(drifter), 21f, 23.5f);
            scene.Game.Run(3f);
            // Success is measured in the ship's control reference frame, not the emitter's. Within
            // 3 deg of its +y axis counts as in front.
            Vector3 ahead = scene.Ship.ReferenceTransform.InverseTransformPoint((Vector3)drifter.CoM);
            Assert.InRange(Vector3.Angle(Vector3.up, ahead), 0f, 3f);
            Assert.True(ahead.y > 1.73f + 2f);

            // Controlled from a part facing down, the nose is outside the emitter's aim angle.
            scene.Battery.transform.localRotation = Quaternion.Euler(180f, 0f, 0f);
            // Controlling from the battery turned 180 deg about x makes "front" point down,
            // outside the emitter's cone. ActionFront posts a refusal and leaves holdDistance and
            // the Holding status as they were.
            scene.Ship.SetReferenceTransform(scene.Battery);
            float distance = beam.holdDistance;
            beam.ActionFront(null);
            Assert.True(scene.Posted("Tractor Beam: The ship's front is outside this emitter's aim angle."));
            Assert.Equal(distance, beam.holdDistance);
            scene.Game.Run(.2f);
            Assert.Equal("Holding", beam.beamStatus);
        }

        [Fact]
        public void SteeringKeepsDistanceStopsAtTheArcAndGoesAroundAtOneRadius()
        {
            // Up rotated -60 deg about z gives (8.66, 5, 0): a point 10 m out exactly on a 60 deg
            // limit. A push to the right points farther out of the cone.
            Vector3 atLimit = Quaternion.Euler(0f, 0f, -60f) * Vector3.up * 10f;
            // Pushed outward at the arc limit: it stays; pushed back: it moves, at the same distance.
            Assert.True(Vector3.Distance(atLimit, TractorMath.SteerAtDistance(atLimit, Vector3.right * 30f, 10f, .02f, 60f)) < 1e-3f);
            // A push back toward the axis is allowed. The result lies inside the limit (55–59.5
            // deg) and its magnitude is still exactly 10.
            Vector3 back = TractorMath.SteerAtDistance(atLimit, Vector3.left * 30f, 10f, .02f, 60f);
            Assert.InRange(Vector3.Angle(Vector3.up, back), 55f, 59.5f);
            Assert.Equal(10f, back.magnitude, 3);
            // Beyond the arc (placed there by Lock) it is not pulled back, only kept from going farther.
            Vector3 beyond = Vector3.right * 10f;
            Assert.True(Vector3.Distance(beyond, TractorMath.SteerAtDistance(beyond, Vector3.down * 30f, 10f, .02f, 60f)) < 1e-3f);
            // A step is at most a quarter radian.
            Assert.InRange(Vector3.Angle(Vector3.up, TractorMath.SteerAtDistance(Vector3.up * 10f, Vector3.right * 1000f, 10f, 1f, 120f)), 14.2f, 14.4f);

            // MoveAround: out to the larger radius first, then around at it, then in along the goal's line.
            Assert.Equal(new Vector3(11f, 0f, 0f), TractorMath.MoveAround(new Vector3(10f, 0f, 0f), new Vector3(0f, 20f, 0f), 1f));
            // MoveAround works in order. From (10,0,0) toward a goal at radius 20 it first goes
            // out radially, to (11,0,0). From (20,0,0) toward a goal at radius 10 it goes around
            // at the larger radius: a step of 2 at radius 20 is 0.1 rad ≈ 5.73 deg.
            Vector3 around = TractorMath.MoveAround(new Vector3(20f, 0f, 0f), new Vector3(0f, 10f, 0f), 2f);
            Assert.Equal(20f, around.magnitude, 3);
            Assert.InRange(Vector3.Angle(Vector3.right, around), 5.68f, 5.78f);
            // Once it lies on the goal's line, the step goes straight in: (0,20,0) toward (0,10,0)
            // with step 1 gives (0,19,0).
            Assert.Equal(new Vector3(0f, 19f, 0f), TractorMath.MoveAround(new Vector3(0f, 20f, 0f), new Vector3(0f, 10f, 0f), 1f));
        }

        [Fact]
        public void StickHasADeadZoneAndSmoothingSetsTheResponse()
        {
            // Stick maps pixel offsets to -1..1. (5, 6) falls in the dead zone and gives zero,
            // (96, 0) saturates to 1, and (0, -400) is clamped to -1.
            Assert.Equal(Vector2.zero, TractorMath.Stick(new Vector2(5f, 6f)));
            Assert.Equal(new Vector2(1f, 0f), TractorMath.Stick(new Vector2(96f, 0f)));
            Assert.Equal(new Vector2(0f, -1f), TractorMath.Stick(new Vector2(0f, -400f)));
            // The response is curved, not linear: an offset of 52 px gives 0.5^1.35 ≈ 0.393 rather
            // than 0.5.
            Assert.Equal(Mathf.Pow(.5f, 1.35f), TractorMath.Stick(new Vector2(0f, 52f)).y, 4);

            Vector3 wanted = new Vector3(10f, 0f, 0f);
            Assert.Equal(wanted, TractorMath.SmoothVelocity(Vector3.zero, wanted, 0f, .02f));
            // Smoothing 0 returns the wanted velocity unchanged. At 100 a 0.02 s step reaches 1 -
            // e^(-0.02/0.65) of the way: 10 × 0.0303 ≈ 0.303 m/s.
            Assert.Equal(10f * (1f - Mathf.Exp(-.02f / .65f)), TractorMath.SmoothVelocity(Vector3.zero, wanted, 100f, .02f).x, 4);
        }
    }
}
