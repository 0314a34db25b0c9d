/*
 * Moves one resource from a captured donor vessel into the receiving vessel's tanks, charging
 * electric power per batch. Refresh scans both vessels and groups donor stock, space-object
 * deposits and matching receiver tanks into one Choice per resource. It also keeps the selection
 * by name across rescans. Toggle checks Readiness and arms the transfer. Tick then batches frame
 * time and empties stored sources first, then deposits, into each tank. Status strings double as
 * state: Refresh and Toggle compare them against "Ready" and the stored empty reason.
 */
using System;
using System.Collections.Generic;

namespace KerbalTractorBeam
{
    internal sealed class ResourceExtraction
    {
        /// <summary>
        /// Pairs an object's info module (current and threshold mass) with one resource module on
        /// the same part; Usable(Deposit) rejects pairs that no longer share a part.
        /// </summary>
        internal sealed class Deposit
        {
            internal ModuleSpaceObjectInfo Info;
            internal ModuleSpaceObjectResource Resource;
        }

        /// <summary>
        /// One entry per resource definition name, collecting every donor part holding it, every
        /// deposit yielding it, and every receiver tank that can take it.
        /// </summary>
        internal sealed class Choice
        {
            internal PartResourceDefinition Definition;
            internal string Name { get { return Definition.name; } }
            internal string Label
            {
                get { return string.IsNullOrEmpty(Definition.displayName) ? Name : Definition.displayName; }
            }
            internal readonly List<PartResource> Sources = new List<PartResource>();
            internal readonly List<PartResource> Tanks = new List<PartResource>();
            internal readonly List<Deposit> Deposits = new List<Deposit>();
        }

