// Stand-in for what KSP itself does to save and load a flight, written for this
// plug-in; not KSP's code: the flight as ConfigNode text (each vessel's id, each
// part's flightID, each module's persistent fields and what its OnSave writes),
// loaded back into new objects (OnLoad, then OnStart), and vessels unloaded to
// ProtoVessel snapshots and loaded from them again as they leave and enter range.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace KSPStandIn
{
    public sealed partial class Game
    {
        // KSP loads the vessels within this distance of the active one; the others stay snapshots.
        const float VesselLoadDistance = 2250f;
        readonly Dictionary<ProtoVessel, ConfigNode> protoNodes = new Dictionary<ProtoVessel, ConfigNode>();

        /// <summary>The flight as KSP's save file writes it: a GAME node with FLIGHTSTATE and its VESSELs.</summary>
        public string Save()
        {
            ConfigNode game = new ConfigNode("GAME");
            ConfigNode flight = game.AddNode("FLIGHTSTATE");
            flight.AddValue("UT", Planetarium.GetUniversalTime().ToString("R", SaveText.Invariant));
            flight.AddValue("activeVessel", FlightGlobals.Vessels.IndexOf(FlightGlobals.ActiveVessel));
            foreach (Vessel vessel in FlightGlobals.Vessels)
                if (vessel != null) flight.AddNode(vessel.loaded ? BackupVessel(vessel) : protoNodes[vessel.protoVessel]);
            return game.ToString();
        }

        /// <summary>Loads a saved flight into this new game: vessels near the active one are built
        /// (OnLoad), the others kept as snapshots; the flight starts (OnStart) and the built vessels go off rails.</summary>
        public Vessel Load(string save)
        {
            ConfigNode flight = ConfigNode.Parse(save).GetNode("GAME").GetNode("FLIGHTSTATE");
            Planetarium.universalTime = double.Parse(flight.GetValue("UT"), SaveText.Invariant);
            ConfigNode[] nodes = flight.GetNodes("VESSEL");
            int active = int.Parse(flight.GetValue("activeVessel"), SaveText.Invariant);
            Vector3 center = SaveText.Vector(nodes[active].GetValue("position"));
            List<Vessel> built = new List<Vessel>();
            Vessel activeVessel = null;
            for (int i = 0; i < nodes.Length; i++)
            {
                bool near = Vector3.Distance(SaveText.Vector(nodes[i].GetValue("position")), center) <= VesselLoadDistance;
                Vessel vessel = near ? BuildVessel(nodes[i]) : UnloadedVessel(nodes[i]);
                if (near) built.Add(vessel);
                if (i == active) activeVessel = vessel;
            }
            StartFlight(activeVessel);
            foreach (Vessel vessel in built)
            {
                vessel.packed = false;
                GameEvents.onVesselGoOffRails.Fire(vessel);
            }
            return activeVessel;
        }

        /// <summary>A vessel leaves range: it goes on rails, its modules save into its snapshot, its parts are destroyed.</summary>
        public Vessel Unload(Vessel vessel)
        {
            vessel.packed = true;
            GameEvents.onVesselGoOnRails.Fire(vessel);
            ConfigNode node = BackupVessel(vessel);
            FlightGlobals.Vessels.Remove(vessel);
            UnityEngine.Object.Destroy(vessel.gameObject);
            return UnloadedVessel(node);
        }

        /// <summary>A vessel enters range: its parts are built from its snapshot (OnLoad, OnStart), then it goes off rails.</summary>
        public Vessel LoadVessel(Vessel unloaded)
        {
            ConfigNode node = protoNodes[unloaded.protoVessel];
            FlightGlobals.Vessels.Remove(unloaded);
            UnityEngine.Object.Destroy(unloaded.gameObject);
            Vessel vessel = BuildVessel(node);
            StartModules(vessel);
            vessel.packed = false;
            GameEvents.onVesselGoOffRails.Fire(vessel);
            return vessel;
        }

        /// <summary>KSP's BackupVessel: the vessel's VESSEL node, kept as its ProtoVessel.</summary>
        ConfigNode BackupVessel(Vessel vessel)
        {
            ConfigNode node = new ConfigNode("VESSEL");
            node.AddValue("pid", vessel.id.ToString("N"));
            node.AddValue("name", vessel.vesselName);
            node.AddValue("position", SaveText.Of(vessel.vesselTransform.position));
            node.AddValue("rotation", SaveText.Of(vessel.vesselTransform.rotation));
            node.AddValue("velocity", SaveText.Of((Vector3)vessel.obt_velocity));
            foreach (Part part in vessel.Parts)
            {
                ConfigNode saved = node.AddNode("PART");
                saved.AddValue("name", part.partName);
                saved.AddValue("uid", part.flightID);
                saved.AddValue("mass", part.Rigidbody.mass.ToString("R", SaveText.Invariant));
                // The stand-in's box model, which KSP would take from the part's prefab.
                saved.AddValue("size", SaveText.Of(part.transform.Find("model").GetComponent<BoxCollider>().size));
                saved.AddValue("pos", SaveText.Of(part == vessel.rootPart ? Vector3.zero : part.transform.localPosition));
                saved.AddValue("rot", SaveText.Of(part == vessel.rootPart ? Quaternion.identity : part.transform.localRotation));
                foreach (PartResource resource in part.Resources)
                {
                    ConfigNode tank = saved.AddNode("RESOURCE");
                    tank.AddValue("name", resource.resourceName);
                    tank.AddValue("amount", resource.amount.ToString("R", SaveText.Invariant));
                    tank.AddValue("maxAmount", resource.maxAmount.ToString("R", SaveText.Invariant));
                }
                foreach (PartModule module in part.Modules) module.Save(saved.AddNode("MODULE"));
            }
            vessel.protoVessel = ProtoOf(node);
            return node;
        }

        /// <summary>The ProtoVessel of a VESSEL node; its module snapshots are the node's own MODULE nodes.</summary>
        ProtoVessel ProtoOf(ConfigNode node)
        {
            ProtoVessel proto = new ProtoVessel { vesselID = new Guid(node.GetValue("pid")), vesselName = node.GetValue("name") };
            foreach (ConfigNode part in node.GetNodes("PART"))
            {
                ProtoPartSnapshot snapshot = new ProtoPartSnapshot { flightID = uint.Parse(part.GetValue("uid"), SaveText.Invariant), partName = part.GetValue("name") };
                foreach (ConfigNode module in part.GetNodes("MODULE"))
                    snapshot.modules.Add(new ProtoPartModuleSnapshot { moduleName = module.GetValue("name"), moduleValues = module });
                proto.protoPartSnapshots.Add(snapshot);
            }
            protoNodes[proto] = node;
            return proto;
        }

        /// <summary>A vessel out of range: no parts, only its snapshot and where it is.</summary>
        Vessel UnloadedVessel(ConfigNode node)
        {
            Vessel vessel = new GameObject(node.GetValue("name")).AddComponent<Vessel>();
            vessel.protoVessel = ProtoOf(node);
            vessel.id = vessel.protoVessel.vesselID;
            vessel.vesselName = vessel.protoVessel.vesselName;
            vessel.loaded = false;
            vessel.packed = true;
            vessel.mainBody = Body;
            vessel.transform.position = SaveText.Vector(node.GetValue("position"));
            vessel.transform.rotation = SaveText.Rotation(node.GetValue("rotation"));
            FlightGlobals.Vessels.Add(vessel);
            return vessel;
        }

        /// <summary>A vessel built from its VESSEL node, on rails: parts from their prefab and saved
        /// values (modules load their saved node), with their flightIDs and the vessel's id.</summary>
        Vessel BuildVessel(ConfigNode node)
        {
            List<Part> parts = new List<Part>();
            // The saved orbital velocity, in the scene's frame as Krakensbane moves it.
            Vector3 velocity = (Vector3)((Vector3d)SaveText.Vector(node.GetValue("velocity")) - Krakensbane.GetFrameVelocity());
            foreach (ConfigNode saved in node.GetNodes("PART"))
            {
                string name = saved.GetValue("name");
                ConfigNode config = new ConfigNode("PART");
                config.AddValue("name", name);
                config.AddValue("mass", saved.GetValue("mass"));
                foreach (ConfigNode resource in saved.GetNodes("RESOURCE")) config.AddNode(resource);
                partConfigs.TryGetValue(name, out ConfigNode prefab);
                foreach (ConfigNode module in saved.GetNodes("MODULE"))
                {
                    // The prefab's values (part config) first, then the saved ones.
                    ConfigNode merged = config.AddNode("MODULE");
                    ConfigNode original = prefab == null ? null : Array.Find(prefab.GetNodes("MODULE"), m => m.GetValue("name") == module.GetValue("name"));
                    if (original != null) foreach (KeyValuePair<string, string> value in original.Values) merged.AddValue(value.Key, value.Value);
                    foreach (KeyValuePair<string, string> value in module.Values) merged.SetValue(value.Key, value.Value);
                    foreach (ConfigNode child in module.GetNodes()) merged.AddNode(child);
                }
                Part part = CreatePart(config, SaveText.Vector(saved.GetValue("size")));
                part.flightID = uint.Parse(saved.GetValue("uid"), SaveText.Invariant);
                part.transform.localPosition = SaveText.Vector(saved.GetValue("pos"));
                part.transform.localRotation = SaveText.Rotation(saved.GetValue("rot"));
                part.Rigidbody.velocity = velocity;
                parts.Add(part);
            }
            Vessel vessel = CreateVessel(node.GetValue("name"), SaveText.Vector(node.GetValue("position")), SaveText.Rotation(node.GetValue("rotation")), parts.ToArray());
            vessel.id = new Guid(node.GetValue("pid"));
            vessel.packed = true;
            vessel.protoVessel = ProtoOf(node);
            return vessel;
        }

        // Numbers and vectors as the save text writes them.
        static class SaveText
        {
            internal static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
            internal static string Of(params float[] values) => string.Join(",", Array.ConvertAll(values, v => v.ToString("R", Invariant)));
            internal static string Of(Vector3 v) => Of(v.x, v.y, v.z);
            internal static string Of(Quaternion q) => Of(q.x, q.y, q.z, q.w);
            static float[] Numbers(string text) => Array.ConvertAll(text.Split(','), v => float.Parse(v, Invariant));
            internal static Vector3 Vector(string text) { float[] v = Numbers(text); return new Vector3(v[0], v[1], v[2]); }
            internal static Quaternion Rotation(string text) { float[] q = Numbers(text); return new Quaternion(q[0], q[1], q[2], q[3]); }
        }
    }
}
