using System;
using System.Linq;
using KSPStandIn;
using UnityEngine;
using Xunit;

namespace KerbalTractorBeam.Tests
{
    /// <summary>Jobs 12, 13 and 18: save and load, several beams, vessel switching and hand-off, on the stand-in host.</summary>
    public class PersistenceTests
    {
        /// <summary>
        /// The size given to every emitter part that Tug builds.
        /// </summary>
        static readonly Vector3 EmitterSize = new Vector3(1.25f, .5f, 1.25f);

        /// <summary>
        /// Only parts whose "ModuleTractorBeam" entry is a ModuleTractorBeam count, so index 1 is
        /// the vessel's second emitter in part order.
        /// </summary>
        static ModuleTractorBeam BeamOn(Vessel vessel, int index = 0) =>
            vessel.Parts.Select(p => p.Modules["ModuleTractorBeam"]).OfType<ModuleTractorBeam>().ElementAt(index);

        /// <summary>
        /// Parts without an ElectricCharge resource add 0 through the null-conditional, so the
        /// result is the vessel's total charge.
        /// </summary>
        static double Charge(Vessel vessel) => vessel.Parts.Sum(p => p.Resources["ElectricCharge"]?.amount ?? 0.0);

        /// <summary>Another ship: emitters (the first the root, the others beside it, made in reverse so the root has the highest flightID) over a battery.</summary>
        static Vessel Tug(Scene s, string name, Vector3 at, int emitters = 1)
        {
            // One slot per emitter, plus a last slot for the battery.
            Part[] parts = new Part[emitters + 1];
            for (int i = emitters - 1; i >= 0; i--)
            {
                parts[i] = s.Game.CreatePart("KTB_TractorBeamEmitter", EmitterSize);
                // Emitters sit 4 m apart along x: with two emitters, they are at 0 and 4.
                parts[i].transform.localPosition = new Vector3(4f * i, 0f, 0f);
            }
            // The battery holds 5000 charge and sits 0.75 m below the emitters.
            parts[emitters] = s.Part(name + "Battery", 1f, new Vector3(1.25f, 1f, 1.25f), "ElectricCharge", 5000.0);
            parts[emitters].transform.localPosition = new Vector3(0f, -.75f, 0f);
            return s.Game.CreateVessel(name, at, Quaternion.identity, parts);
        }

        /// <summary>"Activate" on this beam and the mouse on the vessel; a click captures.</summary>
        static void Aim(Scene s, ModuleTractorBeam beam, Vessel target, bool click = true)
        {
            // ToggleAim is the event behind the panel's "Activate".
            beam.Events["ToggleAim"].Invoke();
            // The mouse follows the vessel as it falls.
            for (int i = 0; i < 10; i++) { s.Point(target); s.Game.Frame(); }
            if (!click) return;
            // The click lands at the vessel's current screen point, and 0.1 s then runs so the
            // capture can happen.
            s.Game.Click(s.Game.ScreenPoint(target.vesselTransform.position));
            s.Game.Run(.1f);
        }

        static void ClickPanel(Scene s, string text)
        {
            // Takes the last button with exactly this text and mirrors its GUI y against the
            // screen height to get a mouse position.
            Vector2 at = GUI.Frame.Last(i => i.kind == "Button" && i.text == text).rect.center;
            s.Game.Click(new Vector2(at.x, Screen.height - at.y));
        }

        static bool Shows(string text) => GUI.Frame.Exists(i => i.text.Contains(text));