        /// <summary>
        /// Amounts at or below this are treated as zero when deciding whether to stop, skip or
        /// break.
        /// </summary>
        const double Epsilon = 1e-8;
        /// <summary>
        /// Electric charge drawn per second of transfer, charged from the emitter part before
        /// anything moves.
        /// </summary>
        internal const double ExtraPower = 10.0;
        internal readonly List<Choice> Choices = new List<Choice>();
        /// <summary>
        /// Mirrors Choices by definition name with ordinal comparison, so the same resource found
        /// on many parts merges into a single Choice.
        /// </summary>
        readonly Dictionary<string, Choice> lookup =
            new Dictionary<string, Choice>(StringComparer.Ordinal);
        Vessel donor, receiver;
        /// <summary>
        /// selectedName outlives rescans so the user's pick is restored after resorting.
        /// emptyReason remembers the last empty message so Refresh can tell a stale one apart from
        /// other statuses.
        /// </summary>
        string selectedName = "", emptyReason = "No transferable resources found";
        /// <summary>
        /// nextScan throttles rescans, elapsed batches Tick time, and lastFlow stamps the last
        /// frame that moved material.
        /// </summary>
        float nextScan, elapsed, lastFlow;
        internal bool Active { get; private set; }
        internal double Moved { get; private set; }
        internal double Rate { get; private set; }
        internal int Index { get; private set; }
        internal string Status { get; private set; } = "Capture an object first";
        internal string SelectedName { get { return selectedName; } }
        /// <summary>
        /// True only within 0.3 s of real time after a successful move, so it drops quickly once
        /// flow stalls even while Active stays set.
        /// </summary>
        internal bool Flowing { get { return Active && Rate > Epsilon && UnityEngine.Time.unscaledTime - lastFlow < 0.3f; } }
        internal Choice Selected { get { return Index >= 0 && Index < Choices.Count ? Choices[Index] : null; } }
        /// <summary>
        /// Clears vessels, choices and the selection index but not selectedName, which Refresh
        /// overwrites when it adopts a new vessel pair.
        /// </summary>
        internal void Reset(string reason = "Capture an object first")
        {
            Active = false; elapsed = 0f; Rate = Moved = 0.0; nextScan = 0f;
            donor = receiver = null; Choices.Clear(); lookup.Clear(); Index = -1;
            Status = reason; emptyReason = "No transferable resources found";
        }
        /// <summary>
        /// Unlike Reset, keeps the vessels, choices and the Moved total.
        /// </summary>
        internal void Stop(string reason = "Stopped")
        {
            Active = false; elapsed = 0f; Rate = 0.0; Status = reason;
        }
        /// <summary>
        /// Cycles with wrap-around; adding Count keeps a step of −1 non-negative. With 3 choices,
        /// Index 0 and direction −1 gives (0−1+3)%3 = 2. The running total is cleared for the new
        /// resource.
        /// </summary>
        internal void Select(int direction)
        {
            if (Choices.Count == 0) return;
            Stop("Ready"); Moved = 0.0;
            Index = (Index + direction + Choices.Count) % Choices.Count;
            selectedName = Choices[Index].Name;
        }
        internal void Refresh(Vessel source, Vessel destination,
                              string preferred, bool force)
        {
            // A missing or identical vessel pair leaves nothing to transfer between.
            if (source == null || destination == null || source == destination)
            { Reset(); return; }
            // A new donor or receiver starts over and seeds the selection from the caller's
            // preferred name, which may be null.
            if (donor != source || receiver != destination)
            {
                Reset("Ready"); donor = source; receiver = destination;
                selectedName = preferred ?? "";
            }
            // Rescans run at most every 0.5 s of unscaled time unless forced.
            if (!force && UnityEngine.Time.unscaledTime < nextScan) return;
            nextScan = UnityEngine.Time.unscaledTime + 0.5f;
            // Lists are rebuilt on every scan so added, removed or drained parts are picked up.
            Choices.Clear(); lookup.Clear();
            bool hasSpaceObject = false, hasResource = false;
            foreach (Part part in source.Parts)
            {
                if (part == null) continue;
                foreach (PartResource resource in part.Resources)
                    if (Transferable(resource)) GetChoice(resource.info).Sources.Add(resource);
                ModuleSpaceObjectInfo info = part.FindModuleImplementing<ModuleSpaceObjectInfo>();
                if (info == null) continue;
                hasSpaceObject = true;
                foreach (PartModule module in part.Modules)
                {
                    ModuleSpaceObjectResource deposit = module as ModuleSpaceObjectResource;
                    // Set before validity checks, so an object with only unusable deposit modules
                    // reports differently from one with none.
                    if (deposit != null) hasResource = true;
                    if (deposit == null || string.IsNullOrEmpty(deposit.resourceName) ||
                        !TractorMath.Finite(deposit.abundance) || deposit.abundance <= 0f) continue;
                    // Deposits need a known resource with positive finite density, since units are
                    // derived from mass by dividing by it.
                    PartResourceDefinition definition = PartResourceLibrary.Instance.GetDefinition(deposit.resourceName);
                    if (definition == null || !TractorMath.Finite(definition.density) || definition.density <= 0f ||
                        definition.resourceTransferMode == ResourceTransferMode.NONE) continue;
                    GetChoice(definition).Deposits.Add(new Deposit
                    { Info = info, Resource = deposit });
                }
            }
            // Receiver tanks are collected only for resources the donor offered; others have no
            // Choice to join.
            foreach (Part part in destination.Parts)
            {
                if (part == null) continue;
                foreach (PartResource tank in part.Resources)
                {
                    Choice choice;
                    if (Transferable(tank) && lookup.TryGetValue(tank.info.name, out choice))
                        choice.Tanks.Add(tank);
                }
            }
            // Sorting reorders the list, so the index is found again by name right after.
            Choices.Sort((a, b) => string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase));
            Index = Choices.FindIndex(c => c.Name == selectedName);
            if (Index < 0)
            {
                if (Active) Stop("Selected resource is no longer available");
                // If the previous pick is gone, prefer the first resource that both has stock and
                // has room, else the first in the list.
                Index = Choices.FindIndex(c => Available(c) > Epsilon && FreeSpace(c) > Epsilon);
                if (Index < 0 && Choices.Count > 0) Index = 0;
                selectedName = Selected == null ? "" : Selected.Name;
            }
            string previousReason = emptyReason;
            emptyReason = hasSpaceObject
                ? (hasResource ? "No usable deposits on this object" :
                                  "No deposits configured on this object")
                : "No transferable resources found";
            if (Selected == null) { Status = emptyReason; return; }
            // Only an empty-state message is replaced with "Ready"; statuses like "Stopped" or
            // "Extracting …" are kept.
            if (!Active && (Status == previousReason || Status == "No transferable resources found"))
                Status = "Ready";
        }
        Choice GetChoice(PartResourceDefinition definition)
        {
            Choice choice;
            if (!lookup.TryGetValue(definition.name, out choice))
            {
                choice = new Choice { Definition = definition };
                lookup.Add(definition.name, choice); Choices.Add(choice);
            }
            return choice;
        }
        static bool Finite(double value)
        { return !double.IsNaN(value) && !double.IsInfinity(value); }
        static bool Transferable(PartResource resource)
        {
            return resource != null && resource.part != null && !resource.simulationResource &&
                   resource.info != null && resource.info.resourceTransferMode != ResourceTransferMode.NONE &&
                   Finite(resource.amount) && Finite(resource.maxAmount) &&
                   resource.amount >= 0.0 && resource.maxAmount > 0.0;
        }
        /// <summary>
        /// Also requires the part still to belong to the given vessel, flow to be enabled, and a
        /// flow mode allowing the direction: In or Both to receive, Out or Both to give.
        /// </summary>
        static bool Usable(PartResource resource, Vessel owner, bool receiving)
        {
            if (!Transferable(resource) || resource.part.vessel != owner || !resource.flowState) return false;
            return receiving ? (resource.flowMode == PartResource.FlowMode.In ||
                                resource.flowMode == PartResource.FlowMode.Both)
                             : (resource.flowMode == PartResource.FlowMode.Out ||
                                resource.flowMode == PartResource.FlowMode.Both);
        }
        bool Usable(Deposit deposit)
        {
            return deposit.Info != null && deposit.Resource != null && deposit.Info.part != null &&
                   deposit.Info.part.vessel == donor && deposit.Resource.part == deposit.Info.part &&
                   TractorMath.Finite(deposit.Resource.abundance) && deposit.Resource.abundance > 0f &&
                   Finite(deposit.Info.currentMassVal) && Finite(deposit.Info.massThresholdVal) &&
                   deposit.Info.massThresholdVal >= 0.0;
        }
        /// <summary>
        /// Totals stored units plus deposit mass above its threshold converted to units. For
        /// example, mass 12 with threshold 10 and density 0.005 adds (12−10)/0.005 = 400 units.
        /// </summary>
        internal double Available(Choice choice)
        {
            if (choice == null) return 0.0;
            double units = 0.0;
            foreach (PartResource source in choice.Sources)
                if (Usable(source, donor, false)) units += Math.Max(0.0, source.amount);
            foreach (Deposit deposit in choice.Deposits)
                if (Usable(deposit)) units += Math.Max(0.0, deposit.Info.currentMassVal - deposit.Info.massThresholdVal) / choice.Definition.density;
            return units;
        }
        internal double FreeSpace(Choice choice)
        {
            if (choice == null) return 0.0;
            double free = 0.0;
            foreach (PartResource tank in choice.Tanks)
                if (Usable(tank, receiver, true)) free += Math.Max(0.0, tank.maxAmount - tank.amount);
            return free;
        }
        /// <summary>
        /// Checks in a fixed order (no selection, no tank, no room, no stock) so the first blocking
        /// cause is reported; Toggle and Tick compare the result to "Ready".
        /// </summary>
        internal string Readiness()
        {
            Choice choice = Selected;
            if (choice == null) return emptyReason;
            if (choice.Tanks.Count == 0) return "Add a matching tank to your ship";
            if (FreeSpace(choice) <= Epsilon) return "Receiving tanks full or locked";
            if (Available(choice) <= Epsilon) return "Source empty or locked";
            return "Ready";
        }
        internal void Toggle()
        {
            if (Active) { Stop("Stopped"); return; }
            string reason = Readiness();
            if (reason != "Ready") { Status = reason; return; }
            Active = true; Moved = Rate = 0.0; elapsed = 0f;
            Status = "Starting extraction";
        }
        /// <summary>
        /// Only the emitter's own vessel may act as receiver, and rails warp or an unloaded or
        /// packed vessel ends the transfer.
        /// </summary>
        internal void Tick(Part emitter, float requestedRate, float dt)
        {
            if (!Active) return;
            if (donor == null || receiver == null || donor == receiver ||
                !donor.loaded || donor.packed || !receiver.loaded || receiver.packed ||
                emitter == null || emitter.vessel != receiver || BeamTime.RailsWarp)
            { Stop("Target unavailable"); return; }
            // Bad or oversized frames are skipped without stopping.
            if (!TractorMath.Finite(dt) || dt <= 0f || dt > 0.25f) return;
            elapsed += dt;
            // Work is batched to at least 0.1 s; at 0.02 s frames, five frames accumulate and then
            // transfer once with seconds 0.1.
            if (elapsed < 0.1f) return;
            double seconds = elapsed;
            elapsed = 0f;
            string reason = Readiness();
            if (reason != "Ready") { Stop(reason); return; }
            // Charge for the actual step before moving material. A transfer
            // cap cannot starve the emitter, and a shortfall cannot move a
            // final unpaid unit.
            double powerRequested = ExtraPower * seconds;
            // A 2% shortfall is tolerated. Over 0.1 s the request is 1.0 charge, so receiving less
            // than 0.98 stops extraction.
            if (emitter.RequestResource("ElectricCharge", powerRequested) < powerRequested * 0.98)
            { Stop("Extraction stopped: low power"); return; }
            Choice choice = Selected;
            // The rate is clamped to 1–500 units per second. At 50 over 0.1 s the budget is 5
            // units, capped by total free space.
            double remaining = Math.Min(UnityEngine.Mathf.Clamp(requestedRate, 1f, 500f) * seconds,
                                        FreeSpace(choice));
            double moved = 0.0;
            foreach (PartResource source in choice.Sources)
            {
                if (remaining <= Epsilon) break;
                if (!Usable(source, donor, false)) continue;
                foreach (PartResource tank in choice.Tanks)
                {
                    if (remaining <= Epsilon) break;
                    if (source.amount <= Epsilon) break;
                    if (!Usable(tank, receiver, true)) continue;
                    // Each source/tank pair takes the least of the budget left, the source's stock
                    // and the tank's room.
                    double request = Math.Min(remaining, Math.Min(source.amount,
                                                Math.Max(0.0, tank.maxAmount - tank.amount)));
                    if (request <= Epsilon) continue;
                    double done = TransferPair(source, tank, request);
                    moved += done; remaining -= done;
                }
            }
            // Deposits are tapped only with budget left after stored sources.
            foreach (Deposit deposit in choice.Deposits)
            {
                if (remaining <= Epsilon) break;
                if (!Usable(deposit)) continue;
                // The per-deposit budget scales the raw requested rate by abundance; at 50, 0.1 s
                // and abundance 0.2 this gives 1 unit.
                double massRate = requestedRate * seconds * UnityEngine.Mathf.Clamp01(deposit.Resource.abundance);
                double massAvailable = Math.Min(remaining, massRate);
                foreach (PartResource tank in choice.Tanks)
                {
                    if (massAvailable <= Epsilon) break;
                    if (remaining <= Epsilon) break;
                    if (!Usable(tank, receiver, true)) continue;
                    // Recomputed per tank because MineInto lowers currentMassVal after each
                    // delivery.
                    double deliverable = Math.Max(0.0, deposit.Info.currentMassVal - deposit.Info.massThresholdVal);
                    double request = Math.Min(massAvailable, Math.Min(deliverable / choice.Definition.density,
                                                                       Math.Max(0.0, tank.maxAmount - tank.amount)));
                    if (request <= Epsilon) continue;
                    double done = MineInto(deposit.Info, tank, request, choice.Definition.density);
                    moved += done; remaining -= done; massAvailable -= done;
                }
            }
            Moved += moved; Rate = moved / seconds;
            if (moved > Epsilon) { lastFlow = UnityEngine.Time.unscaledTime; Status = "Extracting " + choice.Label; }
            else Stop(Readiness() == "Ready" ? "Transfer blocked" : Readiness());
        }
        /// <summary>
        /// Removes from the source first and delivers only what actually left it. If the
        /// destination rose by less, the difference is put back. For example, with 5 requested, 5
        /// taken and 3 received, 2 return to the source and 3 is returned.
        /// </summary>
        static double TransferPair(PartResource source, PartResource destination, double requested)
        {
            double sourceBefore = source.amount, destinationBefore = destination.amount, delivered = 0.0;
            try
            {
                // A negative amount draws from the source part.
                source.part.TransferResource(source, -requested, source.part);
                double taken = Math.Max(0.0, Math.Min(requested, sourceBefore - source.amount));
                if (taken > Epsilon) destination.part.TransferResource(destination, taken, source.part);
            }
            finally
            {
                double taken = Math.Max(0.0, Math.Min(requested, sourceBefore - source.amount));
                delivered = Math.Max(0.0, Math.Min(taken, destination.amount - destinationBefore));
                // A lock/flow-state mismatch or interrupted part event can take
                // resource out of the source without delivering it. Return that
                // exact material instead of silently destroying it.
                double destroyed = taken - delivered;
                if (destroyed > 0.0) source.amount = Math.Min(sourceBefore, source.amount + destroyed);
            }
            return delivered;
        }
        /// <summary>
        /// Adds units to the tank directly, then lowers the object's mass by what actually arrived
        /// times density, never below the threshold. Four units at density 0.005 remove 0.02 of
        /// mass.
        /// </summary>
        static double MineInto(ModuleSpaceObjectInfo info, PartResource tank, double units, double density)
        {
            double before = tank.amount;
            try
            {
                tank.part.TransferResource(tank, units, tank.part);
            }
            finally
            {
                double delivered = Math.Max(0.0, Math.Min(units, tank.amount - before));
                info.currentMassVal = Math.Max(info.massThresholdVal,
                                                 info.currentMassVal - delivered * density);
            }
            return Math.Max(0.0, Math.Min(units, tank.amount - before));
        }
    }
}
