/*
 * Builds the standard test flight: a two-part tug whose emitter sits on a battery, plus helpers
 * that add one-part objects, start the flight with the camera placed, and capture a vessel the way
 * a player would. Tests call the constructor and Object first, then Start, then Capture. Vessels
 * are created before Start because WarpTests gives them orbital speed before the flight begins.
 * Beam looks the module up on each call, so it always reflects the emitter's current module.
 */
using System.IO;
using KSPStandIn;
using UnityEngine;

namespace KerbalTractorBeam.Tests
{
    /// <summary>A flight scene on the stand-in host: a tug (emitter over a battery) at the origin, emitter up along +y.</summary>
    internal sealed class Scene
    {
        internal readonly Game Game;
        internal readonly Part Emitter, Battery;
        internal readonly Vessel Ship;
        internal ModuleTractorBeam Beam => (ModuleTractorBeam)Emitter.Modules["ModuleTractorBeam"];

        internal static string GameData
        {
            get
            {
                // Walks up from the test binary's directory to the first ancestor that has a
                // GameData folder. If the filesystem root is reached without one, it throws.
                for (DirectoryInfo at = new DirectoryInfo(System.AppContext.BaseDirectory); at != null; at = at.Parent)
                    if (Directory.Exists(Path.Combine(at.FullName, "GameData"))) return Path.Combine(at.FullName, "GameData");
                throw new DirectoryNotFoundException("GameData");
            }
        }

        internal Scene(double altitude = 100000.0, double charge = 5000.0)
        {
            Game = new Game(GameData, altitude);
            Emitter = Game.CreatePart("KTB_TractorBeamEmitter", new Vector3(1.25f, .5f, 1.25f));
            Battery = Part("battery", 1f, new Vector3(1.25f, 1f, 1.25f), "ElectricCharge", charge);
            // The emitter is 0.5 m tall and the battery 1 m, so the centres are 0.25 + 0.5 = 0.75
            // m apart. That stacks the battery directly under the emitter.
            Battery.transform.localPosition = new Vector3(0f, -.75f, 0f);
            Ship = Game.CreateVessel("Tug", Vector3.zero, Quaternion.identity, Emitter, Battery);
        }

        /// <summary>A part from config text; an optional resource tank, full.</summary>
        internal Part Part(string name, float mass, Vector3 size, string resource = null, double amount = 0.0, string extra = "")
        {
            // Amount and maxAmount are both set from the same value, so the tank starts full. With
            // no resource, the tank text is empty and the part has no RESOURCE node.
            string tank = resource == null ? "" : "RESOURCE\n{\nname = " + resource + "\namount = " + amount + "\nmaxAmount = " + amount + "\n}\n";
            return Game.CreatePart(ConfigNode.Parse("PART\n{\nname = " + name + "\nmass = " + mass + "\n" + tank + extra + "}").GetNode("PART"), size);
        }

        /// <summary>A one-part vessel (2 m box) at a position.</summary>
        internal Vessel Object(string name, Vector3 position, float mass = 1f) =>
            Game.CreateVessel(name, position, Quaternion.identity, Part(name, mass, Vector3.one * 2f));

        internal Scene Start()
        {
            Game.StartFlight(Ship);
            // The camera sits off to the side and looks at (0, 20, 0), about where the tests place
            // their objects. This keeps the targets on screen for ScreenPoint and clicks.
            Game.LookAt(new Vector3(-8f, 5f, -40f), new Vector3(0f, 20f, 0f));
            Game.Run(.1f);
            return this;
        }

        /// <summary>"Activate", the mouse on the vessel, a click: what a player does to capture.</summary>
        internal void Capture(Vessel target)
        {
            // ToggleAim arms the beam, and the 0.2 s run lets the aim reach the pointed vessel
            // before the click. The last 0.1 s lets the capture take effect before the caller
            // asserts on it.
            Beam.Events["ToggleAim"].Invoke();
            Point(target);
            Game.Run(.2f);
            Game.Click(Game.ScreenPoint(target.vesselTransform.position));
            Game.Run(.1f);
        }

        internal void Point(Vessel target) => Game.MouseAt(Game.ScreenPoint(target.vesselTransform.position));

        /// <summary>
        /// Measured from the emitter's position to the target's centre of mass. PlacementTests
        /// compares this with holdDistance.
        /// </summary>
        internal float Distance(Vessel target) => Vector3.Distance(Emitter.transform.position, (Vector3)target.CoM);

        /// <summary>
        /// Checks every screen message posted so far by substring, so a longer message that
        /// contains the text also matches.
        /// </summary>
        internal bool Posted(string message) => ScreenMessages.Posted.Exists(m => m.message.Contains(message));
    }
}