        [Fact]
        public void SavedHoldLoadsIntoANewSceneAndAReleasedOneDoesNot()
        {
            Scene s = new Scene();
            Vessel rock = s.Object("Rock", new Vector3(0f, 30f, 0f));
            s.Start();
            s.Capture(rock);
            // Tow mode, heading and distance are all changed here, so the reload can be checked to
            // keep all three.
            s.Beam.Fields["towMode"].SetValue(true, s.Beam);
            s.Game.Run(.2f);
            s.Beam.ActionMatchShip(new KSPActionParam(KSPActionGroup.None, KSPActionType.Activate));
            s.Beam.Events["StepCloser"].Invoke();
            s.Beam.Events["StepCloser"].Invoke();
            // Three seconds let the rock settle at the closer distance before that distance is
            // recorded.
            s.Game.Run(3f);
            float distance = s.Beam.holdDistance;
            Guid rockId = rock.id;
            string save = s.Game.Save();

            // A new Game on the same game data is a fresh session, so only the saved text can
            // carry the hold across.
            Game game = new Game(Scene.GameData);
            ModuleTractorBeam beam = BeamOn(game.Load(save));
            // Right after loading, the rock is not yet present, so the beam waits for it.
            Assert.Equal("Waiting for object to load", beam.beamStatus);
            game.Run(2f);
            Assert.Equal(rockId, beam.HeldVessel.id);
            Assert.Equal("Position locked", beam.beamStatus);
            Assert.True(beam.towMode);
            Assert.Equal(BeamHeading.MatchShip, beam.Heading);
            // The distance must match to three decimals, and the actual gap from the part to the
            // rock's centre of mass must be within 0.2 m of it.
            Assert.Equal(distance, beam.holdDistance, 3);
            Assert.InRange(Vector3.Distance(beam.part.transform.position, (Vector3)beam.HeldVessel.CoM), distance - .2f, distance + .2f);

            beam.Events["ReleaseTarget"].Invoke();
            string released = game.Save();
            // Releasing removes the KTB_HOLD node from the save, so the reload starts Ready.
            Assert.DoesNotContain("KTB_HOLD", released);
            game = new Game(Scene.GameData);
            beam = BeamOn(game.Load(released));
            game.Run(.5f);
            Assert.False(beam.HasTarget);
            Assert.Equal("Ready", beam.beamStatus);
        }

        [Fact]
        public void TwoEmittersHoldTwoObjectsAndThePanelCyclesTheActiveVesselsBeams()
        {
            Scene s = new Scene();
            // Twin has two emitters at x 12; the two objects start 25 m up, at x 8 and x 20.
            Vessel twin = Tug(s, "Twin", new Vector3(12f, 0f, 0f), 2);
            Vessel left = s.Object("Left", new Vector3(8f, 25f, 0f)), right = s.Object("Right", new Vector3(20f, 25f, 0f));
            s.Start();
            // Twin becomes the active vessel, so the panel lists its beams.
            s.Game.SwitchTo(twin);
            ModuleTractorBeam first = BeamOn(twin), second = BeamOn(twin, 1);
            Aim(s, first, left);
            Aim(s, second, right);
            s.Game.Run(1f);
            Assert.Same(left, first.HeldVessel);
            Assert.Same(right, second.HeldVessel);
            Assert.Equal("Holding", first.beamStatus);
            Assert.Equal("Holding", second.beamStatus);

            // Beams in flightID order (the second first); the last Activate selected it. The tug's beam is not on the active vessel.
            Assert.True(Shows("1 / 2") && Shows("Beam 1") && Shows("Right"));
            // ">" moves to 2 / 2, a second ">" wraps to 1 / 2, and "<" from 1 / 2 wraps back to 2
            // / 2.
            ClickPanel(s, ">");
            Assert.True(Shows("2 / 2") && Shows("Beam 2") && BeamPanel.IsSelected(first));
            ClickPanel(s, ">");
            Assert.True(Shows("1 / 2") && BeamPanel.IsSelected(second));
            ClickPanel(s, "<");
            Assert.True(Shows("2 / 2") && BeamPanel.IsSelected(first));
        }

