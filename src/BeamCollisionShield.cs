/*
 * Suppresses physics contacts between every solid collider of a carrier vessel and each one of a
 * target vessel, and later undoes this. Refresh rebuilds both collider lists and ignores each pair
 * whose colliders are both active, recording the pair's earlier ignore flag on first sight. Pairs
 * no longer present are restored and forgotten. Refreshes are throttled to every 0.5 s unless
 * forced, a part count changes or a remembered collider changed state. Dispose restores all
 * recorded pairs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KerbalTractorBeam
{
    internal sealed class BeamCollisionShield : IDisposable
    {
        /// <summary>
        /// The key packs the carrier collider's id into the high 32 bits and the target's into the
        /// low 32.
        /// </summary>
        readonly Dictionary<ulong, Pair> pairs = new Dictionary<ulong, Pair>();
        readonly List<Collider> carrierColliders = new List<Collider>();
        readonly List<Collider> targetColliders = new List<Collider>();
        readonly HashSet<ulong> current = new HashSet<ulong>();
        readonly List<ulong> obsolete = new List<ulong>();
        /// <summary>
        /// Snapshot of each collider's state, compared by Changed to trigger an early rebuild.
        /// </summary>
        readonly List<State> states = new List<State>();
        float nextRefresh;
        int carrierCount;
        int targetCount;

        internal void Refresh(Vessel carrier, Vessel target, bool force = false)
        {
            if (!force && Time.unscaledTime < nextRefresh && carrierCount == carrier.Parts.Count && targetCount == target.Parts.Count && !Changed()) return;
            nextRefresh = Time.unscaledTime + 0.5f;
            carrierCount = carrier.Parts.Count;
            targetCount = target.Parts.Count;
            Collect(carrier, carrierColliders);
            Collect(target, targetColliders);
            current.Clear();
            states.Clear();
            Remember(carrierColliders);
            Remember(targetColliders);
            foreach (Collider a in carrierColliders)
            {
                foreach (Collider b in targetColliders)
                {
                    if (a == b) continue;
                    ulong key = ((ulong)(uint)a.GetInstanceID() << 32) | (uint)b.GetInstanceID();
                    current.Add(key);
                    Pair pair;
                    // Inactive pairs are not newly tracked. A tracked pair that goes inactive
                    // stays recorded and is not restored, since it is still present.
                    bool shouldIgnore = Active(a) && Active(b);
                    // The original ignore state is recorded once, when a pair is first
                    // filtered, so that Restore can put it back later.
                    if (!pairs.TryGetValue(key, out pair))
                    {
                        if (!shouldIgnore) continue;
                        pair = new Pair { A = a, B = b, WasIgnored = Physics.GetIgnoreCollision(a, b) };
                        pairs.Add(key, pair);
                    }
                    // Re-applies the ignore if something else cleared it.
                    if (shouldIgnore && !Physics.GetIgnoreCollision(a, b)) Physics.IgnoreCollision(a, b, true);
                }
            }
            obsolete.Clear();
            foreach (KeyValuePair<ulong, Pair> item in pairs)
            {
                if (current.Contains(item.Key)) continue;
                Restore(item.Value);
                obsolete.Add(item.Key);
            }
            // Removed after the loop, because changing a dictionary during foreach throws.
            foreach (ulong key in obsolete) pairs.Remove(key);
        }

        static bool Active(Collider collider) { return collider != null && collider.enabled && !collider.isTrigger && collider.gameObject.activeInHierarchy; }

        /// <summary>
        /// A destroyed collider, a flip in activity, a new rigidbody or a layer change all force a
        /// rebuild.
        /// </summary>
        bool Changed()
        {
            foreach (State state in states)
            {
                if (state.Collider == null || state.Active != Active(state.Collider)
                    || state.Body != state.Collider.attachedRigidbody || state.Layer != state.Collider.gameObject.layer)
                {
                    return true;
                }
            }
            return false;
        }

        void Remember(List<Collider> colliders)
        {
            foreach (Collider collider in colliders)
                states.Add(new State { Collider = collider, Active = Active(collider), Body = collider.attachedRigidbody, Layer = collider.gameObject.layer });
        }

        static void Collect(Vessel vessel, List<Collider> result)
        {
            // Only solid colliders whose nearest part is one of the vessel's own parts;
            // triggers and colliders belonging to nested parts are skipped.
            result.Clear();
            foreach (Part part in vessel.Parts)
            {
                if (part == null || part.vessel != vessel) continue;
                // Inactive children are included so they are remembered; Changed notices when they
                // activate.
                foreach (Collider collider in part.GetComponentsInChildren<Collider>(true))
                    if (collider != null && !collider.isTrigger && collider.GetComponentInParent<Part>() == part) result.Add(collider);
            }
        }

        /// <summary>
        /// Skipped when either collider is destroyed, or when both parts now belong to one vessel.
        /// </summary>
        static void Restore(Pair pair)
        {
            if (pair.A == null || pair.B == null) return;
            Part owner = pair.A.GetComponentInParent<Part>();
            Part other = pair.B.GetComponentInParent<Part>();
            if (owner != null && other != null && owner.vessel != null && owner.vessel == other.vessel) return;
            Physics.IgnoreCollision(pair.A, pair.B, pair.WasIgnored);
        }

        public void Dispose()
        {
            foreach (Pair pair in pairs.Values) Restore(pair);
            pairs.Clear();
            carrierColliders.Clear();
            targetColliders.Clear();
            states.Clear();
            current.Clear();
            obsolete.Clear();
            // Zeroed so the next Refresh is not throttled.
            nextRefresh = 0f;
        }

        sealed class Pair { internal Collider A; internal Collider B; internal bool WasIgnored; }

        sealed class State { internal Collider Collider; internal Rigidbody Body; internal bool Active; internal int Layer; }
    }
}
