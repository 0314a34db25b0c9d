/*
 * Keeps a beam-held vessel clear of the ground. Each step, Adjust gathers the vessel's colliders
 * (Refresh) and measures an up-aligned box around them and its lowest point (Extents). It raycasts
 * a 3x3 grid under the current and predicted columns (Floor and Probe), then lifts the vessel,
 * settles it, or drives BeamTouchdown, rewriting goal and velocity by ref. It stores up,
 * landingAcceleration, minimumAcceleration and stopHorizontal for ConstrainAcceleration, so Adjust
 * must run before it in the same step.
 */
namespace KerbalTractorBeam;

using System;
using System.Collections.Generic;
using UnityEngine;

internal sealed class BeamGroundClearance {
	internal void RequestRotation() => touchdown.RequestRotation();

	internal Quaternion Orientation(Part anchor, Quaternion desired) =>
		touchdown.Orientation(anchor, desired);

	internal void Turn(Quaternion desired) => touchdown.Turn(desired);

	internal void StopPlacement(Vector3 center) => touchdown.Stop(center);

	internal Vector3 Remaining(Vector3 movement) =>
		blockedDown ? movement - up * Mathf.Min(0f, Vector3.Dot(movement, up)) : movement;

	internal bool ManualPlacement { get; set; }
	internal bool Active { get; private set; }
	internal Vector3 PlacementStep { get; private set; }
	internal bool Landing { get; private set; }
	internal float Clearance { get; private set; }
	internal float Margin { get; private set; }
	internal float VerticalSpeed { get; private set; }
	internal bool Estimated { get; private set; }
	readonly List<Collider> colliders = new();
	readonly HashSet<Collider> unique = new();
	readonly RaycastHit[] hits = new RaycastHit[64];
	Vessel bound;
	int partCount;
	float nextRefresh;
	float extentRadius;
	float minimumAcceleration;
	float landingAcceleration;
	bool stopHorizontal;
	Vector3 up;
	float readingTime = -1f;
	Vector3 lowestPoint;
	Vector3 bottomLocal;
	float rearmTime;
	bool blockedDown;
	readonly Vector3[] envelope = new Vector3[8];
	readonly BeamTouchdown touchdown = new();
	/// <summary>
	/// A reading counts for 0.3 s of unscaled time after Read. Adjust sets readingTime to -1 at its
	/// start, so a step that returns early leaves no reading.
	/// </summary>
	internal bool HasReading =>
		readingTime >= 0f && Time.unscaledTime - readingTime < 0.3f;
	internal bool Touchdown => touchdown.Active;
	internal bool Lifted => touchdown.Lifted;
	internal Vector3 Bottom(Vessel target) => target.vesselTransform.TransformPoint(bottomLocal);
	internal Vector3 Corner(Vessel target, int index) =>
		target.vesselTransform.TransformPoint(envelope[index]);

	/// <summary>
	/// Touchdown state and ManualPlacement survive unless forgetPlacement is passed.
	/// </summary>
	internal void Reset(bool forgetPlacement = false) {
		colliders.Clear();
		unique.Clear();
		bound = null;
		nextRefresh = 0f;
		Active = Landing = false;
		Margin = VerticalSpeed = Clearance = 0f;
		readingTime = -1f;
		rearmTime = 0f;
		if (forgetPlacement) {
			ManualPlacement = false;
			touchdown.Clear();
		}
	}

	/// <summary>
	/// The collider cache is rebuilt when the vessel or its part count changes, or every 0.5 s. A
	/// collider is kept only if its nearest Part is this part, so colliders of child parts are not
	/// collected twice through GetComponentsInChildren. Colliders under an InternalModel are
	/// skipped, and the HashSet drops duplicates.
	/// </summary>
	void Refresh(Vessel target) {
		if (bound == target && partCount == target.Parts.Count &&
			Time.unscaledTime < nextRefresh)
			return;
		bound = target;
		partCount = target.Parts.Count;
		nextRefresh = Time.unscaledTime + 0.5f;
		colliders.Clear();
		unique.Clear();
		foreach (var part in target.Parts) {
			if (part == null)
				continue;
			foreach (var collider in part.GetComponentsInChildren<Collider>()) {
				if (collider == null || collider.GetComponentInParent<Part>() != part ||
					collider.GetComponentInParent<InternalModel>() != null ||
					!unique.Add(collider))
					continue;
				colliders.Add(collider);
			}
		}
	}