        [Fact]
        public void SwitchingNotReadyAndOffRailsSuspendThenResumeAndDestroyingReleases()
        {
            Scene s = new Scene();
            Vessel rock = s.Object("Rock", new Vector3(0f, 30f, 0f)), other = s.Object("Other", new Vector3(40f, 0f, 0f));
            s.Start();
            s.Capture(rock);
            s.Game.Run(.5f);

            // The hand-off waits two physics steps, drawing no charge, then holds again.
            void Resumes()
            {
                // Charge is summed over the whole ship, so any draw by the beam shows up in the
                // comparison.
                double charge = Charge(s.Ship);
                s.Game.Frame();
                s.Game.Frame();
                Assert.Equal("Waiting for physics", s.Beam.beamStatus);
                Assert.Equal(charge, Charge(s.Ship));
                s.Game.Frame();
                Assert.Equal("Holding", s.Beam.beamStatus);
                Assert.True(Charge(s.Ship) < charge);
            }
            // Switching the active vessel is the first of three ways this test suspends the hold.
            s.Game.SwitchTo(other);
            Assert.Equal("Waiting for physics", s.Beam.beamStatus);
            Resumes();

            // Physics not being ready suspends the hold without any switch; ready is restored
            // before the hold is expected to resume.
            FlightGlobals.ready = false;
            s.Game.Frame();
            Assert.Equal("Waiting for physics", s.Beam.beamStatus);
            FlightGlobals.ready = true;
            Resumes();

            Vessel away = s.Game.Unload(rock);
            s.Game.Frame();
            Assert.Equal("Waiting for physics", s.Beam.beamStatus);
            // Loading gives a new Vessel object, so rock is reassigned, and the beam must end up
            // holding that new object.
            rock = s.Game.LoadVessel(away);
            Resumes();
            Assert.Same(rock, s.Beam.HeldVessel);

            s.Game.DestroyVessel(rock);
            // Destroying the vessel ends the hold at once, with no frame run in between.
            Assert.False(s.Beam.HasTarget);
            Assert.Equal("Object destroyed or joined another vessel", s.Beam.beamStatus);
            Assert.True(s.Posted("Tractor Beam: Object destroyed or joined another vessel"));
        }

        [Fact]
        public void HoldStateRoundTripsThroughTextAndADamagedOneIsIgnored()
        {
            // Every field gets a value other than its default, so the round trip shows that each
            // one survives.
            BeamHoldState state = new BeamHoldState
            {
                Carrier = Guid.NewGuid(), Target = Guid.NewGuid(), Anchor = 4242, Name = "Rock",
                Command = new Vector3(1f, 20f, -3f), Surface = new Vector3(.5f, 0f, -.25f),
                Angle = Quaternion.Euler(10f, 20f, 30f), Frame = Quaternion.Euler(0f, 90f, 0f), Heading = BeamHeading.FaceAway,
                Minimum = 2.5f, Maximum = 260f, Tow = true, RestoreSas = true, ManualPlacement = true,
                Rails = true, RailsShared = true, RailsOffset = new Vector3(5f, -6f, 7f), RailsRotation = Quaternion.Euler(0f, 0f, 45f)
            };
            ConfigNode module = new ConfigNode("MODULE");
            // Writing twice must still leave a single KTB_HOLD child, so Write replaces the node
            // rather than adding another.
            state.Write(module);
            state.Write(module);
            Assert.Single(module.GetNodes("KTB_HOLD"));
            string text = module.ToString();
            // The state is read back from parsed text, so the parsing path is covered too.
            BeamHoldState read = BeamHoldState.Read(ConfigNode.Parse(text).GetNode("MODULE"));
            Assert.Equal((state.Carrier, state.Target, state.Anchor, state.Name), (read.Carrier, read.Target, read.Anchor, read.Name));
            Assert.Equal((state.Command, state.Surface, state.Heading, state.Minimum, state.Maximum), (read.Command, read.Surface, read.Heading, read.Minimum, read.Maximum));
            // Rotations are compared by angle rather than by exact components.
            Assert.True(Quaternion.Angle(state.Angle, read.Angle) < .01f && Quaternion.Angle(state.Frame, read.Frame) < .01f);
            Assert.True(read.Tow && read.RestoreSas && read.ManualPlacement && read.Rails && read.RailsShared);
            Assert.Equal(state.RailsOffset, read.RailsOffset);
            Assert.True(Quaternion.Angle(state.RailsRotation, read.RailsRotation) < .01f);

            // Each pair is applied alone to a fresh copy. The damaged values are: target equal to
            // carrier, anchor -1, a two-part command, a NaN surface, an all-zero angle, minimum
            // -1, maximum 2 (below the minimum of 2.5), a command of length 300 (beyond the
            // maximum of 260), a rails offset of 200000, and a three-part rotation. Read must
            // return null for every one.
            foreach ((string key, string value) in new[] { ("target", state.Carrier.ToString()), ("anchor", "-1"), ("command", "1,2"),
                ("surface", "NaN,0,0"), ("angle", "0,0,0,0"), ("minimum", "-1"), ("maximum", "2"), ("command", "0,300,0"),
                ("railsOffset", "0,0,200000"), ("railsRotation", "0,0,0") })
            {
                ConfigNode damaged = ConfigNode.Parse(text).GetNode("MODULE");
                damaged.GetNode("KTB_HOLD").SetValue(key, value);
                Assert.Null(BeamHoldState.Read(damaged));
            }
            ConfigNode unknown = ConfigNode.Parse(text).GetNode("MODULE");
            unknown.GetNode("KTB_HOLD").SetValue("heading", "99");
            // An unknown heading number does not reject the state; it falls back to Hold.
            Assert.Equal(BeamHeading.Hold, BeamHoldState.Read(unknown).Heading);
        }

