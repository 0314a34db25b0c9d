using System;
using System.Collections.Generic;

namespace KerbalTractorBeam {
	/// <summary>
	/// Decides which emitter may hold each target vessel. Claims come from holds persisted on
	/// unloaded carriers plus loaded beams that own a live target.
	/// </summary>
	internal static class BeamReservations {
		private sealed class Claim { internal Guid Carrier; internal uint Emitter; }
		private static readonly Dictionary<Guid, Claim> claims = new Dictionary<Guid, Claim>();
		// Revocations are kept for the scene: this carrier/emitter pair may not
		// reclaim that exact target until it is explicitly allowed again.
		private static readonly HashSet<string> revoked = new HashSet<string>();
		private static float nextRefresh;
		/// <summary>
		/// -1 is below any unscaledTime, so the next Refresh rebuilds at once.
		/// </summary>
		internal static void Invalidate() { nextRefresh = -1; }
		internal static void BeginScene() { claims.Clear(); revoked.Clear(); Invalidate(); }
		private static string Key(Guid carrier, uint emitter, Guid target) { return carrier.ToString("N") + ":" + emitter + ":" + target.ToString("N"); }
		internal static bool Revoked(Guid carrier, uint emitter, Guid target) { return revoked.Contains(Key(carrier, emitter, target)); }
		internal static void Allow(Guid carrier, uint emitter, Guid target) { revoked.Remove(Key(carrier, emitter, target)); Invalidate(); }
		internal static void Revoke(Guid carrier, uint emitter, Guid target) {
			if (carrier == Guid.Empty || target == Guid.Empty) return;
			revoked.Add(Key(carrier, emitter, target));
			// Dropping the claim now, not at the next rebuild, frees the target immediately.
			claims.Remove(target); Invalidate();
			Vessel vessel = FlightGlobals.FindVessel(carrier); if (vessel == null || vessel.protoVessel == null) return;
			// Also drop the hold persisted on the carrier's emitter, so a leftover
			// state cannot try to restore after the revocation.
			foreach (ProtoPartSnapshot part in vessel.protoVessel.protoPartSnapshots) {
				if (part.flightID != emitter) continue;
				foreach (ProtoPartModuleSnapshot module in part.modules) {
					if (module.moduleName != "ModuleTractorBeam" || module.moduleValues == null) continue;
					foreach (ConfigNode node in module.moduleValues.GetNodes("KTB_HOLD")) {
						Guid holdCarrier, holdTarget;
						if (BeamHoldState.Ids(node,out holdCarrier,out holdTarget) && holdCarrier==carrier && holdTarget==target) module.moduleValues.RemoveNode(node);
					}
				}
			}
		}
		private static void Refresh() {
			if (UnityEngine.Time.unscaledTime < nextRefresh) return;
			// Keeping the scan at two hertz bounds its cost rather than running it per frame.
			nextRefresh = UnityEngine.Time.unscaledTime + .5f; claims.Clear();
			foreach (Vessel carrier in FlightGlobals.Vessels) {
				// Loaded carriers are skipped here because their beams are counted from the
				// instance list below.
				if (carrier == null || carrier.loaded || carrier.protoVessel == null) continue;
				// Count every persistent coupling stored on unloaded carriers.
				foreach (ProtoPartSnapshot part in carrier.protoVessel.protoPartSnapshots) {
					foreach (ProtoPartModuleSnapshot module in part.modules) {
						Guid holdCarrier,holdTarget;
						// A hold whose recorded carrier is not the vessel storing it, or one that
						// has been revoked, is ignored.
						if (module.moduleName != "ModuleTractorBeam" || module.moduleValues == null ||
						    !BeamHoldState.Ids(module.moduleValues.GetNode("KTB_HOLD"),out holdCarrier,out holdTarget) ||
						    holdCarrier!=carrier.id || Revoked(holdCarrier,part.flightID,holdTarget)) continue;
						BeamHoldState hold = BeamHoldState.Read(module.moduleValues); Vessel target = FlightGlobals.FindVessel(holdTarget);
						if (hold==null || target==null || target==carrier || target.mainBody!=carrier.mainBody) continue;
						// Reclaim the target only while its recorded anchor part still exists.
						bool anchorPresent=false;
						if (target.loaded) { foreach (Part p in target.Parts) if (p != null && p.flightID == hold.Anchor) { anchorPresent=true; break; } }
						else if (target.protoVessel != null) { foreach (ProtoPartSnapshot p in target.protoVessel.protoPartSnapshots) if (p.flightID == hold.Anchor) { anchorPresent=true; break; } }
						if (!anchorPresent) continue;
						// If two holds name the same target, the one scanned last wins. Loaded
						// beams below overwrite both.
						claims[holdTarget] = new Claim { Carrier = holdCarrier, Emitter = part.flightID };
					}
				}
			}
			// Loaded beams that own their live target count as claims too.
			foreach (ModuleTractorBeam beam in ModuleTractorBeam.Instances) {
				ModuleTractorBeam live;
				// Only the beam that TryLiveOwner reports as owner counts, so two loaded beams
				// never both claim one target.
				if (beam != null && beam.HasLiveClaim && ModuleTractorBeam.TryLiveOwner(beam.TargetId, out live) && live == beam) claims[beam.TargetId] = new Claim { Carrier = beam.vessel.id, Emitter = beam.part.flightID };
			}
		}
		internal static bool Available(Guid target, ModuleTractorBeam beam) {
			Refresh(); Claim claim;
			// One emitter can retain its chain; another emitter cannot preempt it.
			if (claims.TryGetValue(target, out claim)) { if (claim.Carrier != beam.vessel.id || claim.Emitter != beam.part.flightID) return false; }
			// Traverse the carrier's chain of holders. An emitter may never hold one of
			// its own ancestors, which would form a circular pull.
			Guid cursor = beam.vessel.id;
			// A chain without repeats cannot exceed claims.Count links. Example: B holds A and C
			// holds B. A beam on A asking for C walks A, B, C and is refused.
			for (int depth = 0; depth <= claims.Count; depth++) {
				if (cursor == target) return false;
				// No one holds the cursor, so the chain reached its root without meeting the
				// target.
				if (!claims.TryGetValue(cursor, out claim)) return true;
				cursor = claim.Carrier;
			}
			return false; // Defensive bound against corrupt or transiently cyclic claims.
		}
	}
}