	/// <summary>
	/// Projects each collider's world AABB into the frame (right, up, forward) centred on center.
	/// Dotting the extents with the absolute axis components gives a conservative half-size along
	/// each axis. Returns false when no collider is usable.
	/// </summary>
	bool Extents(Vector3 center, Vector3 right, Vector3 forward,
		out Vector3 minimum, out Vector3 maximum) {
		minimum = Vector3.one * float.PositiveInfinity;
		maximum = Vector3.one * float.NegativeInfinity;
		var applicable = false;
		var absRight = new Vector3(Mathf.Abs(right.x), Mathf.Abs(right.y), Mathf.Abs(right.z));
		var absUp = new Vector3(Mathf.Abs(up.x), Mathf.Abs(up.y), Mathf.Abs(up.z));
		var absForward = new Vector3(Mathf.Abs(forward.x), Mathf.Abs(forward.y), Mathf.Abs(forward.z));
		foreach (var collider in colliders) {
			if (collider == null || !collider.enabled || collider.isTrigger ||
				!collider.gameObject.activeInHierarchy)
				continue;
			var bounds = collider.bounds;
			var offset = bounds.center - center;
			var extents = bounds.extents;
			var localCenter = new Vector3(Vector3.Dot(offset, right),
				Vector3.Dot(offset, up), Vector3.Dot(offset, forward));
			var localExtents = new Vector3(Vector3.Dot(extents, absRight),
				Vector3.Dot(extents, absUp), Vector3.Dot(extents, absForward));
			if (!localCenter.Finite() || !localExtents.Finite())
				continue;
			// The default lowest point is the bottom of the AABB along up. For box, sphere,
			// capsule and convex mesh colliders, which ClosestPoint supports, the point nearest a
			// spot far below gives the real lowest surface point instead.
			var lowest = bounds.center - up * Vector3.Dot(extents, absUp);
			if (collider is BoxCollider or SphereCollider or CapsuleCollider ||
				collider is MeshCollider convex && convex.convex)
				lowest = collider.ClosestPoint(
					bounds.center - up * (extents.magnitude * 200f + 100f));
			var height = Vector3.Dot(lowest - center, up) - 0.015f;
			if (!height.Finite())
				continue;
			// This is compared before minimum is updated, so lowestPoint ends on the collider with
			// the lowest height.
			if (height < minimum.y)
				lowestPoint = lowest;
			var localMinimum = localCenter - localExtents;
			localMinimum.y = height;
			minimum = Vector3.Min(minimum, localMinimum);
			maximum = Vector3.Max(maximum, localCenter + localExtents);
			applicable = true;
		}
		return applicable;
	}

