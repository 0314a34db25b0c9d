/*
 * Tests moving a resource from a held vessel into the ship. Helpers write resource and module
 * blocks as config text, create held vessels 20 m up and find or click items in the last drawn GUI
 * frame. Some tests drive extraction through the beam's events and panel. Others build a
 * ResourceExtraction alone and call Refresh, Toggle and Tick directly. Those direct calls pin down
 * each status message and how much one tick may move.
 */
using UnityEngine;
using Xunit;

namespace KerbalTractorBeam.Tests
{
    public class ExtractionTests
    {
        /// <summary>
        /// Builds a RESOURCE node from text and adds it to the part; amount and max go in through
        /// default number formatting.
        /// </summary>
        static PartResource Tank(Part part, string resource, double amount, double max) => part.AddResource(ConfigNode.Parse(
            "RESOURCE\n{\nname = " + resource + "\namount = " + amount + "\nmaxAmount = " + max + "\n}").GetNode("RESOURCE"));

        static string Module(string name, string values) => "MODULE\n{\nname = " + name + "\n" + values + "\n}\n";

        /// <summary>
        /// A space-object info module with the given current mass and a mass threshold of 10,
        /// followed by any deposit modules.
        /// </summary>
        static string Rock(double mass, string deposit) =>
            Module("ModuleSpaceObjectInfo", "currentMassVal = " + mass + "\nmassThresholdVal = 10") + deposit;

        static string Ore(float abundance, string resource = "Ore") =>
            Module("ModuleSpaceObjectResource", "resourceName = " + resource + "\nabundance = " + abundance);

        /// <summary>
        /// x spreads several held objects apart so they do not overlap.
        /// </summary>
        static Vessel Held(Scene scene, string name, string resource, double amount, string extra = "", float x = 0f) =>
            scene.Game.CreateVessel(name, new Vector3(x, 20f, 0f), Quaternion.identity,
                scene.Part(name, 1f, Vector3.one * 2f, resource, amount, extra));

        /// <summary>
        /// First item of the last GUI frame with exactly this text, or null when none was drawn.
        /// </summary>
        static GUI.Item Drawn(string text) => GUI.Frame.Find(i => i.text == text);

        /// <summary>
        /// GUI rects count y from the top and clicks from the bottom, hence the flip by
        /// Screen.height.
        /// </summary>
        static void Click(Scene scene, string button)
        {
            Rect at = Drawn(button).rect;
            scene.Game.Click(new Vector2(at.center.x, Screen.height - at.center.y));
        }

        [Fact]
        public void ExtractMovesTheChosenResourceIntoTheShipForTenMoreEcPerSecond()
        {
            Scene scene = new Scene();
            PartResource ship = Tank(scene.Battery, "LiquidFuel", 0, 400);
            Vessel drum = Held(scene, "Drum", "LiquidFuel", 100);
            scene.Start();
            scene.Capture(drum);
            scene.Beam.Events["OpenExtraction"].Invoke();
            scene.Game.Run(.1f);
            Assert.NotNull(Drawn("Liquid Fuel"));
            Assert.NotNull(Drawn("Available  100.0 u"));
            PartResource battery = scene.Battery.Resources["ElectricCharge"];
            double charge = battery.amount;
            Click(scene, "Start extraction");
            scene.Game.Run(1f);
            Assert.Equal("Extracting Liquid Fuel", scene.Beam.Extraction.Status);
            // At 50 u/s for 1 s the ship gets 45 to 50 u, a little under 50 because of the frames
            // before the run starts. Together the two tanks must still hold exactly 100 u.
            Assert.Equal(50.0, scene.Beam.Extraction.Rate, 1);
            Assert.InRange(ship.amount, 45.0, 50.0);
            Assert.Equal(100.0, ship.amount + drum.rootPart.Resources["LiquidFuel"].amount, 6);
            Assert.Equal(ship.amount, scene.Beam.Extraction.Moved, 6);
            // Holding costs 0.5 + strength x 0.025 EC/s; extraction 10 EC/s more, paid per unit moved at 50 u/s.
            double holding = (.5 + scene.Beam.strength * .025) * 1.04; // the click's two frames, then 1 s
            // Extraction adds 10 EC/s at 50 u/s, so each unit moved costs 0.2 EC. The charge
            // beyond holding is therefore amount / 5, e.g. 50 u → 10 EC.
            Assert.Equal(ship.amount / 5.0, charge - battery.amount - holding, 1);
            Assert.Equal("Extracting", scene.Beam.beamStatus);
            Assert.Equal("Stop extraction", scene.Beam.Events["ToggleExtraction"].guiName);
            Assert.NotNull(Drawn("Extracting Liquid Fuel"));
            Assert.NotNull(Drawn("50.0 u/s  |  " + ship.amount.ToString("0.0") + " u"));

            // Stopping must freeze the ship's amount at once; the 0.3 s run checks that nothing
            // more arrives.
            scene.Beam.Events["ToggleExtraction"].Invoke();
            double stopped = ship.amount;
            scene.Game.Run(.3f);
            Assert.Equal(stopped, ship.amount);
            Assert.Equal("Stopped", scene.Beam.Extraction.Status);
            Assert.Equal("Start extraction", scene.Beam.Events["ToggleExtraction"].guiName);
        }