        [Fact]
        public void ReleasedHoldIsRevokedAndDroppedFromTheCarrierSnapshot()
        {
            Scene s = new Scene();
            Vessel rock = s.Object("Rock", new Vector3(0f, 30f, 0f));
            s.Start();
            s.Capture(rock);
            s.Game.Run(.5f);
            string save = s.Game.Save();
            Game game = new Game(Scene.GameData);
            Vessel tug = game.Load(save);
            ModuleTractorBeam beam = BeamOn(tug);
            game.Run(.5f);
            Guid target = beam.TargetId;
            // The snapshot is the moduleValues of the first part's first module in the reloaded
            // tug's protoVessel.
            ConfigNode snapshot = tug.protoVessel.protoPartSnapshots[0].modules[0].moduleValues;
            Assert.True(snapshot.HasNode("KTB_HOLD"));

            beam.Events["ReleaseTarget"].Invoke();
            // Releasing records a revocation keyed by the carrier's id, the emitter's flightID and
            // the target.
            Assert.True(BeamReservations.Revoked(tug.id, beam.part.flightID, target));
            // The same snapshot object loses its hold node at once, without a new save.
            Assert.False(snapshot.HasNode("KTB_HOLD"));
        }

        [Fact]
        public void UnloadedCarrierKeepsItsClaimAndHoldsAgainWhenLoaded()
        {
            Scene s = new Scene();
            Vessel rock = s.Object("Rock", new Vector3(0f, 30f, 0f));
            Vessel ferry = Tug(s, "Ferry", new Vector3(12f, 0f, 0f));
            s.Start();
            s.Capture(rock);
            s.Game.Run(.3f);
            s.Game.SwitchTo(ferry);
            // The main ship is unloaded while still holding the rock.
            Vessel away = s.Game.Unload(s.Ship);
            Assert.False(away.loaded);
            Aim(s, BeamOn(ferry), rock, false);
            // The ferry's aim is refused because the unloaded carrier keeps its claim on the rock.
            Assert.Equal("Object already held or linked", BeamOn(ferry).Hint);

            Vessel back = s.Game.LoadVessel(away);
            // After reloading, the carrier first waits for the rock, then holds it again within
            // half a second.
            Assert.Equal("Waiting for object to load", BeamOn(back).beamStatus);
            s.Game.Run(.5f);
            Assert.Same(rock, BeamOn(back).HeldVessel);
            Assert.Equal("Holding", BeamOn(back).beamStatus);

            // In orbit, Krakensbane's frame moving: the held vessel unloaded and loaded again moves with its carrier.
            s = new Scene();
            rock = s.Object("Rock", new Vector3(0f, 21f, 0f), 2f);
            WarpTests.Orbit(s, 1.0, s.Ship, rock);
            s.Start();
            s.Capture(rock);
            s.Game.Run(1f);
            rock = s.Game.LoadVessel(s.Game.Unload(rock));
            s.Game.Run(1f);
            // After the rock is unloaded and reloaded, its orbital velocity must be within 1 m/s
            // of the ship's.
            Assert.True((rock.obt_velocity - s.Ship.obt_velocity).magnitude < 1.0, "reloaded " + (rock.obt_velocity - s.Ship.obt_velocity).magnitude);
            Assert.Same(rock, s.Beam.HeldVessel);
            Assert.Equal("Holding", s.Beam.beamStatus);
        }

