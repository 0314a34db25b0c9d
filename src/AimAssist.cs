/*
 * Picks the part a tractor beam would grab from the cursor position on each call to Update. The
 * exact cursor ray is tried first, and a surface that passes CheckCandidate is chosen without
 * assistance. Failing that, a previously chosen part is kept while its stored point stays near the
 * cursor. On a throttled schedule, parts around the cursor are sphere-cast as seeds and bisected
 * toward the cursor, and the closest by screen distance wins. Every accepted target passes
 * CheckCandidate: a loaded, unheld foreign vessel reached by an unblocked emitter ray within range
 * and cone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KerbalTractorBeam
{
    internal sealed class AimAssist
    {
        /// <summary>
        /// Hysteresis: a new assisted target must sit within 32 pixels of the cursor, but a
        /// retained one is only dropped beyond 46 pixels, so a target near the edge does not
        /// flicker on and off.
        /// </summary>
        const float AcquirePixels = 32f;
        const float ReleasePixels = 46f;
        /// <summary>
        /// The part and the point on it, in that part's local space, so the lock follows the part
        /// while it moves.
        /// </summary>
        Part retained;
        Vector3 retainedLocal;
        /// <summary>
        /// Unscaled time before which the seed search is skipped unless the call is fresh.
        /// </summary>
        float nextSearch;
        Camera camera;
        Vessel carrier;
        Transform emitter;
        Vector2 mouse;
        float range;
        float halfAngle;
        float reach;
        /// <summary>
        /// Supplied by the caller; false rejects a vessel as already held or linked.
        /// </summary>
        Func<Vessel, bool> available;
        /// <summary>
        /// Reused hit buffers; Front and FindSeeds grow them when a cast fills them.
        /// </summary>
        RaycastHit[] rayHits = new RaycastHit[64];
        RaycastHit[] sweepHits = new RaycastHit[96];
        readonly List<Seed> seeds = new List<Seed>();
        /// <summary>
        /// Per-vessel attempt counts within one seed search.
        /// </summary>
        readonly Dictionary<Guid, int> tried = new Dictionary<Guid, int>();
        /// <summary>
        /// Beam-ray results per collider instance id; cleared at the start of each Update so they
        /// never outlive the frame's geometry.
        /// </summary>
        readonly Dictionary<int, BeamCheck> beamChecks = new Dictionary<int, BeamCheck>();
        int syncedFrame = -1;

        internal Part TargetPart { get; private set; }
        internal Vector3 Point { get; private set; }
        internal Vector3 BeamPoint { get; private set; }
        internal Vector3 ObservedPoint { get; private set; }
        internal bool HasSurface { get; private set; }
        internal float SurfaceDistance { get; private set; }
        internal string ObjectName { get; private set; }
        internal bool Assisted { get; private set; }
        internal string Hint { get; private set; }

        /// <summary>
        /// Clears the lock, the throttle and all caches. The next Update then syncs transforms and
        /// runs a seed search immediately.
        /// </summary>
        internal void Reset() { retained = TargetPart = null; nextSearch = 0f; syncedFrame = -1; Assisted = HasSurface = false; SurfaceDistance = -1f; ObjectName = "None"; beamChecks.Clear(); seeds.Clear(); tried.Clear(); }

        internal void Update(Camera view, Vector2 cursor, Vessel source, Transform origin, float maxRange, float cone, Func<Vessel, bool> canHold, bool fresh)
        {
            camera = view;
            mouse = cursor;
            carrier = source;
            emitter = origin;
            range = maxRange;
            halfAngle = cone;
            available = canHold;
            // Camera-to-emitter distance plus range plus a 5 m margin. Any point within range of
            // the emitter is therefore reachable by a cursor ray; e.g. camera 20 m from the
            // emitter and range 50 gives reach 75.
            reach = Vector3.Distance(view.transform.position, origin.position) + range + 5f;
            // Transforms are synced at most once per frame unless fresh, so the casts below see
            // where parts have actually moved.
            if (syncedFrame != Time.frameCount || fresh)
            {
                Physics.SyncTransforms();
                syncedFrame = Time.frameCount;
            }
            beamChecks.Clear();
            TargetPart = null;
            Assisted = false;
            Hint = "Point at an object and click";
            HasSurface = false;
            SurfaceDistance = -1f;
            ObjectName = "None";

            RaycastHit sight;
            if (Front(camera.ScreenPointToRay(new Vector3(mouse.x, mouse.y, 0f)), reach, out sight))
            {
                HasSurface = true;
                ObservedPoint = sight.point;
                Part observed = ResolvePart(sight.collider);
                if (observed != null && observed.vessel != null) ObjectName = observed.vessel.vesselName;
                BeamCheck exact;
                // A direct hit that passes every check is used as-is, unassisted. Otherwise its
                // distance and reason remain as the hint unless an assisted target replaces them.
                if (CheckCandidate(sight, out exact)) { Choose(sight, exact, false); return; }
                SurfaceDistance = exact.Distance;
                Hint = exact.Reason;
            }

            // Dynamics can briefly move a visible part beyond the first cast. The locked
            // surface may drift a few pixels before the recomputed ray realigns with it.
            Part best = null;
            RaycastHit bestHit = default(RaycastHit);
            float bestPixels = float.MaxValue;
            // The retained point is reprojected; it survives only in front of the camera (z > 0),
            // within ReleasePixels of the cursor, and while its pixel still passes TryScreen for
            // the same vessel. Its pixel distance then becomes the score to beat.
            if (retained != null && retained.vessel != null)
            {
                Vector3 world = retained.transform.TransformPoint(retainedLocal);
                Vector3 screen = camera.WorldToScreenPoint(world);
                RaycastHit locked;
                if (screen.z > 0f && Vector2.Distance(new Vector2(screen.x, screen.y), mouse) <= ReleasePixels && TryScreen(new Vector2(screen.x, screen.y), retained.vessel, out locked))
                {
                    best = ResolvePart(locked.collider);
                    bestHit = locked;
                    bestPixels = PixelDistance(locked.point);
                }
                else retained = null;
            }

            // The search runs at most every 0.08 s, or immediately when fresh.
            if (fresh || Time.unscaledTime >= nextSearch)
            {
                nextSearch = Time.unscaledTime + 0.08f;
                FindSeeds();
                tried.Clear();
                // Seeds are tried nearest first: at most 24 attempts overall and 3 per vessel.
                // Seeds whose part or vessel has gone are skipped without counting.
                for (int attempts = 0, i = 0; i < seeds.Count && attempts < 24; i++)
                {
                    Seed seed = seeds[i];
                    if (seed.Part == null || seed.Part.vessel == null) continue;
                    int count;
                    tried.TryGetValue(seed.Part.vessel.id, out count);
                    if (count >= 3) continue;
                    tried[seed.Part.vessel.id] = count + 1;
                    attempts++;
                    RaycastHit hit;
                    Vector2 pixel;
                    // The seed's hit point is tried first, then its collider's center; each must
                    // lie within 128 pixels of the cursor.
                    if (!SeedHit(seed.Point, seed.Part.vessel, out pixel, out hit) && !SeedHit(seed.Center, seed.Part.vessel, out pixel, out hit)) continue;
                    // Move to this part's local boundary, not to its whole bounds.
                    Vector2 low = mouse;
                    // The pixel always keeps a ray that passes TryScreen; failing probes move low
                    // instead. Six halvings shrink the gap to 1/64, e.g. 100 pixels to about 1.6.
                    for (int bisections = 0; bisections < 6; bisections++)
                    {
                        Vector2 probe = (pixel + low) * 0.5f;
                        RaycastHit edge;
                        if (TryScreen(probe, seed.Part.vessel, out edge)) { pixel = probe; hit = edge; }
                        else low = probe;
                    }
                    // Scored by the reprojected hit point, not the probe pixel.
                    float pixels = PixelDistance(hit.point);
                    if (pixels > AcquirePixels) continue;
                    Part part = ResolvePart(hit.collider);
                    // A part on a different vessel than the current best needs a 6-pixel margin.
                    // With best at 10, another vessel at 5 scores 11 and loses, while a part of
                    // the same vessel at 9 wins.
                    bool sameVessel = best != null && part.vessel == best.vessel;
                    float score = pixels + (best != null && !sameVessel ? 6f : 0f);
                    if (score >= bestPixels) continue;
                    best = part;
                    bestHit = hit;
                    bestPixels = pixels;
                }
            }

            BeamCheck check;
            if (best != null && CheckCandidate(bestHit, out check))
            {
                // A compact part can win by screen distance while a larger part is still
                // beneath the cursor. Never retain a target whose endpoint ray is blocked.
                Choose(bestHit, check, true);
            }
            else
            {
                retained = null;
            }
        }

        /// <summary>
        /// Publishes the target and stores the hit in part-local space for retention on later
        /// calls.
        /// </summary>
        void Choose(RaycastHit hit, BeamCheck check, bool assisted)
        {
            Part part = ResolvePart(hit.collider);
            retained = TargetPart = part;
            Point = hit.point;
            retainedLocal = part.transform.InverseTransformPoint(Point);
            BeamPoint = check.Point;
            SurfaceDistance = check.Distance;
            ObjectName = part.vessel.vesselName;
            HasSurface = true;
            ObservedPoint = Point;
            Assisted = assisted;
            Hint = assisted ? "Assisted - click to capture" : "Ready - click to capture";
        }

        /// <summary>
        /// Looks for a Part above the collider, then above its rigidbody, then through the
        /// FlightGlobals cached lookups. Cached results are accepted only if Current; null when
        /// nothing qualifies.
        /// </summary>
        internal static Part ResolvePart(Collider collider)
        {
            if (collider == null) return null;
            Part part = collider.GetComponentInParent<Part>();
            if (part == null && collider.attachedRigidbody != null) part = collider.attachedRigidbody.GetComponentInParent<Part>();
            if (part != null) return part;
            PartPointer pointer = FlightGlobals.GetPartPointerUpwardsCached(collider.gameObject);
            if (Current(pointer != null ? pointer.PartReference : null)) return pointer.PartReference;
            Part cached = FlightGlobals.GetPartUpwardsCached(collider.gameObject);
            return Current(cached) ? cached : null;
        }

        /// <summary>
        /// True only for a live part of a loaded vessel that is still listed in that vessel's
        /// parts.
        /// </summary>
        static bool Current(Part part)
        {
            return part != null && part.vessel != null && part.vessel.loaded && part.gameObject.activeInHierarchy && part.vessel.Parts.Contains(part);
        }

        /// <summary>
        /// Rejects in order: no part or the carrier's own part, an unloaded or packed vessel, an
        /// unavailable vessel, then a beam that cannot reach. The check is always assigned so
        /// callers can show its reason and distance.
        /// </summary>
        bool CheckCandidate(RaycastHit sight, out BeamCheck check)
        {
            Part part = ResolvePart(sight.collider);
            check = new BeamCheck { Point = sight.point, Distance = Vector3.Distance(emitter.position, sight.point), Reason = "No vessel under cursor" };
            if (part == null || part.vessel == null || part.vessel == carrier) return false;
            if (!part.vessel.loaded || part.vessel.packed) { check.Reason = "Object outside physics range"; return false; }
            if (!available(part.vessel)) { check.Reason = "Object already held or linked"; return false; }
            Collider test = sight.collider;
            int id = test.GetInstanceID();
            if (!beamChecks.TryGetValue(id, out check))
            {
                // The beam ray toward the collider's center is cached per collider; if it
                // fails, rays toward the observed point are tried next.
                check = CheckBeamRay(part.vessel, test.bounds.center, test.bounds.extents.magnitude);
                beamChecks.Add(id, check);
            }
            if (check.Valid) return true;
            // Falls back to the observed point, first nudged 2% toward the collider center to land
            // just inside the surface, then the exact point.
            BeamCheck alternate = CheckBeamRay(part.vessel, Vector3.Lerp(sight.point, test.bounds.center, 0.02f), test.bounds.extents.magnitude);
            if (!alternate.Valid)
                alternate = CheckBeamRay(part.vessel, sight.point, test.bounds.extents.magnitude);
            if (alternate.Valid)
            {
                check = alternate;
                return true;
            }
            // Last resort for an emitter inside a primitive or convex collider. ClosestPoint
            // returns the query point itself when that point is inside, so a zero gap confirms
            // containment.
            MeshCollider mesh = test as MeshCollider;
            bool primitive = test is BoxCollider || test is SphereCollider || test is CapsuleCollider || (mesh != null && mesh.convex);
            if (primitive && test.enabled && test.gameObject.activeInHierarchy && test.bounds.Contains(emitter.position) && (test.ClosestPoint(emitter.position) - emitter.position).sqrMagnitude < 1e-8f)
            {
                check = new BeamCheck { Valid = true, Point = emitter.position, Distance = 0f, Reason = "Ready (emitter inside target)" };
                return true;
            }
            // If the center ray hit nothing at all, the observed-point ray's reason is reported
            // instead.
            if (check.Reason == "No beam contact") check = alternate;
            return false;
        }

        /// <summary>
        /// Casts from the emitter past the point by twice the collider radius plus 0.1 m, so a ray
        /// aimed at a center still exits the far side; e.g. 10 m away with radius 1.5 gives 13.1 m.
        /// The first non-carrier hit must belong to the wanted vessel, then lie within range and
        /// within halfAngle degrees of emitter.up.
        /// </summary>
        BeamCheck CheckBeamRay(Vessel wanted, Vector3 point, float radius)
        {
            Vector3 direction = point - emitter.position;
            BeamCheck check = new BeamCheck { Point = point, Distance = direction.magnitude, Reason = "No beam contact" };
            // A zero-length direction cannot be normalized, so the check stays invalid.
            if (direction.sqrMagnitude < 1e-8f) return check;
            RaycastHit beam;
            if (!Front(new Ray(emitter.position, direction.normalized), direction.magnitude + radius * 2f + 0.1f, out beam)) return check;
            Part part = ResolvePart(beam.collider);
            if (part == null || part.vessel != wanted) { check.Reason = "Beam path blocked"; return check; }
            check.Point = beam.point;
            check.Distance = Vector3.Distance(emitter.position, beam.point);
            // Reachability tolerates float collider/endpoint rounding.
            if (check.Distance > range + 0.02f) { check.Reason = "Out of range: " + check.Distance.ToString("0.0") + " / " + range.ToString("0") + " m"; return check; }
            if (Vector3.Angle(emitter.up, beam.point - emitter.position) > halfAngle) { check.Reason = "Aim angle limit"; return check; }
            check.Valid = true;
            check.Reason = "Ready";
            return check;
        }

        /// <summary>
        /// Casts a camera ray through the pixel. The call succeeds only if the nearest non-carrier
        /// hit belongs to the wanted vessel and passes the full CheckCandidate.
        /// </summary>
        bool TryScreen(Vector2 pixel, Vessel wanted, out RaycastHit hit)
        {
            if (!Front(camera.ScreenPointToRay(new Vector3(pixel.x, pixel.y, 0f)), reach, out hit)) return false;
            Part part = ResolvePart(hit.collider);
            BeamCheck check;
            return part != null && part.vessel == wanted && CheckCandidate(hit, out check);
        }

        bool SeedHit(Vector3 world, Vessel wanted, out Vector2 pixel, out RaycastHit hit)
        {
            Vector3 screen = camera.WorldToScreenPoint(world);
            pixel = new Vector2(screen.x, screen.y);
            hit = default(RaycastHit);
            return screen.z > 0f && Vector2.Distance(pixel, mouse) <= 128f && TryScreen(pixel, wanted, out hit);
        }

        float PixelDistance(Vector3 point)
        {
            Vector3 screen = camera.WorldToScreenPoint(point);
            return Vector2.Distance(new Vector2(screen.x, screen.y), mouse);
        }

        /// <summary>
        /// Finds the nearest hit that does not belong to the carrier. The results are scanned for
        /// the minimum distance because RaycastNonAlloc does not sort them.
        /// </summary>
        bool Front(Ray ray, float distance, out RaycastHit nearest)
        {
            int count;
            while (true)
            {
                count = Physics.RaycastNonAlloc(ray, rayHits, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                // A full buffer may mean truncated results: it doubles up to 1024 entries, then is
                // refilled from RaycastAll and sized to fit.
                if (count < rayHits.Length) break;
                if (rayHits.Length >= 1024)
                {
                    // Far larger than any plausible part stack. Fall back without busy retries.
                    RaycastHit[] all = Physics.RaycastAll(ray, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                    count = all.Length;
                    rayHits = new RaycastHit[Mathf.Max(64, count + 64)];
                    Array.Copy(all, rayHits, count);
                    break;
                }
                rayHits = new RaycastHit[Mathf.Max(64, rayHits.Length * 2)];
            }
            nearest = default(RaycastHit);
            float nearestDistance = float.MaxValue;
            bool any = false;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = rayHits[i];
                if (hit.collider == null || hit.distance >= nearestDistance) continue;
                Part part = ResolvePart(hit.collider);
                if (part != null && part.vessel == carrier) continue;
                nearest = hit;
                nearestDistance = hit.distance;
                any = true;
            }
            return any;
        }

        void FindSeeds()
        {
            seeds.Clear();
            Ray center = camera.ScreenPointToRay(new Vector3(mouse.x, mouse.y, 0f));
            // World radius that the acquisition pixel window covers at full reach,
            // derived from the camera's vertical field of view.
            float radius = 2f * reach * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f) * AcquirePixels / Mathf.Max(1f, camera.pixelHeight);
            int count;
            while (true)
            {
                // The radius never drops below 0.05 m.
                count = Physics.SphereCastNonAlloc(center, Mathf.Max(0.05f, radius), sweepHits, reach, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                if (count < sweepHits.Length) break;
                if (sweepHits.Length >= 1024)
                {
                    RaycastHit[] all = Physics.SphereCastAll(center, Mathf.Max(0.05f, radius), reach, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                    count = all.Length;
                    sweepHits = new RaycastHit[Mathf.Max(96, count + 64)];
                    Array.Copy(all, sweepHits, count);
                    break;
                }
                sweepHits = new RaycastHit[Mathf.Max(96, sweepHits.Length * 2)];
            }
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = sweepHits[i];
                if (hit.collider == null) continue;
                Part part = ResolvePart(hit.collider);
                if (part == null || part.vessel == null || part.vessel == carrier || !part.vessel.loaded || part.vessel.packed || !available(part.vessel)) continue;
                Vector3 boundsCenter = hit.collider.bounds.center;
                // Hits that overlap the sphere at its start report zero distance and no usable
                // point, so the collider's bounds center is used instead.
                Vector3 world = hit.distance > 0f ? hit.point : boundsCenter;
                if (camera.WorldToScreenPoint(world).z <= 0f) continue;
                float pixels = PixelDistance(world);
                // 128 pixels, matching the limit in SeedHit.
                if (pixels > AcquirePixels * 4f) continue;
                seeds.Add(new Seed { Part = part, Point = world, Center = boundsCenter, Score = pixels });
            }
            seeds.Sort(delegate(Seed a, Seed b) { return a.Score.CompareTo(b.Score); });
        }

        /// <summary>
        /// Point is where the beam meets the target, or the aimed point on failure; Distance is
        /// measured from the emitter; Reason becomes the hint.
        /// </summary>
        struct BeamCheck
        {
            internal bool Valid;
            internal Vector3 Point;
            internal float Distance;
            internal string Reason;
        }

        struct Seed
        {
            internal Part Part;
            internal Vector3 Point;
            internal Vector3 Center;
            internal float Score;
        }
    }
}