	/// <summary>
	/// Height is the highest accepted hit, measured along up from reference. If the 64-slot buffer
	/// fills, the cast is repeated with RaycastAll so no hit is lost. Vessel parts, triggers,
	/// non-kinematic bodies and surfaces with normal·up below 0.15 are ignored.
	/// </summary>
	bool Probe(Vector3 origin, Vector3 reference, float distance, out float height) {
		height = float.NegativeInfinity;
		var count = Physics.RaycastNonAlloc(origin, -up, hits, distance,
			Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
		var candidates = hits;
		if (count == hits.Length) {
			candidates = Physics.RaycastAll(origin, -up, distance,
				Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
			count = candidates.Length;
		}
		for (var index = 0; index < count; index++) {
			var collider = candidates[index].collider;
			if (collider == null || collider.isTrigger ||
				collider.GetComponentInParent<Part>() != null ||
				collider.attachedRigidbody != null && !collider.attachedRigidbody.isKinematic)
				continue;
			if (Vector3.Dot(candidates[index].normal, up) < 0.15f)
				continue;
			var projected = Vector3.Dot(candidates[index].point - reference, up);
			if (projected.Finite())
				height = Mathf.Max(height, projected);
		}
		return !float.IsNegativeInfinity(height);
	}

	/// <summary>
	/// Casts rays over a 3x3 grid at the box's min, middle and max x and z, shifted by offset. Each
	/// ray starts at least 10 m (or 2×Margin) above the box top and reaches depth below its bottom.
	/// The highest hit wins.
	/// </summary>
	bool Floor(Vessel target, Vector3 center, Vector3 offset, Vector3 right,
		Vector3 forward, Vector3 minimum, Vector3 maximum, float depth,
		out float floor) {
		floor = float.NegativeInfinity;
		var origin = maximum.y + Mathf.Max(10f, Margin * 2f);
		for (var xi = 0; xi < 3; xi++)
		for (var zi = 0; zi < 3; zi++) {
			var localPoint = offset +
				right * Mathf.Lerp(minimum.x, maximum.x, xi * .5f) +
				forward * Mathf.Lerp(minimum.z, maximum.z, zi * .5f);
			if (Probe(center + localPoint + up * origin, center,
				origin - minimum.y + depth, out var height))
				floor = Mathf.Max(floor, height);
		}
		// GetAltitude gives height above sea level, so -altitude is the sea surface relative to
		// center. It counts as floor only within ray reach.
		if (target.mainBody.ocean) {
			var altitude = target.mainBody.GetAltitude((Vector3d)(center + offset));
			if (!double.IsNaN(altitude) && !double.IsInfinity(altitude) &&
				altitude < origin - minimum.y + depth)
				floor = Mathf.Max(floor, -(float)altitude);
		}
		return !float.IsNegativeInfinity(floor);
	}

	/// <summary>
	/// bottomLocal is stored in vessel-local space so Bottom can place it after the vessel moves.
	/// </summary>
	void Read(Vessel target, float distance, Vector3 groundVelocity, bool estimate) {
		if (!distance.Finite() || !groundVelocity.Finite())
			return;
		Clearance = distance;
		VerticalSpeed = Vector3.Dot(groundVelocity, up);
		Estimated = estimate;
		bottomLocal = target.vesselTransform.InverseTransformPoint(lowestPoint);
		readingTime = Time.unscaledTime;
	}

	/// <summary>
	/// Acts only on a fresh, raycast-measured reading of at least 0.75 m while the game still flags
	/// the vessel landed and no part has permanent ground contact.
	/// </summary>
	internal void RefreshContactState(Vessel target) {
		if (target == null || !BeamTime.Simulating(target) || !HasReading || Estimated ||
			Clearance < .75f || !target.Landed)
			return;
		foreach (var part in target.Parts)
			if (part != null && part.PermanentGroundContact)
				return;

		target.ResetGroundContact();
		target.UpdateLandedSplashed();
	}

	internal void Adjust(Vessel target, VesselPhysics physics, ref Vector3 goal,
		ref Vector3 velocity, Vector3 placementVelocity, float dt, bool locked, bool showHud,
		bool manualMoving) {
		touchdown.Prepare(target);
		PlacementStep = Vector3.zero;
		blockedDown = false;
		Active = Landing = touchdown.Active;
		stopHorizontal = false;
		readingTime = -1f;
		// previousRearmTime carries the rearm timer across steps. Zeroing rearmTime here means
		// every early return restarts it.
		var previousRearmTime = rearmTime;
		rearmTime = 0f;
		if (manualMoving) {
			ManualPlacement = true;
			rearmTime = 0f;
		}
		if (!BeamTime.Simulating(target) || target.mainBody == null ||
			!goal.Finite() || !velocity.Finite())
			return;
		var reference = Math.Min(target.radarAltitude, target.heightFromTerrain);
		// Skips the work while a cached vessel is far above terrain: more than max(2000,
		// 2×extentRadius + 500 + goal distance). extentRadius comes from the previous measurement.
		if (!touchdown.Active && !showHud && !target.LandedOrSplashed && bound == target &&
			partCount == target.Parts.Count &&
			reference >
				Mathf.Max(2000f, extentRadius * 2f + 500f + Vector3.Distance(goal, physics.Center)))
			return;
		// Syncs transforms so collider bounds reflect any transform moves made this step.
		Physics.SyncTransforms();
		Refresh(target);
		var center = physics.Center;
		up = ((Vector3)((Vector3d)center - target.mainBody.position)).normalized;
		if (!up.Finite() || up.sqrMagnitude < .5f)
			return;
		// Forward is the vessel's up axis laid flat on the horizon. When that axis is nearly
		// vertical, the vessel's forward axis is used instead.
		var forward = Vector3.ProjectOnPlane(target.vesselTransform.up, up);
		if (forward.sqrMagnitude < .001f)
			forward = Vector3.ProjectOnPlane(target.vesselTransform.forward, up);
		forward.Normalize();
		var right = Vector3.Cross(up, forward).normalized;
		if (!Extents(center, right, forward, out var minimum, out var maximum))
			return;
		// Bit 0 of index picks x, bit 1 picks y, and bit 2 picks z. For example, index 5 is max x,
		// min y, max z.
		for (var index = 0; index < envelope.Length; index++)
			envelope[index] = target.vesselTransform.InverseTransformPoint(
				center + right * ((index & 1) == 0 ? minimum.x : maximum.x) +
				up * ((index & 2) == 0 ? minimum.y : maximum.y) +
				forward * ((index & 4) == 0 ? minimum.z : maximum.z));
		var size = maximum - minimum;
		extentRadius = size.magnitude;
		// Example: a 4×6×4 box gives 6×0.12 + 6×0.15 = 1.62. A 0.5 rad/s spin at dt 0.02 adds
		// 8.25×0.5×0.5×0.12 ≈ 0.25, for a margin of about 1.87.
		Margin = Mathf.Clamp(Mathf.Max(size.x, size.y, size.z) * .12f + size.y * .15f,
			1.5f, 18f);
		Margin += Mathf.Min(20f, extentRadius * .5f * physics.AngularVelocity.magnitude *
			(dt + .1f));
		// Ground-relative velocity adds the Krakensbane frame velocity and removes the body's
		// rotating-frame velocity at center. That removal is skipped when inverseRotation is set.
		var bodyFrame = target.mainBody.inverseRotation
			? Vector3d.zero : target.mainBody.getRFrmVel((Vector3d)center);
		var ground = (Vector3)((Vector3d)physics.Velocity +
			Krakensbane.GetFrameVelocity() - bodyFrame);
		if (!ground.Finite())
			return;
		var placement = PlacementVelocity(placementVelocity, Clearance);
		var touchdownCenter = center;
		// During touchdown the goal is measured from the stored touchdown point, not the current
		// center.
		if (touchdown.Active) {
			touchdownCenter = touchdown.Point;
			goal = touchdownCenter + placement * dt;
			velocity = physics.Velocity - ground + placement;
			// Opposes vertical ground speed with gain 6, clamped to ±8. Subtracting gravity's up
			// component cancels gravity.
			landingAcceleration = Mathf.Clamp(-Vector3.Dot(ground, up) * 6f, -8f, 8f) -
				Vector3.Dot((Vector3)target.graviticAcceleration, up);
		}
		var terrain = target.radarAltitude;
		// This radar-based estimate is shifted from the vessel transform to the box bottom. A
		// raycast reading later in the step replaces it.
		var estimatedClearance = (float)terrain + Vector3.Dot(center - target.vesselTransform.position, up) +
			minimum.y;
		if (!double.IsNaN(terrain) && !double.IsInfinity(terrain) && terrain >= 0d)
			Read(target, estimatedClearance, ground, true);
		var groundCorrection = ground + velocity - physics.Velocity;
		var fall = Mathf.Max(0f, -Vector3.Dot(ground, up),
			-Vector3.Dot(groundCorrection, up));
		// Sets a lookahead time. At dt 0.02 it is 0.36 s, so a 100 m/s fall gives a probe depth of
		// 40 + 36 = 76 m, within 40 (300 with HUD) to 300.
		var fallFraction = Mathf.Clamp(.3f + dt * 3f, .35f, .7f);
		var probeDepth = Mathf.Clamp(40f + fall * fallFraction, showHud ? 300f : 40f, 300f);
		var movement = goal - center;
		var downward = reference + minimum.y;
		if (!touchdown.Active && !target.LandedOrSplashed &&
			downward > probeDepth + Margin + Mathf.Max(0f, -Vector3.Dot(movement, up)))
			return;
		var floorFound = Floor(target, center, Vector3.zero, right, forward,
			minimum, maximum, probeDepth, out var floor);
		// The second column follows the planned horizontal move plus the scaled commanded drift,
		// capped at 100 m. It is probed only beyond 0.5 m.
		var horizontal = Vector3.ProjectOnPlane(movement, up) +
			Vector3.ClampMagnitude(Vector3.ProjectOnPlane(groundCorrection, up) *
				fallFraction, 100f);
		var changedColumn = false;
		var pathFloor = float.NegativeInfinity;
		if (horizontal.sqrMagnitude > .25f)
			changedColumn = Floor(target, center, horizontal, right, forward, minimum,
				maximum, probeDepth, out pathFloor);
		var actualHorizontal = Vector3.ClampMagnitude(
			Vector3.ProjectOnPlane(ground, up) * fallFraction, 100f);
		if (actualHorizontal.sqrMagnitude > .25f) {
			var changed = actualHorizontal - horizontal;
			// The actual drift column is probed only when it differs from the planned one by more
			// than 2 m.
			if (changed.sqrMagnitude > 4f && Floor(target, center, actualHorizontal, right,
				forward, minimum, maximum, probeDepth,
				out var actualFloor)) {
				pathFloor = Mathf.Max(pathFloor, actualFloor);
				changedColumn = true;
			}
		}
		if (!floorFound && !changedColumn) {
			// With no floor found, touchdown cancels any downward placement so the vessel cannot
			// sink into unmeasured ground.
			if (touchdown.Active) {
				goal -= up * Mathf.Min(0f, Vector3.Dot(placement, up)) * dt;
				touchdown.Store(goal);
				PlacementStep = goal - touchdownCenter;
				blockedDown = true;
				velocity -= up * Mathf.Min(0f, Vector3.Dot(placement, up));
			}
			return;
		}
		// Heights are along up from center. Example: box bottom -3 and floor -4 give a clearance
		// of 1; with Margin 1.6, requiredLift is 0.6.
		var protectedFloor = Mathf.Max(floor, pathFloor);
		if (floorFound)
			Read(target, minimum.y - floor, ground, false);
		var floorClearance = minimum.y - protectedFloor;
		var requiredLift = protectedFloor - minimum.y + Margin;
		const float contactTolerance = .15f;
		var surfaceDistance = Vector3.Dot(movement, up);
		// The goal would put the bottom at or under the floor while the vessel is nearly at rest.
		// That means horizontal speeds under 3 m/s, vertical under 4, spin under 0.25 rad/s, and
		// any path floor no more than 0.25 m higher.
		var blockedTarget = floorFound && Clearance >= -contactTolerance &&
			surfaceDistance + minimum.y <= floor + contactTolerance &&
			Vector3.ProjectOnPlane(ground, up).sqrMagnitude < 9f &&
			Vector3.ProjectOnPlane(groundCorrection, up).sqrMagnitude < 9f &&
			Mathf.Abs(Vector3.Dot(ground, up)) < 4f &&
			physics.AngularVelocity.magnitude < .25f &&
			(!changedColumn || pathFloor <= floor + .25f);
		// Once the bottom is touching the ground, any further placement pressure is
		// useless.  Hold the whole vessel at its present contact point until the
		// player chooses another direction.
		const float geometricTouchTolerance = .015f;
		const float touchdownStabilizationClearance = .08f;
		const float touchdownSupportClearance = .05f;
		var groundedDrive = !touchdown.Active && locked && floorFound &&
			Clearance < Margin + 2f &&
			(ManualPlacement || blockedTarget);
		if (groundedDrive) {
			var blockedManual = !ManualPlacement && blockedTarget;
			touchdown.Begin(target, center);
			ManualPlacement = true;
			placement = PlacementVelocity(placementVelocity, Clearance);
			goal = center + placement * dt;
			// When a blocked goal, rather than the player, started the lock, the requested descent
			// is added, but the bottom stops 0.015 m above the floor.
			if (blockedManual) {
				goal += up * Mathf.Max(protectedFloor - minimum.y - geometricTouchTolerance,
					Mathf.Min(0f, surfaceDistance));
			}
			surfaceDistance = Vector3.Dot(goal - center, up);
		}
		if (touchdown.Active) {
			Active = Landing = true;
			var touchTarget = protectedFloor - minimum.y - geometricTouchTolerance;
			// The goal is raised to the touch height, and blockedDown tells Remaining to drop
			// downward movement.
			blockedDown = surfaceDistance < touchTarget;
			goal += up * Mathf.Max(0f, touchTarget - surfaceDistance);
			touchdown.Store(goal);
			PlacementStep = goal - touchdownCenter;
			// Allowed descent speed runs from 0.12 m/s at contact to 1.2 m/s at 3 m clearance or
			// more. At 1.5 m it is 0.66 m/s.
			var allowedSink = Mathf.Lerp(.12f, 1.2f, Mathf.Clamp01(Mathf.Max(0f, Clearance) / 3f));
			var commandSurface = Vector3.Dot(placement, up);
			var targetSurface = Vector3.Dot(goal - center, up);
			var actualSurface = Vector3.Dot(ground, up);
			// Descent is also capped by the speed that would close the clearance in one step. A
			// faster fall is corrected by changing velocity directly.
			var stabilizedSurface = Mathf.Max(actualSurface, -Mathf.Min(allowedSink,
				Mathf.Max(0f, Clearance) / Mathf.Max(dt, .001f)));
			if (stabilizedSurface > actualSurface) {
				target.ChangeWorldVelocity((Vector3d)(up * (stabilizedSurface - actualSurface)));
				if (physics.Sample(target))
					ground += up * (stabilizedSurface - actualSurface);
			}
			var desiredSurface = Mathf.Clamp(
				commandSurface + targetSurface * 2f, -allowedSink, 3f);
			if (Clearance <= touchdownSupportClearance)
				desiredSurface = Mathf.Max(0f, desiredSurface);
			var touchdownVelocity = Vector3.ProjectOnPlane(placement, up) + up * desiredSurface;
			velocity = physics.Velocity + touchdownVelocity - ground;
			landingAcceleration = Mathf.Clamp((desiredSurface - stabilizedSurface) * 6f,
				-8f, 8f) - Vector3.Dot((Vector3)target.graviticAcceleration, up);
			// Near contact with no upward demand, the added acceleration is removed so the ground
			// carries the vessel.
			if (Clearance <= touchdownStabilizationClearance &&
				commandSurface <= 0f && targetSurface < .05f)
				landingAcceleration = 0f;
			if (floorFound && touchdown.Finish(Clearance,
				Clearance + targetSurface, Margin, dt)) {
				Active = Landing = ManualPlacement = false;
				rearmTime = 0f;
			}
			return;
		} else if (ManualPlacement) {
			// Automatic protection resumes after 0.5 s in which the player is not moving and both
			// the bottom and the goal are more than Margin + 0.75 above the floor. Any step that
			// fails this resets the timer.
			var elapsed = !manualMoving && floorFound &&
				Clearance > Margin + .75f && Clearance + surfaceDistance > Margin + .75f
					? previousRearmTime + dt : 0f;
			rearmTime = elapsed;
			if (rearmTime < .5f)
				return;
			ManualPlacement = false;
			rearmTime = 0f;
		}
		if (blockedTarget) {
			Active = Landing = true;
			var allowedSink = Mathf.Lerp(.15f, 1.2f,
				Mathf.Clamp01(Mathf.Max(0f, Clearance) / 3f));
			var currentSurface = Vector3.Dot(ground, up);
			var stabilized = Mathf.Max(currentSurface, -allowedSink);
			if (stabilized > currentSurface) {
				target.ChangeWorldVelocity((Vector3d)(up * (stabilized - currentSurface)));
				physics.Sample(target);
				ground += up * (stabilized - currentSurface);
			}
			// Settles the goal 3 cm above the floor and descends at allowedSink. The acceleration
			// gain is min(8, 1/dt), clamped to ±12.
			goal += up * (floor - minimum.y - .03f - surfaceDistance);
			var desiredGround = Vector3.ProjectOnPlane(groundCorrection, up) - up * allowedSink;
			velocity = physics.Velocity + desiredGround - ground;
			landingAcceleration = Mathf.Clamp(
				(-allowedSink - stabilized) * Mathf.Min(8f, 1f / dt), -12f, 12f) -
				Vector3.Dot((Vector3)target.graviticAcceleration, up);
			return;
		}
		// Extra clearance for falling. Example: fall 10 and fraction 0.36 give 3.6 + 1.25 = 4.85
		// m.
		var preload = fall * fallFraction + fall * fall / 80f;
		if (requiredLift <= surfaceDistance && floorClearance > Margin + preload + .25f)
			return;
		Active = true;
		var liftDistance = Mathf.Max(0f, requiredLift);
		// Lift speed is 2× the lift distance, clamped between 0.3 and 6 m/s. The cap rises to 25
		// m/s when falling faster than 6 or when the path floor rises more than 0.5 m. Example: a
		// 2 m lift gives 4 m/s.
		var liftSpeed = liftDistance > .05f
			? Mathf.Clamp(liftDistance * 2f, .3f,
				fall > 6f || changedColumn && pathFloor > floor + .5f ? 25f : 6f)
			: 0f;
		var radialGap = Mathf.Max(0f, -requiredLift);
		// Inside the preload band the vessel descends at min(√(40×gap), gap/dt). Example: a 0.1 m
		// gap at dt 0.02 gives -2 m/s.
		var desiredRadial = liftDistance > .05f ? liftSpeed :
			-Mathf.Min(Mathf.Sqrt(radialGap * 40f), radialGap / Mathf.Max(.001f, dt));
		var cancelHorizontal = changedColumn && pathFloor > floor + .5f && liftDistance > .1f;
		stopHorizontal = cancelHorizontal;
		// Only raises vertical speed. When higher terrain lies ahead, horizontal ground velocity
		// is removed as well.
		var correction = up * Mathf.Max(0f, desiredRadial - Vector3.Dot(ground, up));
		if (cancelHorizontal)
			correction -= Vector3.ProjectOnPlane(ground, up);
		if (correction.sqrMagnitude > .000001f) {
			target.ChangeWorldVelocity((Vector3d)correction);
			physics.Sample(target);
			ground += correction;
		}
		goal += up * Mathf.Max(0f, requiredLift - surfaceDistance);
		if (cancelHorizontal)
			goal = center + up * Mathf.Max(surfaceDistance, requiredLift);
		// While locked and lifting, the goal keeps only its horizontal part, and the rise comes
		// from velocity and acceleration.
		if (locked && liftDistance > 0f)
			goal = center + (cancelHorizontal ? Vector3.zero : Vector3.ProjectOnPlane(goal - center, up));
		var desiredVelocity = groundCorrection;
		desiredVelocity += up * Mathf.Max(0f, desiredRadial - Vector3.Dot(desiredVelocity, up));
		if (cancelHorizontal)
			desiredVelocity = up * Vector3.Dot(desiredVelocity, up);
		velocity = physics.Velocity + desiredVelocity - ground;
		// This is the upward acceleration needed to reach desiredRadial in one step, plus gravity
		// compensation. ConstrainAcceleration uses it as a floor.
		minimumAcceleration = (desiredRadial -
			Vector3.Dot(locked ? desiredVelocity : ground, up)) / Mathf.Max(.001f, dt) -
			Vector3.Dot((Vector3)target.graviticAcceleration, up);
	}

	/// <summary>
	/// While landing, the vertical part is replaced by landingAcceleration, and lateral
	/// acceleration is capped at 4 during touchdown. Otherwise, optionally strips horizontal
	/// acceleration, then raises the vertical part to at least minimumAcceleration.
	/// </summary>
	internal Vector3 ConstrainAcceleration(Vector3 acceleration) {
		if (!Active)
			return acceleration;
		if (Landing) {
			var lateral = Vector3.ProjectOnPlane(acceleration, up);
			if (touchdown.Active)
				lateral = Vector3.ClampMagnitude(lateral, 4f);
			return lateral + up * landingAcceleration;
		}
		if (stopHorizontal)
			acceleration = up * Vector3.Dot(acceleration, up);
		return acceleration + up * Mathf.Max(0f,
			minimumAcceleration - Vector3.Dot(acceleration, up));
	}

	/// <summary>
	/// Caps horizontal speed at 3 m/s and upward speed at 3 m/s. Downward speed is capped by the
	/// same clearance-based limit as allowedSink.
	/// </summary>
	Vector3 PlacementVelocity(Vector3 velocity, float clearance) {
		if (!velocity.Finite())
			return Vector3.zero;
		var surfaceLimit = Mathf.Lerp(.12f, 1.2f, Mathf.Clamp01(Mathf.Max(0f, clearance) / 3f));
		return Vector3.ClampMagnitude(Vector3.ProjectOnPlane(velocity, up), 3f) +
			up * Mathf.Clamp(Vector3.Dot(velocity, up), -surfaceLimit, 3f);
	}
}