        [Fact]
        public void DepositsAreMinedByAbundanceAndDensityDownToTheMassThreshold()
        {
            Scene scene = new Scene();
            PartResource ship = Tank(scene.Battery, "Ore", 0, 1000);
            // 10.3 t against a threshold of 10 leaves 0.3 t to mine. At 0.01 t a unit that is 30 u
            // of Ore. The Unobtainium deposit must not appear among the choices.
            Vessel rock = Held(scene, "Rock", null, 0, Rock(10.3, Ore(.5f) + Ore(.2f, "Unobtainium")));
            ModuleSpaceObjectInfo info = rock.rootPart.FindModuleImplementing<ModuleSpaceObjectInfo>();
            scene.Start();
            scene.Capture(rock);
            ResourceExtraction extraction = scene.Beam.Extraction;
            Assert.Single(extraction.Choices);
            Assert.Equal(30.0, extraction.Available(extraction.Selected), 4);
            scene.Beam.ActionExtract(new KSPActionParam(KSPActionGroup.None, KSPActionType.Toggle));
            scene.Game.Run(.5f);
            // 50 u/s at abundance 0.5; Ore weighs 0.01 t a unit.
            Assert.Equal(25.0, extraction.Rate, 1);
            // Each unit moved takes 0.01 t off the rock's current mass.
            Assert.Equal(10.3 - ship.amount * .01, info.currentMassVal, 6);
            // By 2 s in all the 30 u are gone, the mass sits at the threshold, and the run has
            // stopped by itself.
            scene.Game.Run(1.5f);
            Assert.Equal(30.0, ship.amount, 4);
            Assert.Equal(10.0, info.currentMassVal, 6);
            Assert.False(extraction.Active);
            Assert.Equal("Source empty or locked", extraction.Status);
        }

        [Fact]
        public void EachReasonItCannotStartIsShown()
        {
            Scene scene = new Scene();
            Tank(scene.Battery, "LiquidFuel", 0, 100);
            // One row per refusal: no resources or modules at all, a rock with no deposit, a
            // deposit of zero abundance, and an Ore deposit the ship has no tank for.
            string[,] cases =
            {
                { "No transferable resources found", "" },
                { "No deposits configured on this object", Rock(12, "") },
                { "No usable deposits on this object", Rock(12, Ore(0f)) },
                { "Add a matching tank to your ship", Rock(12, Ore(.5f)) },
            };
            ResourceExtraction extraction = new ResourceExtraction();
            for (int i = 0; i < cases.GetLength(0); i++)
            {
                Vessel held = Held(scene, "Object" + i, null, 0, cases[i, 1], 10f * i);
                extraction.Refresh(held, scene.Ship, "", true);
                extraction.Toggle();
                Assert.False(extraction.Active);
                Assert.Equal(cases[i, 0], extraction.Status);
            }
        }

        [Fact]
        public void LockedOrFullTanksRefuseAndARunStopsWhenEitherSideRunsOut()
        {
            Scene scene = new Scene();
            PartResource ship = Tank(scene.Battery, "LiquidFuel", 0, 20);
            Vessel drum = Held(scene, "Drum", "LiquidFuel", 30);
            PartResource source = drum.rootPart.Resources["LiquidFuel"];
            ResourceExtraction extraction = new ResourceExtraction();
            extraction.Refresh(drum, scene.Ship, "", true);
            // A receiving tank that is switched off, or can only give out, both count as full or
            // locked. A source that can only take in counts as empty.
            ship.flowState = false;
            extraction.Toggle();
            Assert.Equal("Receiving tanks full or locked", extraction.Status);
            ship.flowState = true;
            ship.flowMode = PartResource.FlowMode.Out;
            extraction.Toggle();
            Assert.Equal("Receiving tanks full or locked", extraction.Status);
            ship.flowMode = PartResource.FlowMode.Both;
            source.flowMode = PartResource.FlowMode.In;
            extraction.Toggle();
            Assert.Equal("Source empty or locked", extraction.Status);
            source.flowMode = PartResource.FlowMode.Both;

            // 500 u/s would move 50 u a tick: capped by the room on the ship, then stopped when full.
            extraction.Toggle();
            // 500 u/s for 0.1 s is 50 u, but only 20 u of room exist, so 20 move and 10 stay. The
            // next tick finds no room and stops the run.
            extraction.Tick(scene.Emitter, 500f, .1f);
            Assert.Equal(20.0, ship.amount, 6);
            Assert.Equal(10.0, source.amount, 6);
            extraction.Tick(scene.Emitter, 500f, .1f);
            Assert.False(extraction.Active);
            Assert.Equal("Receiving tanks full or locked", extraction.Status);

            // Room again: the last 10 u come over, then the empty source stops the run.
            ship.amount = 0.0;
            extraction.Toggle();
            // The first tick moves the last 10 u; the second finds the source empty and stops.
            extraction.Tick(scene.Emitter, 500f, .1f);
            extraction.Tick(scene.Emitter, 500f, .1f);
            Assert.Equal(10.0, ship.amount, 6);
            Assert.Equal(0.0, source.amount, 6);
            Assert.Equal("Source empty or locked", extraction.Status);
            // A refilled source that is switched off is still refused at Toggle.
            source.amount = 10.0;
            source.flowState = false;
            extraction.Toggle();
            Assert.Equal("Source empty or locked", extraction.Status);
        }

