// The start: does KSP's part on the stand-in host (stubs/) and plays what a
// player does first with the Tractor Beam Emitter.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using KSPStandIn;
using UnityEngine;

/// <summary>
/// Drives one scripted session: it builds a two-part tug and a one-part drifter, starts the flight
/// scene, then invokes the emitter module's events and moves or clicks the mouse between runs of
/// frames, printing the module's state after each step.
/// </summary>
static class Program
{
    // Stock parts of KSP's own GameData, as config text.
    const string Battery = "PART\n{\n name = batteryPack\n mass = 0.05\n RESOURCE\n {\n  name = ElectricCharge\n  amount = 200\n  maxAmount = 200\n }\n}";
    const string Probe = "PART\n{\n name = probeCore\n mass = 1\n}";

    /// <summary>
    /// Returns the nearest GameData folder found by walking up from the working directory and then,
    /// if none is found, from the executable's folder. The working directory wins when both have
    /// one, and a DirectoryNotFoundException ends the run when neither does.
    /// </summary>
    static string GameData()
    {
        for (DirectoryInfo at = new DirectoryInfo(Directory.GetCurrentDirectory()); at != null; at = at.Parent)
            if (Directory.Exists(Path.Combine(at.FullName, "GameData"))) return Path.Combine(at.FullName, "GameData");
        for (DirectoryInfo at = new DirectoryInfo(AppContext.BaseDirectory); at != null; at = at.Parent)
            if (Directory.Exists(Path.Combine(at.FullName, "GameData"))) return Path.Combine(at.FullName, "GameData");
        throw new DirectoryNotFoundException("GameData");
    }

    static void Main()
    {
        // Makes the invariant culture the default, so numbers formatted without a culture, such as
        // the ToString("0.0") calls in Show, use a point as decimal mark.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        Game game = new Game(GameData());
        // The vector is the size of the box that CreatePart gives the part as its model and
        // collider, here 1.25 by 0.5 by 1.25 m.
        Part emitter = game.CreatePart("KTB_TractorBeamEmitter", new Vector3(1.25f, .5f, 1.25f));
        Part battery = game.CreatePart(ConfigNode.Parse(Battery).GetNode("PART"), new Vector3(1.25f, 1f, 1.25f));
        // CreateVessel parents the battery to the root without keeping its world pose, so this
        // local offset survives. The 0.75 m is half the emitter's 0.5 m height plus half the
        // battery's 1 m, which puts the two boxes face to face below the emitter.
        battery.transform.localPosition = new Vector3(0f, -.75f, 0f);
        Vessel ship = game.CreateVessel("Tug", Vector3.zero, Quaternion.identity, emitter, battery);
        Part probe = game.CreatePart(ConfigNode.Parse(Probe).GetNode("PART"), new Vector3(2f, 2f, 2f));
        Vessel drifter = game.CreateVessel("Drifter", new Vector3(0f, 30f, 0f), Quaternion.identity, probe);
        // Comes after both vessels exist, because starting the flight runs OnStart only on modules
        // of vessels already listed; it also sets the active vessel that LookAt needs.
        game.StartFlight(ship);
        game.LookAt(new Vector3(-6f, 10f, -30f), new Vector3(0f, 18f, 0f));
        game.Run(.2f);

        // The index finds the module by its class name; a part without it gives null, and the
        // event lookups below would then throw.
        PartModule beam = emitter.Modules["ModuleTractorBeam"];
        Console.WriteLine("Part menu of the " + emitter.partName + ":");
        // Only events whose active flag is set are printed, so the list reflects the module's
        // state after the first frames.
        foreach (BaseEvent e in beam.Events) if (e.active) Console.WriteLine("  [" + e.guiName + "]");

        Console.WriteLine("\n> Activate");
        beam.Events["ToggleAim"].Invoke();
        game.MouseAt(game.ScreenPoint(probe.transform.position));
        game.Run(.3f);
        Show(beam, battery);

        Console.WriteLine("\n> Click on the Drifter");
        // Click presses and releases over two frames of its own, before the three one-second runs
        // that follow.
        game.Click(game.ScreenPoint(probe.transform.position));
        for (int i = 0; i < 3; i++) { game.Run(1f); Show(beam, battery); }

        for (int i = 0; i < 3; i++)
        {
            Console.WriteLine("\n> Distance -1 m");
            beam.Events["StepCloser"].Invoke();
            game.Run(2f);
            Show(beam, battery);
        }

        Console.WriteLine("\n> Release");
        beam.Events["ReleaseTarget"].Invoke();
        game.Run(.5f);
        Show(beam, battery);

        Console.WriteLine("\n> Activate, and point at a vessel 255 m from the emitter");
        // Shifts the drifter by the difference between the wanted point, 255 m above the tug's
        // root, and where it is now; with the drifter near y = 30 and the tug near 0, the shift is
        // about 225 m up.
        drifter.Translate(new Vector3(0f, 255f, 0f) - drifter.vesselTransform.position + ship.vesselTransform.position);
        // Re-aims the camera at the moved drifter so its screen point stays in view for the mouse
        // steps.
        game.LookAt(new Vector3(-6f, 10f, -30f), drifter.vesselTransform.position);
        game.Run(.1f);
        beam.Events["ToggleAim"].Invoke();
        game.MouseAt(game.ScreenPoint(probe.transform.position));
        game.Run(.3f);
        game.Click(game.ScreenPoint(probe.transform.position));
        game.Run(.2f);
        Show(beam, battery);
    }

    static void Show(PartModule beam, Part battery)
    {
        foreach (string name in new[] { "beamStatus", "targetName", "distanceReadout", "loadReadout" })
            Console.WriteLine("  " + beam.Fields[name].guiName + ": " + beam.Fields[name].GetValue(beam));
        Console.WriteLine("  ElectricCharge: " + battery.Resources["ElectricCharge"].amount.ToString("0.0") + " / " + battery.Resources["ElectricCharge"].maxAmount.ToString("0"));
        // The cast needs holdDistance to be a float field; any other type throws
        // InvalidCastException here.
        Console.WriteLine("  Set distance: " + ((float)beam.Fields["holdDistance"].GetValue(beam)).ToString("0.0") + " m");
        List<string> panel = new List<string>();
        // GUI.Frame is read after the last run, so the panel shows what the last frame drew; only
        // labels and buttons with non-empty text are kept.
        foreach (GUI.Item item in GUI.Frame)
            if ((item.kind == "Label" || item.kind == "Button") && !string.IsNullOrEmpty(item.text)) panel.Add(item.text);
        Console.WriteLine("  Panel: " + string.Join(" | ", panel));
    }
}