        [Fact]
        public void NoEmitterMayHoldTheVesselHoldingItsCarrier()
        {
            Scene s = new Scene();
            Vessel ferry = Tug(s, "Ferry", new Vector3(0f, 30f, 0f));
            s.Start();
            // The main ship captures the ferry before the player switches to the ferry.
            s.Capture(ferry);
            s.Game.Run(.3f);
            s.Game.SwitchTo(ferry);
            s.Game.Run(.2f);
            // The camera is moved so the main ship is on screen for the ferry to aim at.
            s.Game.LookAt(new Vector3(-8f, 5f, -40f), s.Ship.vesselTransform.position);
            // The ferry tries to capture the ship that is holding it, and the capture is refused.
            Aim(s, BeamOn(ferry), s.Ship);
            Assert.True(s.Posted("Tractor Beam: Object already held or linked"));
            Assert.False(BeamOn(ferry).HasTarget);
        }

        [Fact]
        public void RestoredHoldsOnOneTargetGoToTheLowestVesselIdThenFlightId()
        {
            Scene s = new Scene();
            Vessel rock = s.Object("Rock", new Vector3(0f, 30f, 0f));
            Vessel high = Tug(s, "High", new Vector3(-12f, 0f, 0f)), low = Tug(s, "Low", new Vector3(12f, 0f, 0f), 2);
            // High gets the larger vessel id; vessel ids are compared before flightIDs.
            high.id = new Guid("00000000-0000-0000-0000-000000000002");
            low.id = new Guid("00000000-0000-0000-0000-000000000001");
            // Each emitter loads a saved hold on the rock, as after a reload; Low's second emitter has the lower flightID.
            foreach (ModuleTractorBeam beam in new[] { BeamOn(high), BeamOn(low), BeamOn(low, 1) })
            {
                ConfigNode node = new ConfigNode("MODULE");
                // Command runs from the emitter to the point 30 m up where the rock sits, with
                // limits of 2.5 and 260.
                new BeamHoldState { Carrier = beam.vessel.id, Target = rock.id, Anchor = rock.rootPart.flightID, Name = "Rock",
                    Command = new Vector3(0f, 30f, 0f) - beam.part.transform.position, Minimum = 2.5f, Maximum = 260f }.Write(node);
                // Each hold is loaded before Start, so all three emitters begin with a saved claim
                // on the rock.
                beam.Load(node);
            }
            s.Start();
            s.Game.Run(.5f);
            // Low wins on the lower vessel id, and within Low, its second emitter wins on the
            // lower flightID; the other two beams report that the object is held.
            Assert.Same(rock, BeamOn(low, 1).HeldVessel);
            Assert.Equal("Holding", BeamOn(low, 1).beamStatus);
            Assert.Equal("Object is held by another beam", BeamOn(low).beamStatus);
            Assert.Equal("Object is held by another beam", BeamOn(high).beamStatus);
        }
    }
}