        [Fact]
        public void LowPowerOrALostTargetStopsExtraction()
        {
            Scene scene = new Scene();
            Tank(scene.Battery, "LiquidFuel", 0, 400);
            Vessel drum = Held(scene, "Drum", "LiquidFuel", 100);
            // Strength 5 makes holding cost only 0.5 + 5 × 0.025 = 0.625 EC/s, so 0.5 EC keeps the
            // hold but cannot pay extraction.
            scene.Beam.Fields["strength"].SetValue(5f, scene.Beam);
            scene.Start();
            scene.Capture(drum);
            scene.Beam.Events["ToggleExtraction"].Invoke();
            scene.Game.Run(.2f);
            Assert.True(scene.Beam.Extraction.Active);
            // Enough left to hold a while, not to pay 10 EC/s for the next tick.
            scene.Battery.Resources["ElectricCharge"].amount = .5;
            // At most ten frames, leaving the loop as soon as extraction stops.
            for (int i = 0; i < 10 && scene.Beam.Extraction.Active; i++) scene.Game.Frame();
            Assert.Equal("Extraction stopped: low power", scene.Beam.Extraction.Status);

            scene.Battery.Resources["ElectricCharge"].amount = 1000.0;
            scene.Beam.Events["ToggleExtraction"].Invoke();
            Assert.True(scene.Beam.Extraction.Active);
            // A packed target cannot be extracted from, even when Tick is called directly.
            drum.packed = true;
            scene.Beam.Extraction.Tick(scene.Emitter, 50f, .02f);
            Assert.Equal("Target unavailable", scene.Beam.Extraction.Status);
        }

        [Fact]
        public void TheChoiceIsKeptAcrossRescansAndCyclesWithTheArrows()
        {
            Scene scene = new Scene();
            Tank(scene.Battery, "LiquidFuel", 0, 100);
            Tank(scene.Battery, "Oxidizer", 0, 100);
            Vessel drum = Held(scene, "Drum", "LiquidFuel", 50);
            Tank(drum.rootPart, "Oxidizer", 50, 50);
            Tank(drum.rootPart, "MonoPropellant", 50, 50);
            scene.Start();
            scene.Capture(drum);
            ModuleTractorBeam beam = scene.Beam;
            // Sorted by name; the first that can flow is chosen.
            Assert.Equal("LiquidFuel", beam.extractionResource);
            beam.Events["OpenExtraction"].Invoke();
            scene.Game.Run(.1f);
            // The choices are LiquidFuel, MonoPropellant and Oxidizer. From index 0, "<" wraps to
            // the last one. Two ">" then wrap to LiquidFuel and on to MonoPropellant, whose label
            // differs in case from its name.
            Click(scene, "<");
            Assert.Equal("Oxidizer", beam.extractionResource);
            Click(scene, ">");
            Click(scene, ">");
            Assert.Equal("Monopropellant", beam.Extraction.Selected.Label);
            // The panel counts from one, so index 1 shows as 2 of 3.
            Assert.NotNull(Drawn("Target tanks  |  2 / 3"));
            Click(scene, ">");
            Assert.Equal("Oxidizer", beam.extractionResource);

            // A new resource on the object changes the order: the rescan keeps Oxidizer.
            Tank(drum.rootPart, "Ore", 5, 5);
            // Ore sorts between MonoPropellant and Oxidizer, moving Oxidizer to index 3. The 0.6 s
            // run gives the periodic rescan time to see it.
            scene.Game.Run(.6f);
            Assert.Equal(4, beam.Extraction.Choices.Count);
            Assert.Equal("Oxidizer", beam.Extraction.Selected.Name);
            Assert.Equal(3, beam.Extraction.Index);
            beam.Events["ReleaseTarget"].Invoke();
            scene.Game.Run(.2f);
            // After release and recapture the choice is still Oxidizer, taken from the saved
            // extractionResource.
            scene.Capture(drum);
            Assert.True(beam.HasTarget);
            Assert.Equal("Oxidizer", beam.Extraction.Selected.Name);
        }
    }
}
